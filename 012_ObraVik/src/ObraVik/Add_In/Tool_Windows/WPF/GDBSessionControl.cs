/*
 * Hosts a GDB console: lines passed to AppendLine go into gdbConsoleTextBox1, and document
 * refreshes are throttled so only the first few appends in each 100 ms timer tick refresh at once,
 * with later ones deferred to the next tick. Refreshes requested from a non-UI thread are queued
 * through the Dispatcher. The command box sends text through LineSent, records it in a History
 * used for Up/Down recall, and an empty send repeats the previous command. Keys typed into the
 * console are redirected into the command box, and Ctrl+C is sent as character 3 unless
 * interception is disabled.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Threading;
using System;
using System.Collections.Generic;
using System.Threading;

namespace ObraVik.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// Interaction logic for GDBSessionControl.xaml
	/// </summary>
	public partial class GDBSessionControl : UserControl, INotifyPropertyChanged, IGDBConsoleView
	{
		public static readonly DependencyProperty SendButtonEnabledProperty = DependencyProperty.Register("SendButtonEnabled", typeof(bool), typeof(GDBSessionControl), new PropertyMetadata(true));
		public bool SendButtonEnabled { get {return (bool)GetValue(SendButtonEnabledProperty);} set {SetValue(SendButtonEnabledProperty, value);}}

		/// <summary>
		/// Shared by AppendLine and timer1_Tick: the counter limits immediate refreshes per tick
		/// and the flag records that a refresh was skipped.
		/// </summary>
		int _UpdateEventsSinceLastTick = 0;
		bool _EditorUpdatePending = false;
		const int kMaxUpdatesPerTick = 10;
		History _History = new History();

		public GDBSessionControl()
		{
			InitializeComponent();

			_Timer = new DispatcherTimer();
			_Timer.Interval = TimeSpan.FromMilliseconds(100);
			_Timer.Tick += timer1_Tick;
			_Timer.IsEnabled = true;
		}

		void UpdateSuspendAutoScroll()
		{
			// Auto-scroll stays on only while neither suspend flag is set; both property callbacks
			// call this.
			gdbConsoleTextBox1.AutoScrollToEnd = !SuspendAutoScroll && !SuspendAutoScroll2;
		}

		/// <summary>
		/// The change callback pushes each new filter value straight into the text box.
		/// </summary>
		public static readonly DependencyProperty ViewModeProperty = DependencyProperty.Register("ViewMode", typeof (GDBConsoleViewFilter), typeof (GDBSessionControl), new PropertyMetadata(GDBConsoleViewFilter.UserCommandsOnly, (s, e)=> (s as GDBSessionControl).gdbConsoleTextBox1.ViewMode = (GDBConsoleViewFilter)e.NewValue));
		public GDBConsoleViewFilter ViewMode { get { return (GDBConsoleViewFilter)GetValue(ViewModeProperty); } set { SetValue(ViewModeProperty, value); } }

		public static readonly DependencyProperty SuspendAutoScrollProperty = DependencyProperty.Register("SuspendAutoScroll", typeof (bool), typeof (GDBSessionControl), new PropertyMetadata(false, (s, e)=> (s as GDBSessionControl).UpdateSuspendAutoScroll()));
		public bool SuspendAutoScroll { get { return (bool)GetValue(SuspendAutoScrollProperty); } set { SetValue(SuspendAutoScrollProperty, value); } }

		public static readonly DependencyProperty SuspendAutoScroll2Property = DependencyProperty.Register("SuspendAutoScroll2", typeof (bool), typeof (GDBSessionControl), new PropertyMetadata(false, (s, e)=> (s as GDBSessionControl).UpdateSuspendAutoScroll()));
		public bool SuspendAutoScroll2 { get { return (bool)GetValue(SuspendAutoScroll2Property); } set { SetValue(SuspendAutoScroll2Property, value); } }

		public delegate void SendEventHandler(GDBSessionControl console, string line);
		public event SendEventHandler LineSent;
		public event PropertyChangedEventHandler PropertyChanged;

		public void AppendLine(LogType type, LogDirection direction, string rawLine, string parsedLine, bool isInternalCommand, DateTime timestamp)
		{
			if (type == LogType.None)
				return;

			gdbConsoleTextBox1.AppendLine(type, direction, rawLine, parsedLine, isInternalCommand, timestamp);
			// The counter is compared before it is incremented, so with a limit of 10 the appends
			// seen at counts 0 to 9 refresh immediately and the eleventh onward only marks a
			// pending refresh.
			if (_UpdateEventsSinceLastTick++ >= kMaxUpdatesPerTick)
				_EditorUpdatePending = true;
			else
			{
				// HandleDocumentChanges must run on the UI thread; from another thread it is
				// queued asynchronously instead of run inline.
				if (Thread.CurrentThread != Dispatcher.Thread)
					Dispatcher.BeginInvoke(new ThreadStart(()=> gdbConsoleTextBox1.HandleDocumentChanges(false)));
				else
					gdbConsoleTextBox1.HandleDocumentChanges(false);
			}
		}

		public List<GDBConsoleTextBox.GDBLine> ExportContents()
		{
			return gdbConsoleTextBox1.ExportContents();
		}

		public void ResetContentFromWorkerThread()
		{
			// The content reset runs on the calling thread, while the full refresh (argument true)
			// goes through the same UI-thread check as AppendLine.
			gdbConsoleTextBox1.ResetContent();

			if (Thread.CurrentThread != Dispatcher.Thread)
				Dispatcher.BeginInvoke(new ThreadStart(()=> gdbConsoleTextBox1.HandleDocumentChanges(true)));
			else
				gdbConsoleTextBox1.HandleDocumentChanges(true);
		}

		void timer1_Tick(object sender, EventArgs e)
		{
			// Resets the per-tick budget and performs at most one deferred refresh for all appends
			// skipped since the last tick.
			_UpdateEventsSinceLastTick = 0;
			if (_EditorUpdatePending)
				gdbConsoleTextBox1.HandleDocumentChanges(false);
			_EditorUpdatePending = false;
		}

		void gdbConsoleTextBox1_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			// Character 3 is the one produced by Ctrl+C; it is forwarded as a line and not typed
			// into the command box.
			if (e.KeyChar == 3 && !gdbConsoleTextBox1.DisableControlCInterception)
			{
				if (LineSent != null)
					LineSent(this, "\x3");
				return;
			}

			// Other Control combinations are ignored so shortcuts are not inserted as text.
			if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != 0)
				return;

			commandTextBox.Focus();
			// Enter and Backspace are not appended; any other character is added and the caret is
			// moved to the end.
			if (e.KeyChar != '\r' && e.KeyChar != '\b')
			{
				CommandText += e.KeyChar;
				commandTextBox.SelectionStart = CommandText.Length;
				commandTextBox.SelectionLength = 0;
			}
		}

		public void SetSearchedText(string text, bool caseInsensitive, bool showOnlyMatchingLines)
		{
			gdbConsoleTextBox1.SetTextToHighlight(text, caseInsensitive, showOnlyMatchingLines);
		}

		public void FindNext(bool searchUp)
		{
			gdbConsoleTextBox1.FindNext(searchUp);
		}

		/// <summary>
		/// Inverts the text box's HideTimingBar flag.
		/// </summary>
		public bool ShowTimingBar {get {return !gdbConsoleTextBox1.HideTimingBar;} set { gdbConsoleTextBox1.HideTimingBar = !value;  } }

		string _CommandText;
		public string CommandText { get { return _CommandText; } set { _CommandText = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CommandText")); } }
		private DispatcherTimer _Timer;

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			// An empty send reuses the History's previous command; with none, nothing is sent.
			if (string.IsNullOrEmpty(CommandText))
			{
				if (_History.PreviousCommand != null)
					CommandText = _History.PreviousCommand;
				else
					return;
			}

			LineSent?.Invoke(this, CommandText);
			_History.AddCommand(CommandText);

			// Cleared only after the text has been sent and stored in History.
			CommandText = "";
		}

		private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (IsVisible)
				Keyboard.Focus(commandTextBox);
		}

		private void commandTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			int historyDirection = 0;

			if (e.Key == Key.Return)
			{
				// Return is marked handled even when sending is disabled, so the command box never
				// receives it.
				if (SendButtonEnabled)
					Button_Click(null, null);
				e.Handled = true;
				return;
			}

			if (e.Key == Key.Up)
				historyDirection = -1;
			else if (e.Key == Key.Down)
				historyDirection = 1;
			else
				return;

			// Up asks History for direction -1 and Down for +1; a null result leaves the text
			// unchanged but the key is still marked handled.
			var newCommand = _History.GetHistoricCommand(historyDirection);
			if (newCommand != null)
			{
				CommandText = newCommand;
				commandTextBox.SelectAll();
			}

			e.Handled = true;
		}

		public event GDBConsoleTextBox.CtrlFHandler HandlerCtrlF;
		private bool gdbConsoleTextBox1_HandleCtrlF()
		{
			// Returns false when no handler is attached.
			return HandlerCtrlF?.Invoke() ?? false;
		}
	}
}
