/*
 * Shows the output of a running command and lets the user type lines of input to it. A 100 ms
 * dispatcher timer polls the command. Once CompletedEvent is signaled the window closes; otherwise
 * output lines past the count already shown are appended to the log. Closing the window for any
 * reason stops the timer and aborts the command if it has not finished.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Linq;
using System.ComponentModel;
using ObraVik.GUI.WPF;

namespace ObraVik.Add_In
{
	/// <summary>
	/// Interaction logic for MultiLineCommandWindow.xaml
	/// </summary>
	public partial class MultiLineCommandWindow : Window
	{
		CommandCompletion _Command;
		DispatcherTimer _Timer;
		string[] _LastOutput;
		DiagnosticsLog _Log = new DiagnosticsLog();

		public MultiLineCommandWindow(string commandText, CommandCompletion cmd)
		{
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
			_Command = cmd;

			_Timer = new DispatcherTimer();
			_Timer.Interval = TimeSpan.FromMilliseconds(100);
			_Timer.Tick += _Timer_Tick;
			_Timer.Start();

			_LastOutput = _Command.OutputLines ?? new string[0];

			fastLogTextBox.DataContext = _Log;
			_Log.AddLine(commandText, new System.Windows.Media.Color());
			foreach (var line in _LastOutput)
				_Log.AddLine(line, new System.Windows.Media.Color());

			FocusManager.SetFocusedElement(this, txtLine);
		}

		void _Timer_Tick(object sender, EventArgs e)
		{
			if (_Command.CompletedEvent.WaitOne(0))
			{
				Close();
				return;
			}

			var newOutput = _Command.OutputLines ?? new string[0];
			// Only lines beyond the previous snapshot's length are added; growing from 3 to 5
			// lines appends the last 2.
			foreach (var line in newOutput.Skip(_LastOutput.Length))
				_Log.AddLine(line, new System.Windows.Media.Color());

			_LastOutput = newOutput;
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			_Timer.Stop();
			if (!_Command.CompletedEvent.WaitOne(0))
				_Command.Abort();
			base.OnClosing(e);
		}

		private void SendButton_Click(object sender, RoutedEventArgs e)
		{
			// The typed line is echoed into the log before it is sent, then the box is cleared.
			_Log.AddLine(txtLine.Text, new System.Windows.Media.Color());
			_Command.SendInput(txtLine.Text);
			txtLine.Text = "";
		}

		private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				// Enter sends the line like the Send button does; marking the key handled keeps it
				// out of the text box.
				SendButton_Click(null, null);
				e.Handled = true;
				return;
			}
		}
	}
}
