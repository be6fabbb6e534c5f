using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>A line of the gdb conversation (raw, as sent or printed), or a message of the engine itself</summary>
public delegate void GdbLineHandler(DebugProcess gdb, LogDirection direction, LogType type, string text, object context, DateTime timestamp);
public delegate void TargetStopHandler(DebugProcess gdb, StopEventArgs args);
public delegate void GdbExitHandler(DebugProcess gdb);
/// <summary>A command has waited for elapsed; setting handled abandons it</summary>
public delegate void CommandFrozenHandler(DebugProcess gdb, string command, bool isInterrupt, EventWaitHandle completedEvent, TimeSpan elapsed, ref bool handled);
/// <summary>A user command that reads more lines (define, commands, ...) has started; completion takes them</summary>
public delegate void MultiLineCommandHandler(DebugProcess gdb, string command, CommandCompletion completion);
/// <summary>Runs once gdb has loaded the program, before the program is started</summary>
public delegate void StartupHookHandler(DebugProcess gdb);
/// <summary>A thread of the debugged program was created or has exited; contextName is its gdb thread group</summary>
public delegate void el1(DebugProcess process, int threadId, string contextName);

/// <summary>Who a line of the gdb conversation goes to or comes from</summary>
public enum LogDirection
{
	Tx,
	Rx,
	AdapterInternal,
	LocalConsoleOutput,
}

/// <summary>What a line of the gdb conversation is</summary>
public enum LogType
{
	Command,
	CommandError,
	CommandSuccess,
	Done,
	Running,
	Error,
	EvaluationError,
	Exit,
	Information,
	LogOutput,
	LogText,
	TargetOutput,
	Prompt,
	RawGdbOutput,
	StdErr,
	Exception,
	/// <summary>A line of no kind: the GDB session window does not show it</summary>
	None,
}

public enum StopReason
{
	BreakpointHit,
	WatchpointTriggered,
	StepCompleted,
	SignalReceived,
	ExceptionThrown,
	EntryPointReached,
	ProcessExited,
	Unknown,
}

public class StopEventArgs : EventArgs
{
	public StopReason Reason;
	/// <summary>The signal of a SignalReceived stop, the address of a breakpoint hit, the exit code of ProcessExited</summary>
	public string Details;
	/// <summary>The Owner of the breakpoint that was hit</summary>
	public object Breakpoint;
	public int ThreadId;
	/// <summary>Set by a handler to end the session instead of reporting the stop</summary>
	public bool Terminate;
}

/// <summary>A running user command that reads more lines from the user</summary>
public class CommandCompletion
{
	readonly DebugProcess m_gdb;
	readonly List<string> m_output = new List<string>();
	public readonly ManualResetEvent CompletedEvent = new ManualResetEvent(false);

	internal CommandCompletion(DebugProcess gdb)
	{
		m_gdb = gdb;
	}

	/// <summary>What the command printed so far</summary>
	public string[] OutputLines
	{
		get
		{
			lock (m_output)
				return m_output.ToArray();
		}
	}

	internal void AddOutput(string line)
	{
		lock (m_output)
			m_output.Add(line);
	}

	public void SendInput(string line) => m_gdb.WriteRawInput(line);

	/// <summary>Ends the input: gdb gets "end" until the command completes</summary>
	public void Abort()
	{
		for (int i = 0; i < 8 && !CompletedEvent.WaitOne(0); i++)
		{
			m_gdb.WriteRawInput("end");
			CompletedEvent.WaitOne(200);
		}
	}
}

/// <summary>
/// Run control of the debugged program over the gdb core: starting, resuming, interrupting and
/// stopping it, turning gdb's stop records into StopEventArgs, and the handlers the IDE layers
/// register for stops, gdb's lines, thread events, frozen commands and gdb's exit.
/// </summary>
public partial class DebugProcess : EngineCore
{
	/// <summary>Commands waiting for gdb; the COM message filter holds back the IDE's debugger calls while it is not 0</summary>
	public static int CommandsInProgress;

	readonly object m_handlerLock = new object();
	GdbLineHandler m_lineHandlers, m_consoleHandlers;
	TargetStopHandler m_stopHandlers;
	GdbExitHandler m_exitHandlers;
	CommandFrozenHandler m_frozenHandlers;
	MultiLineCommandHandler m_multiLineHandlers;
	el1 m_threadCreatedHandlers, m_threadExitedHandlers;
	volatile bool m_running, m_started, m_crashed, m_debuggingDisabled, m_interruptRequested;
	int m_entryBreakpoint = -1, m_stopCount;
	CommandCompletion m_interactiveCommand;
	int m_processId;

	/// <summary>Asked when a command stays frozen whether the session should end at once</summary>
	public TerminationQueryHandler TerminationQuery;
	public delegate void TerminationQueryHandler(TerminationQueryArgs args);

	public class TerminationQueryArgs
	{
		public string CommandName;
		public bool Terminate;
	}

	/// <summary>Gives thread priorities (for Suspend/Resume and the Threads window); null when the target has none</summary>
	public PriorityProvider PriorityProvider;

	/// <summary>What to do with each line gdb prints that is no MI output; null sends it to the line handlers only</summary>
	public ConfigurationContext Configuration;

	protected DebugProcess(string gdbPath, string gdbArguments, string gdbDirectory)
		: base(gdbPath, gdbArguments, gdbDirectory)
	{
	}

	public void AddLineHandler(GdbLineHandler handler) { lock (m_handlerLock) m_lineHandlers += handler; }
	public void RemoveLineHandler(GdbLineHandler handler) { lock (m_handlerLock) m_lineHandlers -= handler; }
	public void AddConsoleHandler(GdbLineHandler handler) { lock (m_handlerLock) m_consoleHandlers += handler; }
	public void AddStopHandler(TargetStopHandler handler) { lock (m_handlerLock) m_stopHandlers += handler; }
	public void RemoveStopHandler(TargetStopHandler handler) { lock (m_handlerLock) m_stopHandlers -= handler; }
	public void AddExitHandler(GdbExitHandler handler) { lock (m_handlerLock) m_exitHandlers += handler; }
	public void RemoveExitHandler(GdbExitHandler handler) { lock (m_handlerLock) m_exitHandlers -= handler; }
	public void AddFrozenCommandHandler(CommandFrozenHandler handler) { lock (m_handlerLock) m_frozenHandlers += handler; }
	public void AddMultiLineCommandHandler(MultiLineCommandHandler handler) { lock (m_handlerLock) m_multiLineHandlers += handler; }
	public void AddThreadCreatedHandler(el1 handler) { lock (m_handlerLock) m_threadCreatedHandlers += handler; }
	public void AddThreadExitedHandler(el1 handler) { lock (m_handlerLock) m_threadExitedHandlers += handler; }
	public void RemoveThreadCreatedHandler(el1 handler) { lock (m_handlerLock) m_threadCreatedHandlers -= handler; }
	public void RemoveThreadExitedHandler(el1 handler) { lock (m_handlerLock) m_threadExitedHandlers -= handler; }

	/// <summary>The process id of the debugged program once gdb has started or attached to it; 0 before</summary>
	public int ProcessId => m_processId;

	/// <summary>True while the program exists and is not running</summary>
	public bool IsStopped() => m_started && !m_running && IsGdbRunning();

	/// <summary>Whether gdb ended without being asked to</summary>
	public bool HasCrashed() => m_crashed;

	protected override void OnLine(LogDirection direction, LogType type, string rawLine, object context)
	{
		m_lineHandlers?.Invoke(this, direction, type, rawLine, context, DateTime.Now);
		if (type == LogType.LogText && m_interactiveCommand != null)
			m_interactiveCommand.AddOutput(rawLine);
	}

	/// <summary>Shows a message of the engine in the GDB console</summary>
	public void WriteStatusLine(string text)
	{
		m_consoleHandlers?.Invoke(this, LogDirection.LocalConsoleOutput, LogType.Information, text, null, DateTime.Now);
	}

	protected override void OnUnrecognizedLine(string line)
	{
		bool consumed = false;
		Configuration?.OnUnrecognizedGDBOutput(line, out consumed);
		if (!consumed)
			m_consoleHandlers?.Invoke(this, LogDirection.Rx, LogType.TargetOutput, line, null, DateTime.Now);
	}

	protected override bool OnCommandWaiting(string command, bool isInterrupt, EventWaitHandle completedEvent, TimeSpan elapsed)
	{
		bool handled = false;
		m_frozenHandlers?.Invoke(this, command, isInterrupt, completedEvent, elapsed, ref handled);
		return handled;
	}

	/// <summary>Sends an MI command; the arguments fill its {0}, {1} ... Returns the result class (done, running, error) or null</summary>
	public string SendMICommand(string command, params object[] args)
	{
		return SendMICommandWithContext(args.Length == 0 ? command : string.Format(command, args), null);
	}

	string SendMICommandWithContext(string command, object context)
	{
		if (m_debuggingDisabled)
			return null;
		Interlocked.Increment(ref CommandsInProgress);
		try
		{
			return ExecuteMI(command, DefaultCommandTimeout, context)?.Class;
		}
		finally
		{
			Interlocked.Decrement(ref CommandsInProgress);
		}
	}

	/// <summary>
	/// Sends a console command as the user typed it. Commands that read more lines (define,
	/// document, commands, while, if, python without an argument) go to the multi-line handlers,
	/// which send those lines; the command ends when gdb answers.
	/// </summary>
	public string SendCommand(string command, params object[] args)
	{
		return SendConsoleCommand(args.Length > 0 ? string.Format(command, args) : command, null);
	}

	/// <summary>SendCommand whose lines (the command, what gdb prints for it, its result) reach the line handlers with context</summary>
	public string SendConsoleCommand(string command, object context)
	{
		if (m_debuggingDisabled)
			return null;
		string verb = command.Trim().Split(' ')[0];
		bool multiLine = Array.IndexOf(new[] { "define", "document", "commands", "while", "if", "python", "compile" }, verb) >= 0 && (verb != "python" || command.Trim() == "python");
		if (!multiLine || m_multiLineHandlers == null)
			return SendMICommandWithContext("-interpreter-exec console " + Quote(command), context);

		var completion = m_interactiveCommand = new CommandCompletion(this);
		string result = null;
		var worker = new Thread(() =>
		{
			result = SendMICommandWithContext("-interpreter-exec console " + Quote(command), context);
			completion.CompletedEvent.Set();
		}) { IsBackground = true };
		worker.Start();
		m_multiLineHandlers(this, command, completion);
		completion.CompletedEvent.WaitOne();
		m_interactiveCommand = null;
		return result;
	}

	internal void WriteRawInput(string line)
	{
		WriteRaw(line);
	}

	/// <summary>Starts the program (gdb's run), stopping first at entryFunction when one is given</summary>
	public void StartProgram(string entryFunction)
	{
		if (!string.IsNullOrEmpty(entryFunction))
		{
			var result = ExecuteMI("-break-insert -t " + Quote(entryFunction));
			if (result != null && result.Class == "done")
				m_entryBreakpoint = result.Results["bkpt"].GetInt("number");
		}

		m_started = true;
		var run = ExecuteMI("-exec-run");
		if (run == null || run.Class == "error")
		{
			m_started = false;
			throw new Exception(run?.GetError() ?? "GDB did not start the program");
		}
	}

	/// <summary>Records that gdb has attached to a running process (it is stopped now)</summary>
	protected void MarkAttached(int processId)
	{
		m_processId = processId;
		m_started = true;
		m_running = false;
	}

	/// <summary>Whether the program has been started (or attached to) and has not exited</summary>
	public bool IsProgramStarted => m_started;

	/// <summary>Lets the stopped program go on</summary>
	public bool Resume()
	{
		if (m_debuggingDisabled || !IsStopped())
			return false;
		string error;
		return RunProgram("-exec-continue", DefaultCommandTimeout, out error);
	}

	/// <summary>
	/// Sends a command that lets the program run (continue, a step). The program counts as running
	/// from gdb's answer on: its "*running" record may come later, and so may a stop that follows
	/// at once (then the program is stopped already).
	/// </summary>
	protected bool RunProgram(string command, int timeout, out string error)
	{
		int stops = m_stopCount;
		var result = ExecuteMI(command, timeout);
		error = result == null ? "GDB did not answer" : result.GetError();
		if (error != null)
			return false;
		lock (m_handlerLock)
			if (stops == m_stopCount)
				m_running = true;
		return true;
	}

	/// <summary>Sends a command after which gdb reports a stop the engine does not show (an attach), and waits for that stop</summary>
	protected bool RunAndWaitForSilentStop(string command, out string error)
	{
		int stops = m_stopCount;
		m_silentStop = true;
		var result = ExecuteMI(command);
		error = result == null ? "GDB did not answer" : result.GetError();
		if (error != null)
		{
			m_silentStop = false;
			return false;
		}
		for (int i = 0; i < 100 && stops == m_stopCount && IsGdbRunning(); i++)
			Thread.Sleep(100);
		return true;
	}

	/// <summary>Stops the running program (it is reported as a break)</summary>
	public bool SendAsyncInterruptSignal()
	{
		if (!m_running)
			return IsStopped();
		m_interruptRequested = true;
		return SendMICommand("-exec-interrupt --all") == "done";
	}

	/// <summary>Asks gdb for the program's state again (after a command was abandoned); false when gdb does not answer</summary>
	public bool TryRefreshState(out string error)
	{
		var result = ExecuteMI("-thread-info", 5000);
		error = result == null ? "GDB does not respond" : result.GetError();
		if (error != null)
			return false;
		bool running = false;
		foreach (var thread in result.Results["threads"]?.Values ?? new EngineCore.MIValue[0])
			running |= thread.GetString("state") == "running";
		m_running = running;
		return true;
	}

	/// <summary>Repeats the wait for a frozen command: with interrupt, the program is interrupted so that gdb can answer</summary>
	public void RetryCommand(bool interrupt)
	{
		if (interrupt && m_running)
			SendAsyncInterruptSignal();
	}

	/// <summary>Gives up the frozen command: with interrupt, gdb's own work is interrupted; then its state is read again</summary>
	public void AbortCommand(bool interrupt)
	{
		if (interrupt)
			InterruptGdb();
		string error;
		TryRefreshState(out error);
	}

	/// <summary>Ends the program and gdb</summary>
	public void Terminate()
	{
		if (m_started && IsGdbRunning())
		{
			if (m_running)
				SendAsyncInterruptSignal();
			ExecuteMI("-exec-abort", 5000);
		}
		Dispose();
	}

	/// <summary>Kills gdb and waits until it has gone</summary>
	public void WaitForGDBToStop()
	{
		KillGdb();
		Dispose();
	}

	/// <summary>Refuses every further command and ends gdb</summary>
	public void DisableDebugging()
	{
		m_debuggingDisabled = true;
		KillGdb();
	}

	/// <summary>
	/// Lets a command run while the program is running: the program is interrupted for the
	/// scope and resumed when it is disposed (with wait, only after gdb has reported the stop).
	/// </summary>
	public IDisposable UseBackgroundAccess(bool wait)
	{
		if (!m_running || !SendAsyncInterruptSignal())
			return new BackgroundAccess(null);
		m_silentStop = true;
		if (wait)
			for (int i = 0; i < 50 && m_running; i++)
				Thread.Sleep(100);
		return new BackgroundAccess(this);
	}

	volatile bool m_silentStop;

	class BackgroundAccess : IDisposable
	{
		DebugProcess m_process;
		public BackgroundAccess(DebugProcess process) { m_process = process; }

		public void Dispose()
		{
			var process = Interlocked.Exchange(ref m_process, null);
			if (process != null)
			{
				for (int i = 0; i < 50 && process.m_running; i++)
					Thread.Sleep(100);
				process.Resume();
			}
		}
	}

	protected override void OnAsyncRecord(MIRecord record)
	{
		base.OnAsyncRecord(record);
		switch (record.Kind + record.Class)
		{
			case "*running":
				m_running = true;
				break;
			case "*stopped":
				lock (m_handlerLock)
				{
					m_running = false;
					m_stopCount++;
				}
				OnStopped(record.Results);
				break;
			case "=thread-group-started":
				m_processId = record.Results.GetInt("pid", m_processId);
				break;
			case "=thread-created":
				m_threadCreatedHandlers?.Invoke(this, record.Results.GetInt("id"), record.Results.GetString("group-id"));
				break;
			case "=thread-exited":
				m_threadExitedHandlers?.Invoke(this, record.Results.GetInt("id"), record.Results.GetString("group-id"));
				break;
		}
	}

	void OnStopped(MIValue results)
	{
		string reason = results.GetString("reason");
		var args = new StopEventArgs { ThreadId = results.GetInt("thread-id", 1), Reason = StopReason.Unknown };
		string frameAddress = results["frame"]?.GetString("addr");

		switch (reason)
		{
			case "exited-normally":
				args.Reason = StopReason.ProcessExited;
				args.Details = "0";
				break;
			case "exited":
				args.Reason = StopReason.ProcessExited;
				// gdb prints the exit code in octal ("014" is 12).
				args.Details = Convert.ToInt32(results.GetString("exit-code") ?? "0", 8).ToString();
				break;
			case "exited-signalled":
				args.Reason = StopReason.ProcessExited;
				args.Details = results.GetString("signal-name");
				break;
			case "breakpoint-hit":
				int number = results.GetInt("bkptno");
				if (number == m_entryBreakpoint)
				{
					args.Reason = StopReason.EntryPointReached;
					m_entryBreakpoint = -1;
					break;
				}
				var entry = RootMIContext.FindByNumber(number);
				if (entry != null && !RootMIContext.OnBreakpointHit(entry, args.ThreadId))
				{
					Resume();
					return;
				}
				args.Reason = StopReason.BreakpointHit;
				args.Breakpoint = entry?.Owner;
				args.Details = frameAddress;
				break;
			case "watchpoint-trigger":
			case "read-watchpoint-trigger":
			case "access-watchpoint-trigger":
				var watch = results["wpt"] ?? results["hw-rwpt"] ?? results["hw-awpt"];
				var watchEntry = watch == null ? null : RootMIContext.FindByNumber(watch.GetInt("number"));
				args.Reason = StopReason.WatchpointTriggered;
				args.Breakpoint = watchEntry?.Owner;
				args.Details = frameAddress;
				break;
			case "end-stepping-range":
			case "function-finished":
			case "location-reached":
				args.Reason = StopReason.StepCompleted;
				break;
			case "signal-received":
				args.Reason = StopReason.SignalReceived;
				string signal = results.GetString("signal-name");
				// An interrupt the engine asked for is a plain break; any other signal is shown as an exception.
				if (!(m_interruptRequested && (signal == "SIGINT" || signal == "0")))
					args.Details = signal + (results.GetString("signal-meaning") != null ? " (" + results.GetString("signal-meaning") + ")" : "");
				break;
			default:
				// gdb reports the stop after -exec-interrupt in non-stop and all-stop alike without a reason.
				args.Reason = StopReason.SignalReceived;
				break;
		}

		m_interruptRequested = false;
		if (m_silentStop && args.Reason == StopReason.SignalReceived)
		{
			m_silentStop = false;
			return;
		}

		if (args.Reason == StopReason.ProcessExited)
			m_started = false;

		m_stopHandlers?.Invoke(this, args);
		if (args.Terminate)
			Terminate();
	}

	protected override void OnGdbExited()
	{
		// Exits that follow no request of the engine are crashes.
		if (!ExitRequested)
			m_crashed = true;
		m_exitHandlers?.Invoke(this);
	}
}

/// <summary>Gives the priority of a thread of the debugged program as the IDE shows it</summary>
public interface PriorityProvider
{
	string GetPriority(int threadId);
}
