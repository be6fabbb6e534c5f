using System;

/// <summary>What the add-in's debugger bridge (ObraVikAddIn.ProgramHost) lets the backend do with the IDE's debugger</summary>
public enum DebuggerOperation
{
	Continue,
	StepInto,
	StepOut,
	StepOver,
}

/// <summary>The frame and thread the IDE's debugger shows; -1 each when it is not in break mode</summary>
public class FrameAndThreadID
{
	public int FrameID, ThreadID;
}

/// <summary>The services of the IDE that the backend (sessions, builds, wizards) uses</summary>
public interface IBackendServices
{
	/// <summary>Where long operations run in the foreground; null when nothing offers that</summary>
	IProgressPresenter GetProgressHost();
}

/// <summary>The IDE's debugger as the backend drives it</summary>
public interface IDebuggerBackend
{
	FrameAndThreadID CurrentFrameAndThread { get; }
	void PerformDebuggerOperation(DebuggerOperation operation, bool wait);
}

/// <summary>The IDE as the backend reaches it: its services and its debugger</summary>
public interface IBackend
{
	IBackendServices Services { get; }
	IDebuggerBackend DebuggerBackend { get; }
}
