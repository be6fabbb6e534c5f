/*
 * Settings for stack bound verification and real-time watch. AutoStepOutOfHook and MeasureOverhead
 * start true, and the other properties start at their type defaults.
 */
namespace LanlaLix.Logic
{
	public class StackVerifierSettings
	{
		public bool VerifyStackBounds { get; set; }
		public bool StackLimitControlledByUser { get; set; }
		public ulong ExplicitSizeLimit { get; set; }
		public ulong ExplicitStackBase { get; set; }
		public StackVerifierMode Mode { get; set; }
		public bool AutoStepOutOfHook { get; set; } = true;
	};

	public class RealTimeWatchSettings
	{
		public bool SupportRTOSAnalysis { get; set; }
		public bool SupportFunctionInstrumentation { get; set; }
		public bool MeasureOverhead { get; set; } = true;
	};
}
