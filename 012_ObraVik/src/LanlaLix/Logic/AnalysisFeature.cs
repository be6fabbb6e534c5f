/*
 * Plain data for RTOS analysis configuration. A feature names its required hooks, flag bits and
 * analyzed RTOS objects. The settings struct groups stack verifier, real-time watch and
 * instrumentation settings with per-feature enable switches.
 */
namespace LanlaLix.Logic
{
	using System.Xml.Serialization;

	public struct AnalysisFeature
	{
		public string ID;
		public string UserFriendlyName;
		public bool EnabledByDefault;
		public string[] RequiredHooks;
		public uint FeatureFlag;
		public uint ActiveFeatureFlag;
		public RTOSObject[] AnalyzedObjects;
	};

	public struct ELFSymbolReference
	{
		public string SymbolName;
	};

	public struct EmbeddedDynamicAnalysisSettings
	{
		public StackVerifierSettings StackVerifier;
		public RealTimeWatchSettings RealTimeWatch;
		public InstrumentedFunctionSettings InstrumentedFunctions;
		public RTOSFeatureSetting[] RTOSFeatures;
	}

	public struct RTOSFeatureSetting
	{
		public string FeatureID;
		public bool Enabled;
	}

	public struct RTOSObject
	{
		public string[] NativeTypes;
		public RTOSObjectSelectionMode SelectionMode;
		public RTOSObjectPresentation[] PresentationForms;
	};
}
