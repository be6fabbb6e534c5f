using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio.Progression;
using Dravidor.LanguageServices.Interfaces;

/// <summary>
/// The progress of a Code Map command that runs in the background (CodeMapProvider._InvokePivotCommand): a small
/// window with the command's operation, the step it reports and how far it got, and a Cancel button that aborts the
/// command. Reports come from the command's thread and are shown through the pane's synchronization context; the
/// window opens with the first report, so a search that does not start (another one is active) shows nothing.
/// </summary>
class VGDBPivotReader : ICodeMapProgress
{
	readonly SynchronizationContext _Context;
	readonly ICodeMapCommand _Command;
	Form _Window;
	Label _Text;
	ProgressBar _Bar;
	bool _Closed;

	public VGDBPivotReader(IGraphDocumentWindowPane pane, SynchronizationContext context, ICodeMapCommand command)
	{
		_Context = context;
		_Command = command;
	}

	public void ReportProgress(string text, double progress)
	{
		_Context.Post(delegate
		{
			if (_Closed)
				return;
			if (_Window == null)
				CreateWindow();
			_Text.Text = text;
			// A fraction outside 0..1 is an unknown amount of work.
			if (progress < 0 || progress > 1)
				_Bar.Style = ProgressBarStyle.Marquee;
			else
			{
				_Bar.Style = ProgressBarStyle.Continuous;
				_Bar.Value = (int)(progress * _Bar.Maximum);
			}
		}, null);
	}

	/// <summary>
	/// The command has finished: the window goes without aborting it.
	/// </summary>
	public void Close()
	{
		_Closed = true;
		if (_Window != null)
			_Window.Close();
	}

	void CreateWindow()
	{
		_Window = new Form { Text = _Command.ProgressOpName, ClientSize = new Size(420, 90), FormBorderStyle = FormBorderStyle.FixedToolWindow, StartPosition = FormStartPosition.CenterScreen, ShowInTaskbar = false, TopMost = true };
		_Text = new Label { Location = new Point(10, 8), Size = new Size(400, 18) };
		_Bar = new ProgressBar { Location = new Point(10, 30), Size = new Size(400, 18), Maximum = 1000 };
		var cancel = new Button { Text = "Cancel", Location = new Point(335, 56), Size = new Size(75, 25) };
		cancel.Click += delegate { _Window.Close(); };
		// Closing the window before the command ends (Cancel, or the window's close box) aborts the command.
		_Window.FormClosing += delegate
		{
			if (!_Closed)
			{
				_Closed = true;
				_Command.Abort();
			}
		};
		_Window.Controls.AddRange(new Control[] { _Text, _Bar, cancel });
		_Window.Show();
	}
}
