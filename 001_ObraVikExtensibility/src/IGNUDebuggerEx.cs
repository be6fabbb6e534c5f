using System;

namespace ObraVikExtensibility
{
	/// <summary>
	/// Takes bytes done and total bytes, and is used as the progress callback in
	/// QueuedUploadedFile.CopyTo.
	/// </summary>
	public delegate void SimpleProgressHandler(long done, long total);
	/// <summary>
	/// Called when a high-level breakpoint is hit; returning an event of type None marks it as not
	/// a valid event.
	/// </summary>
	public delegate ParsedHighLevelEvent BreakpointHandler(IGDBSession session, int threadID, IStackFrameFilterContext ctx);

	/// <summary>
	/// Represents a high-level breakpoint defined by a high-level language engine.
	/// </summary>
	public interface IHighLevelBreakpoint : IDisposable
	{
		/// <summary>
		/// ID of the breakpoint.
		/// </summary>
		int BreakpointID { get; }
	}

	/// <summary>
	/// The exit code is null when it is not known.
	/// </summary>
	public delegate void CommandExitedHandler(IRemoteCommand sender, int? exitCode);

	/// <summary>
	/// A text chunk may be any length, and stderr output is kept separate from stdout.
	/// </summary>
	public delegate void CommandTextReceived(IRemoteCommand sender, string text, CommandStreamType streamType);

	/// <summary>
	/// Enumerates the standard streams of the remotely executed command
	/// </summary>
	public enum CommandStreamType
	{
		/// <summary>
		/// Kept separate from StandardStreamType because this one is used for remote commands and
		/// that one for local processes.
		/// </summary>
		Stdout,
		Stderr
	}

	/// <summary>
	/// Output and error lines are kept in separate arrays, so a caller cannot rebuild how stdout
	/// and stderr lines were interleaved.
	/// </summary>
	public struct CommandOutput
	{
		/// <summary>
		/// Holds the process exit status.
		/// </summary>
		public int ExitCode;
		public string[] Output;
		public string[] ErrorOutput;
	}
}
