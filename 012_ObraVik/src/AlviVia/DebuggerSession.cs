namespace AlviVia
{
	/// <summary>
	/// The debug session that the memory views act on (Add Data Breakpoint). The running session
	/// sets Current and clears it when it ends; with no session the command does nothing.
	/// </summary>
	public abstract class DebuggerSession
	{
		public static DebuggerSession Current { get; set; }

		public abstract void AddDataBreakpoint(ulong address);
	}
}
