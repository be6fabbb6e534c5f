using System;

namespace ObraVikProjectHelpers
{
	/// <summary>
	/// Feature flags derived from the debugger version string. Versions are encoded as
	/// major*100+minor, so "7.5" gives 705.
	/// </summary>
	public struct GDBFeatures
	{
		public bool DisableAutoDetection;				//Whether to disable most of GDB features
		public bool UseFrameParameter;					// Target requests list the frames using --frame (700)
		public bool SimpleValuesFlagSupported;
		public bool ListLocalsSupported;				// 701 and later
		public bool ByteLevelMemoryCommandsAvailable;	// 700 and later
		public bool ThreadInfoSupported;				// 700 and later
		public bool PendingBreakpointsSupported;		// 608: make all breakpoints pending by default
		public bool SupportTargetCommand;				// 702: supports -target-select and -target-attach commands
		public bool ReliableBreakpointNotifications;	// 705: reliably reports deleted breakpoints

		public GDBFeatures(string version, bool isLLDB)
		{
			// If the version cannot be parsed, every flag stays false except
			// PendingBreakpointsSupported.
			DisableAutoDetection = SimpleValuesFlagSupported = UseFrameParameter = ListLocalsSupported = ByteLevelMemoryCommandsAvailable = ThreadInfoSupported = SupportTargetCommand = false;
			PendingBreakpointsSupported = true;
			ReliableBreakpointNotifications = false;

			try
			{
				string[] parts = version.Split('.');
				if (parts.Length < 2)
					return;

				int verNum = int.Parse(parts[0]) * 100 + int.Parse(parts[1]);
				if (isLLDB)
				{
					// Under LLDB the version number is forced to 10000, which turns on every
					// threshold below. A version with fewer than two parts still returns before
					// this point.
					verNum = 10000;
					ReliableBreakpointNotifications = true;
				}
				else
					ReliableBreakpointNotifications = verNum >= 705;
				
				UseFrameParameter = verNum >= 700;
				SimpleValuesFlagSupported = verNum >= 604;
				ListLocalsSupported = verNum >= 701;
				ByteLevelMemoryCommandsAvailable = verNum >= 700;
				ThreadInfoSupported = verNum >= 700;
				PendingBreakpointsSupported = verNum >= 608;
				SupportTargetCommand = verNum >= 702;
			}
			catch (Exception) { }
		}
	}
}
