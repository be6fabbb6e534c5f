/*
 * Profiling session settings. The mode picks sampling or instrumentation, each with its own nested
 * settings object, and the session name and file directory are stored alongside.
 */
namespace LanlaLix
{

	public class ProfilingSettings
	{
		public SamplingSettings Sampling;
		public InstrumentationSettings Instrumentation;
		public ProfilingMode Mode;
		public string SessionName;
		public string SessionFileDirectory;

		public enum ProfilingMode
		{
			Sampling,
			Instrumentation
		};

		public class SamplingSettings
		{
			public int SamplingRate;
			public bool StartImmediately;
		}

		public class InstrumentationSettings
		{
			public string[] IncludedFunctions;
			public string[] ExcludedFunctions;
			public ulong ExplicitEndOfFLASH;
			public ulong ReportingThreshold;
		};
	};
}
