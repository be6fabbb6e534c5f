namespace DebuggerTypes
{
	/// <summary>How gdb handles a signal (a line of "info signals")</summary>
	public class SignalInfo
	{
		public string Name, Description;
		public bool Stop, Print, Pass;
	}

	/// <summary>What "info frame" tells of a frame; 0 where it told nothing</summary>
	public class FrameInfo
	{
		public ulong FrameBase, AddrBeingServiced, AddrOfArgs, AddrOfLocals, CallerFrameSP, PcBeingServiced;
	}

	/// <summary>The debugger a workaround database is chosen for</summary>
	public class GDBVersionInfo
	{
		public string VersionString;
		public bool IsLLDB;
	}
}

namespace DebuggerModules
{
	/// <summary>A module as gdb lists it in reply to the workaround database's list command</summary>
	public class ModuleInfo
	{
		public string FullPath, FileName;
		public ulong StartAddress, Size;
		public bool HasSymbols;
	}
}
