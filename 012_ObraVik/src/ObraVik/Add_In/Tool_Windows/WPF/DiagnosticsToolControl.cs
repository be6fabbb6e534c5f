/*
 * Shows diagnostic log messages in a WPF tool window and, while logging is enabled, registers
 * itself as the global logger. Entries with an exception become a red block that walks the
 * InnerException chain, printing each exception's type name and full text, plus the loader
 * exceptions of any ReflectionTypeLoadException. The enable and disable buttons only flip
 * EnableLogging, whose setter raises PropertyChanged and sets or clears Logger.Instance.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObraVik.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// Interaction logic for DiagnosticsToolControl.xaml
	/// </summary>
	public partial class DiagnosticsToolControl : UserControl, IDiagnosticsToolControl, INotifyPropertyChanged
	{
		public DiagnosticsLog Log { get; } = new DiagnosticsLog();
		public DiagnosticsToolControl()
		{
			InitializeComponent();
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public void AddLogMessage(LogEntry entry)
		{
			// Plain entries use the default color; entries with an exception start with a red line
			// joining the message and the top exception's message.
			if (entry.Exception == null)
				Log.AddLine(entry.Message);
			else
			{
				Log.AddLine(string.Format("{0}: {1}", entry.Message, entry.Exception.Message), Colors.Red);

				Exception e = entry.Exception;
				// Starts at the top-level exception, so the "Inner exception" separator appears
				// only before the second and later links of the chain.
				for (;e != null; e = e.InnerException)
				{
					if (e != entry.Exception)
						Log.AddLine("------------------ " + "Inner exception" + " ------------------ ", Colors.Red);

					Log.AddLine(string.Format("------------------ {0} ------------------", e.GetType().FullName), Colors.Red);
					Log.AddLine(e.ToString(), Colors.Red);

					// Each loader exception gets its own header line followed by its full text.
					if (e is System.Reflection.ReflectionTypeLoadException rtle && rtle.LoaderExceptions != null)
					{
						foreach (Exception le in rtle.LoaderExceptions)
						{
							Log.AddLine("------------------ " + "Loader exception" + " ------------------", Colors.Red);
							Log.AddLine(le.ToString(), Colors.Red);
						}
					}
				}
			}
		}

		bool _EnableLogging = false;
		public bool EnableLogging
		{
			get { return _EnableLogging; }
			set
			{
				_EnableLogging = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EnableLogging)));
				// Enabling routes Logger.Instance to this control; disabling sets it to null.
				Logger.Instance = value ? this : null;
			}
		}

		private void DisableLogging_Click(object sender, RoutedEventArgs e)
		{
			EnableLogging = false;
		}

		private void EnableLogging_Click(object sender, RoutedEventArgs e)
		{
			EnableLogging = true;
		}

		private void ClearContents_Click(object sender, RoutedEventArgs e)
		{
			Log.ClearContents();
		}
	}
}
