/*
 * Edits a list of per-host settings that arrives as an ObservableCollection of HostSettingsWrapper
 * in DataContext. When DataContext holds anything else, every handler does nothing. Rows are
 * removed through a row button or the Delete key, and rows are added through a host name dialog.
 * HostSettingsWrapper forwards each property to a wrapped HostSettings. Most setters raise
 * PropertyChanged and set Usaved. Wrappers built around existing settings start with Usaved false,
 * and the other constructors set it to true.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace ObraVik.Common_GUI.WPF
{
    /// <summary>
    /// Interaction logic for PerHostSettingsEditor.xaml
    /// </summary>
    public partial class PerHostSettingsEditor : UserControl
    {
        public PerHostSettingsEditor()
        {
            InitializeComponent();
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            ObservableCollection<HostSettingsWrapper> items = DataContext as ObservableCollection<HostSettingsWrapper>;
            // The clicked button's DataContext is taken as the row to delete. If it is not a
            // wrapper, nothing is removed.
            HostSettingsWrapper wrapper = (sender as Button).DataContext as HostSettingsWrapper;
            if (items != null && wrapper != null)
                items.Remove(wrapper);
        }

        private void ListBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                ObservableCollection<HostSettingsWrapper> items = DataContext as ObservableCollection<HostSettingsWrapper>;
                // Only the selected item is removed. With no selection, SelectedItem is null and
                // the key does nothing.
                HostSettingsWrapper wrapper = (sender as ListBox).SelectedItem as HostSettingsWrapper;
                if (items != null && wrapper != null)
                    items.Remove(wrapper);
            }
        }

        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            var items = DataContext as ObservableCollection<HostSettingsWrapper>;
            if (items == null)
                return;

            HostNameForm w = new HostNameForm();
            // HostNameForm returns a Windows Forms DialogResult. A cancelled dialog or an empty
            // name adds nothing.
            if (w.ShowDialog() == System.Windows.Forms.DialogResult.OK && !string.IsNullOrEmpty(w.HostName))
            {
                items.Add(new HostSettingsWrapper(w.HostName));
                // The new wrapper is appended, so index Count - 1 selects it and the list scrolls
                // it into view.
                lbItems.SelectedIndex = items.Count - 1;
                lbItems.ScrollIntoView(items[items.Count - 1]);
                lbItems.Focus();
                FilterTextBox.Text = "";
            }
        }
    }

	public class HostSettingsWrapper : INotifyPropertyChanged
	{
		/// <summary>
		/// Holds the settings that every property below reads and writes.
		/// </summary>
		ObraVik.HostSettings _Settings;

        public string HostName
        {
            get { return _Settings.HostName; }
            // Unlike the other setters, this one neither raises PropertyChanged nor sets Usaved.
            set { _Settings.HostName = value; }
        }

		/// <summary>
		/// False only for a wrapper built around existing settings that has not yet been edited
		/// through a notifying setter.
		/// </summary>
		public bool Usaved { get; private set; }

		public HostSettingsWrapper()
		{
			Usaved = true;
		}

		public HostSettingsWrapper(string hostName)
		{
			// A host added by name gets "/tmp" as its temporary directory and a source directory
			// under "/tmp/ObraVik" with the $(ProjectDirUnixStyle) placeholder.
			_Settings.HostName = hostName;

			_Settings.TemporaryDirectory = "/tmp";
			_Settings.DefaultSourceDirectory = "/tmp/ObraVik/$(ProjectDirUnixStyle)";
			Usaved = true;
		}

		public HostSettingsWrapper(ObraVik.HostSettings s)
		{
			_Settings = s;
			Usaved = false;
		}

		/// <summary>
		/// Gives callers the wrapped settings with all edits applied.
		/// </summary>
		public ObraVik.HostSettings Settings { get { return _Settings; } }

		public event PropertyChangedEventHandler PropertyChanged;
		
		public string TemporaryDirectory
		{
			get { return _Settings.TemporaryDirectory; }
			set 
			{ 
				_Settings.TemporaryDirectory = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("TemporaryDirectory"));
				Usaved = true;
			}
		}

		public string Environment
		{
			// Turns the environment into one string for text editing, and a missing environment
			// stays null.
			get { return _Settings.Environment==null ? null : _Settings.Environment.ToString(); }
			// The text is parsed back through FromSingleString, so each edit replaces the whole
			// environment object.
			set { _Settings.Environment = ZalmeZa.Commands.ModifiedEnvirionment.FromSingleString(value); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Environment")); Usaved = true; }
		}

		public bool DisableX11
		{
			get { return _Settings.DisableX11; }
			set { _Settings.DisableX11 = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DisableX11")); Usaved = true; }
		}

		public string DefaultSourceDirectory
		{
			get 
			{ 
                string dir = _Settings.DefaultSourceDirectory;
                // The default is displayed but never written back. For example, a stored "" shows
                // "/tmp/ObraVik/$(ProjectDirUnixStyle)" while Settings still holds "".
                if (string.IsNullOrEmpty(dir))
                    dir = "/tmp/ObraVik/$(ProjectDirUnixStyle)";
				return dir;
			}
			set								{ _Settings.DefaultSourceDirectory = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DefaultSourceDirectory")); Usaved = true; }
		}
    }
}
