using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// A long operation run under a progress display; it reports through the reporter and stops when the
/// reporter says it was cancelled.
/// </summary>
public delegate TResult ProgressOperation<TResult>(ProgressReporter reporter);

/// <summary>
/// What a long operation tells its progress display, and how it learns that the user cancelled it.
/// </summary>
public abstract class ProgressReporter
{
	/// <summary>done of total steps, with the current step's text; -1 of -1 when the amount is unknown</summary>
	public abstract void ReportProgress(int done, int total, string text);

	/// <summary>A line of the operation's output</summary>
	public abstract void OnMessageEx(string line);

	readonly List<Action> _OutOfProgressCallbacks = new List<Action>();
	volatile bool _Canceled;

	public bool IsCanceled()
	{
		return _Canceled;
	}

	/// <summary>The callback runs if the display ends before the operation does (the user cancelled it)</summary>
	public void RegisterOutOfProgressCallback(Action callback)
	{
		lock (_OutOfProgressCallbacks)
			_OutOfProgressCallbacks.Add(callback);
	}

	/// <summary>The display ended before the operation: it is cancelled and its callbacks run, once</summary>
	public void Cancel()
	{
		if (_Canceled)
			return;
		_Canceled = true;
		Action[] callbacks;
		lock (_OutOfProgressCallbacks)
			callbacks = _OutOfProgressCallbacks.ToArray();
		foreach (Action callback in callbacks)
			callback();
	}
}

/// <summary>
/// The caller's context of a progress operation, handed on to the display that runs it.
/// </summary>
public class ProgressContext
{
}

/// <summary>
/// A progress display docked in a tool window (the GDB session window's presenter): it shows the
/// operations the backend runs in the foreground while it is active.
/// </summary>
public interface IProgressPresenter
{
	bool IsActive { get; set; }

	void Deactivate();

	/// <summary>Runs the operation in this display; false when it cannot (it is not active)</summary>
	bool TryRunInForeground(Action<ProgressReporter> operation, string title, ProgressContext context, string[] details);
}

/// <summary>
/// The reporter of a modal progress window: the operation runs on a worker thread while the window
/// shows its steps and lines and offers to cancel it.
/// </summary>
public class AwaitableProgress : ProgressReporter
{
	readonly ProgressWindow _Window;
	readonly int _Total;
	int _Done;

	AwaitableProgress(ProgressWindow window, int total)
	{
		_Window = window;
		_Total = total;
	}

	/// <summary>Runs action under a progress window whose bar counts total lines (OnMessageEx) of output</summary>
	public static void Execute(Action<AwaitableProgress> action, int total)
	{
		Run<int>(r => { action(r); return 0; }, "ObraVik", "Please wait...", total, new string[0]);
	}

	internal static TResult Run<TResult>(Func<AwaitableProgress, TResult> operation, string caption, string title, int total, string[] details)
	{
		using (var window = new ProgressWindow(caption, title, details))
		{
			var reporter = new AwaitableProgress(window, total);
			TResult result = default(TResult);
			Exception error = null;
			bool finished = false;
			window.CancelRequested += () => reporter.Cancel();
			window.Shown += (sender, e) => new Thread(() =>
			{
				try
				{
					result = operation(reporter);
				}
				catch (Exception ex)
				{
					error = ex;
				}
				finished = true;
				window.Post(window.Close);
			}) { IsBackground = true, Name = title }.Start();
			window.ShowDialog();

			if (!finished)
			{
				reporter.Cancel();
				throw new OperationCanceledException();
			}
			if (error != null)
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
			return result;
		}
	}

	public override void ReportProgress(int done, int total, string text)
	{
		_Window.Post(() => _Window.SetProgress(done, total, text));
	}

	public override void OnMessageEx(string line)
	{
		int done = Interlocked.Increment(ref _Done);
		_Window.Post(() =>
		{
			_Window.AddLine(line);
			if (_Total > 0)
				_Window.SetProgress(Math.Min(done, _Total), _Total, null);
		});
	}


	class ProgressWindow : Form
	{
		readonly Label _Text = new Label { Dock = DockStyle.Top, Height = 36 };
		readonly ProgressBar _Bar = new ProgressBar { Dock = DockStyle.Top, Style = ProgressBarStyle.Marquee };
		readonly ListBox _Lines = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
		readonly Button _Cancel = new Button { Text = "Cancel", Dock = DockStyle.Bottom };

		public event Action CancelRequested;

		public ProgressWindow(string caption, string title, string[] details)
		{
			Text = caption;
			ClientSize = new Size(480, 240);
			StartPosition = FormStartPosition.CenterScreen;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MinimizeBox = MaximizeBox = false;
			_Text.Text = title + (details != null && details.Length > 0 ? Environment.NewLine + string.Join(", ", details) : "");
			_Cancel.Click += (sender, e) => Close();
			Controls.Add(_Lines);
			Controls.Add(_Bar);
			Controls.Add(_Text);
			Controls.Add(_Cancel);
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			CancelRequested?.Invoke();
			base.OnFormClosing(e);
		}

		/// <summary>Runs the action on the window's thread; nothing once the window is gone</summary>
		public void Post(Action action)
		{
			try
			{
				if (IsHandleCreated && !IsDisposed)
					BeginInvoke(action);
			}
			catch (InvalidOperationException)
			{
			}
		}

		public void SetProgress(int done, int total, string text)
		{
			if (total > 0)
			{
				_Bar.Style = ProgressBarStyle.Continuous;
				_Bar.Maximum = total;
				_Bar.Value = Math.Max(0, Math.Min(done, total));
			}
			else
				_Bar.Style = ProgressBarStyle.Marquee;
			if (text != null)
				_Lines.Items.Add(text);
		}

		public void AddLine(string line)
		{
			_Lines.Items.Add(line);
			_Lines.TopIndex = _Lines.Items.Count - 1;
		}
	}
}

/// <summary>
/// Runs an operation under a modal progress window (the backend's RunWithProgress when no docked
/// presenter takes it).
/// </summary>
public static class ProgressRunner
{
	/// <summary>The operation's result; its exception is rethrown, and closing the window cancels it
	/// (OperationCanceledException)</summary>
	public static TResult Run<TResult>(ProgressOperation<TResult> operation, string caption, string title, ProgressContext context, int flags, string[] details)
	{
		return AwaitableProgress.Run(r => operation(r), caption, title, 0, details);
	}
}
