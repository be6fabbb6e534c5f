/*
 * Stands in as the engine's logger while tests are discovered or run, forwarding engine output to
 * a test platform message logger. The constructor installs the session as
 * LoggerRegistry.CurrentLogger and keeps the previous logger. Dispose restores that logger only if
 * this session is still current, so nested sessions need disposing in reverse order. Messages are
 * posted through a SynchronizationContext captured when the session is built, so logger calls run
 * on that context rather than on the calling thread.
 */
using System;
using System.Threading;
using ObraVik;
using ObraVik.TestEngine;
using static ObraVik.TestEngine.TestReportingProtocolReader;

class ReportingSession : LoggerBase, IDisposable
{
	readonly Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging.IMessageLogger _Logger;

	LoggerBase _PreviousUI;

	SynchronizationContext _Context = GetMessageContext();

	/// <summary>
	/// Uses the caller's context if there is one. Otherwise, creating a Windows Forms control
	/// installs a Forms context on this thread, and a plain SynchronizationContext, which posts to
	/// the thread pool, is the last fallback.
	/// </summary>
	static SynchronizationContext GetMessageContext()
	{
		var currentCtx = SynchronizationContext.Current;
		if (currentCtx == null)
		{
			var control = new System.Windows.Forms.Control();
			control.CreateControl();
			currentCtx = SynchronizationContext.Current;

				if (currentCtx == null)
				currentCtx = new SynchronizationContext();
		}

		return currentCtx;
	}

	readonly ExecutionOptions _NullReporter = new ExecutionOptions(false, true);

	readonly ObraVikSettings _Settings = new ObraVikSettings(true);
		
	public ReportingSession(Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging.IMessageLogger owner)
	{
		this._Logger = owner;
		_PreviousUI = LoggerRegistry.CurrentLogger;
		LoggerRegistry.CurrentLogger = this;
	}
	public bool IsDebug
	{
		get { return false; }
	}
	public int Priority
	{
		get { return 0; }
	}
	public SynchronizationContext SyncContext
	{
		get { return _Context; }
	}
	public bool IsThreadSafe
	{
		get { return true; }
	}
	public ExecutionOptions Options
	{
		get { return _NullReporter; }
	}
	public SessionContext Parent
	{
		get { return null; }
	}
	public ObraVikSettings Settings
	{
		get { return _Settings; }
	}
	public OwnerInfo Owner
	{
		get { return null; }
	}
	public Type ProviderType
	{
		get { return null; }
	}

	/// <summary>
	/// Raised synchronously by RaiseMessage; with no subscribers, the action banners and
	/// LogException text are dropped.
	/// </summary>
	public event MessageHandler<string> MessageReceived;

	public _ResultType RunWithLogging<_ResultType>(Operation<_ResultType> callback, string actionName, TestOptions options, params string[] prerequisites)
	{
		this.RaiseMessage($"--- {actionName} ---");
		// Passes the options with a timeout of 0, while RunWithLimit passes null options and its
		// timeout.
		return Runner.TryCallIDE(callback, "Test runner", actionName, options, 0, prerequisites);
	}
	
	public _ResultType RunWithLimit<_ResultType>(Operation<_ResultType> callback, string actionName, int timeout, params string[] prerequisites)
	{
		this.RaiseMessage($"--- {actionName} ---");
		return Runner.TryCallIDE(callback, "Test runner", actionName, null, timeout, prerequisites);
	}

	public void PostWarning(string message)
	{
		try
		{
			// Exceptions from Post are swallowed so a warning never breaks the caller; failures
			// inside the posted delegate are not caught here.
			_Context.Post(state => _Logger.SendMessage(Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging.TestMessageLevel.Warning, message), null);
		}
		catch { }
	}
	public void NoOpLog(string message)
	{
	}
	public void RaiseMessage(string message)
	{
		if (MessageReceived != null)
			MessageReceived(message);
	}

	public void PostMessage(LogMessage level, string text, bool cr)
	{
		if (cr)
			text += "\n";

		// The level is ignored: every message reaches the logger as informational, with a newline
		// appended first when cr is set.
		_Context.Post(state => _Logger.SendMessage(Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging.TestMessageLevel.Informational, text), null);
	}

	public void NoOpFlush()
	{
	}

	public void Dispose()
	{
		if (LoggerRegistry.CurrentLogger == this)
			LoggerRegistry.CurrentLogger = _PreviousUI;
		// The session creates _NullReporter and disposes it here.
		_NullReporter.Dispose();
	}

	public void LogException(Exception ex, string actionName)
	{
		RaiseMessage($"{actionName}: {ex.Message}");
	}

	/// <summary>
	/// Runs callbacks and threads synchronously on the caller and posts only log lines to the
	/// captured context; Count exposes the progress counter that both increment methods raise.
	/// </summary>
	class ExecutionHost : HostBase, IExecutionHost
	{
		readonly Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter.IFrameworkHandle _Handle;
		readonly SynchronizationContext _Context;
		int _Progress;
		bool _HasFailed;

		public ExecutionHost(SynchronizationContext context, Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter.IFrameworkHandle handle)
		{
			_Handle = handle;
			_Context = context;
		}

		public int Count
		{
			get { return _Progress; }
			set { _Progress = value; }
		}

		public bool IsAborted { get { return false; } }

		public bool HasFailed
		{
			get { return _HasFailed; }
			set { _HasFailed = value; }
		}

		public event ThreadStart Completed;

		public void PostLog(string action)
		{
			_Context.Post(state => _Handle.SendMessage(Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging.TestMessageLevel.Informational, action), null);
		}

		public void ReportProgress(int timeBeforeHidingMs)
		{
		}

		public _Result InvokeAndReturn<_Result>(Callable<_Result> _this)
		{
			return _this();
		}

		public void RunThread(ThreadStart callback)
		{
			callback();
		}

		public void IncrementCountIf(bool status)
		{
			// status is ignored, so the count rises either way.
			_Progress++;
		}

		public void LogBlank(string customText = null)
		{
		}

		public void NoOpReport(long totalTestCases, long passedTestCases, string customName = null)
		{
		}

		public void IncrementCount()
		{
			_Progress++;
		}
	}
}
