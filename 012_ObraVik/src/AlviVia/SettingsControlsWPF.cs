/*
 * Defines WPF controls for settings and status UI: a combo box whose items can be deleted, a
 * button that opens a context menu or popup below itself, a group box carrying an image and
 * caption, and a status bar for header-file discovery. The dropdown button keeps a reference to
 * its toggle between opening and closing, so the close handlers can uncheck it. The status bar
 * does no work itself. Each button handler turns a click, plus the clicked row's data context for
 * per-entry buttons, into an event raised for the host to handle.
 */
using GalleRio;
using GalleRio.IntelliSense;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Markup;

namespace AlviVia
{
    /// <summary>
    /// Advanced combo box that allows us to highlight certain items and display tooltips
    /// </summary>
    public partial class AdvancedComboBox : ComboBox
    {
        public DataTemplate ItemPrefixTemplate { get; set; } = new DataTemplate();
        public DataTemplate ItemSuffixTemplate { get; set; } = new DataTemplate();
        public AdvancedComboBox()
        {
            this.InitializeComponent();
        }
        public FrameworkElement PopupHeader { get; set; }
        public FrameworkElement PopupFooter { get; set; }
        public bool SolidDownArrow
        {
            get
            {
                return (bool)GetValue(SolidDownArrowProperty);
            }
            set
            {
                SetValue(SolidDownArrowProperty, value);
            }
        }
        public static readonly DependencyProperty SolidDownArrowProperty = DependencyProperty.Register("SolidDownArrow", typeof(bool), typeof(AdvancedComboBox), new PropertyMetadata(false));

        /// <summary>
        /// Removes the item shown in the row whose delete button was clicked, since the sender's
        /// DataContext is that item. Nothing is removed when ItemsSource is not an IList, such as a
        /// plain enumerable or null.
        /// </summary>
        void DeleteItem_Click(object sender, RoutedEventArgs e)
        {
            var items = ItemsSource as IList;
            if (items == null)
                return;
            var item = (sender as FrameworkElement).DataContext;
            items.Remove(item);
        }
    }

    /// <summary>
    /// Button that displays a dropdown menu anchored to the button
    /// </summary>
    public partial class DropDownButton : UserControl
    {
        public static readonly DependencyProperty MouseOverForegroundProperty = DependencyProperty.Register("MouseOverForeground", typeof(Brush), typeof(DropDownButton));
        public static readonly DependencyProperty MouseOverBackgroundProperty = DependencyProperty.Register("MouseOverBackground", typeof(Brush), typeof(DropDownButton));
        public static readonly DependencyProperty MouseOverBorderProperty = DependencyProperty.Register("MouseOverBorder", typeof(Brush), typeof(DropDownButton));
        public static readonly DependencyProperty MouseDownBackgroundProperty = DependencyProperty.Register("MouseDownBackground", typeof(Brush), typeof(DropDownButton));

        public DropDownButton()
        {
            this.InitializeComponent();
        }

        public Brush MouseOverBackground
        {
            get
            {
                return (Brush)GetValue(MouseOverBackgroundProperty);
            }
            set
            {
                SetValue(MouseOverBackgroundProperty, value);
            }
        }

        public Brush MouseOverForeground
        {
            get
            {
                return (Brush)GetValue(MouseOverForegroundProperty);
            }
            set
            {
                SetValue(MouseOverForegroundProperty, value);
            }
        }

        public Brush MouseOverBorder
        {
            get
            {
                return (Brush)GetValue(MouseOverBorderProperty);
            }
            set
            {
                SetValue(MouseOverBorderProperty, value);
            }
        }

        public Brush MouseDownBackground
        {
            get
            {
                return (Brush)GetValue(MouseDownBackgroundProperty);
            }
            set
            {
                SetValue(MouseDownBackgroundProperty, value);
            }
        }

        public object DropDown { get; set; }

        /// <summary>
        /// Runs when the toggle becomes checked and opens DropDown anchored below this control; any
        /// other DropDown type opens nothing. The toggle is stored so OnDropDownClosed can reset
        /// it.
        /// </summary>
        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            _ToggleButton = sender as ToggleButton;
            if (DropDown is ContextMenu)
            {
                var cm = DropDown as ContextMenu;
                cm.PlacementTarget = this;
                cm.Placement = PlacementMode.Bottom;
                // Detaching before attaching keeps exactly one Closed handler, however many times
                // the menu is opened.
                cm.Closed -= DropDown_Closed;
                cm.Closed += DropDown_Closed;
                // While the menu is open the toggle stops receiving clicks, so it cannot be
                // unchecked or rechecked underneath it. OnDropDownClosed restores hit testing.
                _ToggleButton.IsHitTestVisible = false;
                cm.IsOpen = true;
            }
            else if (DropDown is Popup)
            {
                var popup = DropDown as Popup;
                popup.PlacementTarget = this;
                popup.Placement = PlacementMode.Bottom;
                popup.Closed -= DropDownPopup_Closed;
                popup.Closed += DropDownPopup_Closed;
                _ToggleButton.IsHitTestVisible = false;
                popup.IsOpen = true;
            }
        }

        /// <summary>
        /// Popup.Closed and ContextMenu.Closed have different handler signatures, so each gets its
        /// own wrapper around the shared reset.
        /// </summary>
        private void DropDownPopup_Closed(object sender, EventArgs e)
        {
            OnDropDownClosed();
        }

        private void DropDown_Closed(object sender, RoutedEventArgs e)
        {
            OnDropDownClosed();
        }

        /// <summary>
        /// Unchecks the toggle so the next click can raise Checked again, and re-enables hit
        /// testing. The null check covers a close before any toggle was recorded.
        /// </summary>
        void OnDropDownClosed()
        {
            var tb = _ToggleButton;
            if (tb != null)
            {
                tb.IsChecked = false;
                tb.IsHitTestVisible = true;
            }
        }

        private ToggleButton _ToggleButton;

        public event RoutedEventHandler InnerButtonClicked;

        public bool InnerButtonShowsPopup
        {
            get
            {
                return (bool)GetValue(InnerButtonShowsPopupProperty);
            }
            set
            {
                SetValue(InnerButtonShowsPopupProperty, value);
            }
        }
        /// <summary>
        /// No metadata is given, so the default is false and the inner button raises
        /// InnerButtonClicked unless this is set.
        /// </summary>
        public static readonly DependencyProperty InnerButtonShowsPopupProperty = DependencyProperty.Register("InnerButtonShowsPopup", typeof(bool), typeof(DropDownButton));

        public bool InnerButtonEnabled
        {
            get
            {
                return (bool)GetValue(InnerButtonEnabledProperty);
            }
            set
            {
                SetValue(InnerButtonEnabledProperty, value);
            }
        }
        /// <summary>
        /// Enabled by default, unlike InnerButtonShowsPopup.
        /// </summary>
        public static readonly DependencyProperty InnerButtonEnabledProperty = DependencyProperty.Register("InnerButtonEnabled", typeof(bool), typeof(DropDownButton), new PropertyMetadata(true));

        /// <summary>
        /// Either opens the dropdown by checking the enclosing toggle, which runs
        /// ToggleButton_Checked, or raises InnerButtonClicked with this control as sender.
        /// </summary>
        void OnInnerButtonClicked(object sender, RoutedEventArgs e)
        {
            if (InnerButtonShowsPopup)
            {
                // Walks three Parent levels up from the clicked button, so this depends on the
                // nesting in the control's XAML. If the element found is not a ToggleButton,
                // nothing happens.
                var toggleButton = (((sender as System.Windows.Controls.Button).Parent as FrameworkElement)?.Parent as FrameworkElement)?.Parent as FrameworkElement;
                if (toggleButton is ToggleButton)
                {
                    (toggleButton as ToggleButton).IsChecked = true;
                    return;
                }
            }
            else
                InnerButtonClicked?.Invoke(this, e);
        }
    }

    /// <summary>
    /// Carries an image and a caption as dependency properties so a style or template can bind to
    /// them. Text defaults to an empty string and ImageSource to null.
    /// </summary>
    public class SettingsGroupBox : ContentControl
    {
        #region ImageSource
        public ImageSource ImageSource
        {
            get
            {
                return (ImageSource)GetValue(ImageSourceProperty);
            }
            set
            {
                SetValue(ImageSourceProperty, value);
            }
        }
        public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register("ImageSource", typeof(ImageSource), typeof(SettingsGroupBox), new PropertyMetadata(null));
        #endregion
        #region Text
        public string Text
        {
            get
            {
                return (string)GetValue(TextProperty);
            }
            set
            {
                SetValue(TextProperty, value);
            }
        }
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(SettingsGroupBox), new PropertyMetadata(""));
        #endregion
    }

    /// <summary>
    /// Interaction logic for HeaderDiscoveryStatusBar.xaml
    /// </summary>
    public partial class HeaderDiscoveryStatusBar : System.Windows.Controls.UserControl
    {
        public HeaderDiscoveryStatusBar()
        {
            InitializeComponent();
            // Docks to the top when the parent is a DockPanel; outside one the setting has no
            // effect.
            DockPanel.SetDock(this, Dock.Top);
        }

        public event Action<string> AddNewSearchDir;

        /// <summary>
        /// Only an OK result raises the event with the chosen folder. The dialog is disposed either
        /// way by the using block.
        /// </summary>
        private void AddNewSearchDirClicked(object sender, RoutedEventArgs e)
        {
            using (var fd = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (fd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    AddNewSearchDir?.Invoke(fd.SelectedPath);
            }
        }

        public event Action<string, bool> IgnoreMissingFile;
        public event Action<string, bool> IgnoreFoundDir;

        /// <summary>
        /// Raised with a null file name and false, unlike the per-entry handlers, which pass the
        /// clicked entry's name.
        /// </summary>
        private void IgnoreMissingFilesClicked(object sender, RoutedEventArgs e)
        {
            IgnoreMissingFile?.Invoke(null, false);
        }

        /// <summary>
        /// Lets the user locate a missing header, then reports the directory from which its
        /// recorded relative path resolves.
        /// </summary>
        private void BrowseFileButtonClicked(object sender, RoutedEventArgs e)
        {
            var d = new Microsoft.Win32.OpenFileDialog();
            var name = (sender as FrameworkElement).DataContext as MissingHeaderFileEntry;
            var orig = name?.FileName;
            if (orig == null)
                return;
            // Splits on both separator kinds. The last part is the bare file name used as the
            // dialog filter, so only files of that name are offered.
            var parts = orig.Split(new char[] { '/', '\\' });
            if (parts.Length < 1)
                return;
            var fn = parts[parts.Length - 1];	
            d.Filter = string.Format("{0}|{1}", fn, fn);

            if (d.ShowDialog() == true) 
            {
                string finalPath = null;
                var sel = d.FileName;
                // Walks the recorded parts from last to first, checking each against the last name
                // of the selected path and then stepping up one directory. Example: recorded
                // "sys/inc/foo.h" and selected "C:\a\sys\inc\foo.h" match foo.h, inc and sys in
                // turn, leaving finalPath "C:\a". The comparison ignores case.
                foreach (var component in (parts as IEnumerable<string>).Reverse())
                {
                    finalPath = System.IO.Path.GetDirectoryName(sel);
                    if (!StringComparer.InvariantCultureIgnoreCase.Compare(System.IO.Path.GetFileName(sel), component).Equals(0))
                    {
                        // Any part that differs aborts with a message and raises no event.
                        MessageBox.Show($"{d.FileName} does not match {orig}", "Error", MessageBoxButton.OK, MessageBoxImage.Stop);
                        return;
                    }

                    sel = finalPath;
                }

                AddNewExplicitDir?.Invoke(finalPath);
            }
        }

        public event Action<string> AddNewExplicitDir;

        private void IgnoreNowClicked(object sender, RoutedEventArgs e)
        {
            // Exceptions from the cast or from subscribers are swallowed, so a failing click
            // simply does nothing.
            try
            {
                var name = (sender as FrameworkElement).DataContext as MissingHeaderFileEntry;
                if (name == null)
                    return;
                // The flag is false here and true in IgnorePersistentClicked; the two handlers
                // differ only in that value.
                IgnoreMissingFile?.Invoke(name.FileName, false);
            }
            catch { }
        }

        private void IgnorePersistentClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                var name = (sender as FrameworkElement).DataContext as MissingHeaderFileEntry;
                if (name == null)
                    return;
                IgnoreMissingFile?.Invoke(name.FileName, true);
            }
            catch { }
        }

        /// <summary>
        /// ThreadStart serves as a plain parameterless callback; nothing here starts a thread.
        /// </summary>
        public event System.Threading.ThreadStart ResetCacheAndRetry;
        /// <summary>
        /// True for persistent
        /// </summary>
        public event Action<bool> CancelRequested;
        public event System.Threading.ThreadStart BackgroundDiscoveryRequested;
        public event System.Threading.ThreadStart AddSelectedDirectories;

        private void CancelSearchClicked(object sender, RoutedEventArgs e)
        {
            CancelRequested?.Invoke(false);
        }

        private void CancelSearchPersistentClicked(object sender, RoutedEventArgs e)
        {
            CancelRequested?.Invoke(true);
        }

        private void BackgroundDiscoveryClicked(object sender, RoutedEventArgs e)
        {
            BackgroundDiscoveryRequested?.Invoke();
        }

        private void ResetCacheClicked(object sender, RoutedEventArgs e)
        {
            ResetCacheAndRetry?.Invoke();
        }

        private void IgnoreDirNowClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                var name = (sender as FrameworkElement).DataContext as DiscoveredDirEntry;
                if (name == null)
                    return;
                // Passes the entry's RawPath with false, while IgnoreDirForProjectClicked passes
                // true for the same entry type.
                IgnoreFoundDir?.Invoke(name.RawPath, false);
            }
            catch { }
        }

        private void IgnoreDirForProjectClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                var name = (sender as FrameworkElement).DataContext as DiscoveredDirEntry;
                if (name == null)
                    return;
                IgnoreFoundDir?.Invoke(name.RawPath, true);
            }
            catch { }
        }

        private void AddDirectoriesClicked(object sender, RoutedEventArgs e)
        {
            // No directories are passed, so handlers must read the selection themselves.
            AddSelectedDirectories?.Invoke();
        }
    }
}
