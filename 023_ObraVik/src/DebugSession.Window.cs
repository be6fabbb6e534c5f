using System;
using System.Collections.Generic;
using System.Linq;
using ObraVik;
using ObraVik.Add_In.Tool_Windows.WPF;
using ObraVik.Backend;

/// <summary>What the GDB Session window (GDBSessionToolControl, through SessionWrapper) asks of the session it shows</summary>
public partial class DebugSession
{
	MainCommands m_mainCommands;

	/// <summary>The object of an extension that drives the session; the GDB Session window shows its toolbar items (see ToolstripProvidingSession)</summary>
	public object SessionExtension;

	/// <summary>The GDB Session window's commands on the session's gdb; null before gdb runs</summary>
	public MainCommands MainCommands => m_engine == null ? null : m_mainCommands ?? (m_mainCommands = new MainCommands(m_engine));

	/// <summary>How gdb handles the program's signals; null before gdb runs</summary>
	public NativeEngine.SignalSettings SignalHandlingManager => m_engine?.Exceptions;

	/// <summary>Whether the program exists and runs</summary>
	public bool IsTargetRunning => m_engine != null && m_engine.IsProgramStarted && !m_engine.IsStopped();

	public bool DisableDisassembly
	{
		get { return m_engine?.DisableDisassembly == true; }
		set { if (m_engine != null) m_engine.DisableDisassembly = value; }
	}

	/// <summary>A command the user typed: gdb's lines for it reach the line handlers with context. Null when gdb takes no command</summary>
	public string SendCommand(object context, string command) => m_engine?.SendConsoleCommand(command, context);

	/// <summary>The signal the program gets when it goes on next (what the user's "signal" command names; 0 for none)</summary>
	public void ChangeSignal(string signal)
	{
		string error;
		if (m_engine != null && m_engine.ExecuteConsoleCommand("queue-signal " + signal, out error) == null)
			m_engine.WriteStatusLine(error);
	}
}

/// <summary>The GDB Session window's commands on a session's gdb: the breakpoints gdb found no code for, and the catchpoints</summary>
public class MainCommands
{
	/// <summary>The context of expression evaluations: the GDB Session window shows their errors as evaluation errors</summary>
	public static readonly object EvaluateExpressionCookie = new object();

	readonly NativeEngine m_engine;
	readonly CatchpointManager m_catchpoints;

	public MainCommands(NativeEngine engine)
	{
		m_engine = engine;
		m_catchpoints = new CatchpointManager(engine);
	}

	/// <summary>The breakpoints gdb has no address for; userOnly leaves out those the engine set for itself</summary>
	public List<EngineCore.MIContext.BreakpointEntry> GetMIBreakpointsWithProblems(bool userOnly)
	{
		return m_engine.RootMIContext.GetBreakpoints().Where(b => !b.IsBound() && (!userOnly || b.Owner != null)).ToList();
	}

	public CatchpointManager.CatchpointList.CatchpointSummary Catchpoints => m_catchpoints.Current;

	public void SetCatchpoints(CatchpointManager.CatchpointList.CatchpointSummary catchpoints)
	{
		m_catchpoints.Apply(catchpoints);
	}
}

/// <summary>An extension of a session (its SessionExtension) that adds items to the GDB Session window's toolbar</summary>
public interface ToolstripProvidingSession
{
	IEnumerable<object> GetToolbarItems(SessionWrapper session);
}

/// <summary>
/// A session that debugs an operating system kernel and its extensions (kext): another kind of target, which this
/// tree does not launch. The GDB Session window shows its kext and source commands when the session is one.
/// </summary>
public abstract class KernelDebugSession : DebugSession
{
	protected KernelDebugSession(GDBSessionLaunchOptions options, IGDBSessionHost host, CommandMarshallingContext marshalling)
		: base(options, host, marshalling, false)
	{
	}

	/// <summary>Unloads the kernel extension being debugged and loads it again</summary>
	public abstract void ReloadKext();

	/// <summary>Fetches the kernel's sources for the session's source mapping; log gets the progress</summary>
	public abstract void DownloadSources(Action<string> log);
}

/// <summary>
/// A session that debugs a driver which it loads into the target itself: another kind of target, which this tree
/// does not launch. The GDB Session window shows its driver state and load commands when the session is one.
/// </summary>
public abstract class DriverDebugSessionWrapper : DebugSession
{
	protected DriverDebugSessionWrapper(GDBSessionLaunchOptions options, IGDBSessionHost host, CommandMarshallingContext marshalling)
		: base(options, host, marshalling, true)
	{
	}

	public delegate void DriverEventHandler(DriverDebugSessionWrapper session, DriverState state);
	public event DriverEventHandler DriverEvent;

	public abstract bool SupportsDriverManagement { get; }
	public abstract string DriverName { get; }
	public DriverState State { get; private set; } = DriverState.Unloaded;

	public abstract bool TryLoadDriver();
	public abstract bool UnloadDriver();

	/// <summary>Records the driver's new state and tells the window</summary>
	protected void OnDriverEvent(DriverState state)
	{
		State = state;
		DriverEvent?.Invoke(this, state);
	}
}
