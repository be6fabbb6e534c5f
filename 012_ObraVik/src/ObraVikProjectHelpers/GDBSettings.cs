/*
 * Holds per-session debugger options, with defaults set by the initializers.
 */
using System.Xml.Serialization;

namespace ObraVikProjectHelpers
{
    public class GDBSettings
    {
		public GDBFeatures Features;
		public bool IgnoreModuleEventsWhileStepping { get; set; } = true;
		public string StepIntoNewInstanceEntry { get; set; } = "main";
		public bool ExamineRegistersInRawFormat { get; set; } = true;
		public bool FilterSpuriousStoppedNotifications { get; set; }
		public bool ForceSingleThreadedMode { get; set; }
		public bool UseAppleExtensions { get; set; }
		public bool CanAcceptCommandsWhileRunning { get; set; }
		public bool MakeLogFile { get; set; }
		public bool UseRelativePathsOnly { get; set; }
		public ExitAction ExitAction { get; set; }
		public bool EnableSmartStepping;
		public bool DisableDisassembly { get; set; }
		public bool ExamineMemoryWithXCommand { get; set; }
		public bool DisableSignals { get; set; }
		public bool EnableAsyncExecutionMode { get; set; }
		public bool EnableNonStopMode { get; set; }

		/// <summary>
		/// Makes a shallow member-wise copy. Features is a struct, so it is copied by value along
		/// with the other members.
		/// </summary>
		public GDBSettings Clone() { return (GDBSettings)this.MemberwiseClone(); }
	}
}
