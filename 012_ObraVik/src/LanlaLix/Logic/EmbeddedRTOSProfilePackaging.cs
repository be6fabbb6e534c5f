/*
 * Describes an embedded RTOS profile as XML-serializable data: the symbols it needs, ELF hooks
 * that redirect one symbol to another, analysis features, and bindings from debug info to
 * variables. Object selection, presentation and binding use abstract bases whose subclasses are
 * listed with XmlInclude. This lets XmlSerializer write and read the concrete type. Fields marked
 * XmlIgnore are set at run time and never come from the XML.
 */
namespace LanlaLix.Logic
{
	using System.Collections.Generic;
	using System.Web;
	using System.Xml.Serialization;

	public struct ELFHook
	{
		public string ExistingSymbol;
		public string NewSymbol;
		public bool Required;
		public string HookID;
		public string MissingSymbolHint;

		/// <summary>
		/// Copies the existing symbol, new symbol and missing-symbol hint into a relocation rule.
		/// Required and HookID are not carried over.
		/// </summary>
		internal Relocation.Rule ToRedirectionRule()
		{
			Relocation.Rule result = new Relocation.Rule() { SourceSymbol = ExistingSymbol, DestinationSymbol = NewSymbol, FailureHint = MissingSymbolHint };
			return result;
		}
	};

	[XmlInclude(typeof(RTOSObjectSelectionMode.TableBasedSelection))]
	public abstract class RTOSObjectSelectionMode
	{
		public class TableBasedSelection : RTOSObjectSelectionMode
		{
			public string SlotCountExpression;
			public string SlotVectorExpression;
		};
	};

	[XmlInclude(typeof(RTOSObjectPresentation.QueuePresentation))]
	[XmlInclude(typeof(RTOSObjectPresentation.OwnedResourcePresentation))]
	public abstract class RTOSObjectPresentation
	{
		public string Label;
		public string Expression;
		public string Value;
		public string[] OtherValues;

		public class QueuePresentation : RTOSObjectPresentation
		{
			public string QueueSize;
			public string ValueFormat = "Queue size: {0}";
		}

		public class OwnedResourcePresentation : RTOSObjectPresentation
		{
			public bool SwapTakeAndRelease;
		}
	}

	[XmlInclude(typeof(DebugInfoBinding.DebugInfoFieldOffsetBinding))]
	public abstract class DebugInfoBinding
	{
		public string TargetVar;

		public class DebugInfoFieldOffsetBinding : DebugInfoBinding
		{
			public string StructName;
			public string Field;
			/// <summary>
			/// -1 marks an offset that is not yet resolved. The value is never read from or written
			/// to XML.
			/// </summary>
			[XmlIgnore]
			public int ResolvedOffset = -1;
		}
	};

	public class EmbeddedRTOSProfile
	{
		public string UniqueID;
		public string Name;
		public string IdleThreadName;
		public int AutoDetectPriority;	//Profiles with higher priority are shown above
		public ELFSymbolReference[] RequiredSymbols;
		public ELFSymbolReference[] NonInstrumentedSymbols;
		public string ThreadPlugin;
		public ELFHook[] AnalysisHooks;
		public string AnalysisSetupHint;
		public AnalysisFeature[] AnalysisFeatures;
		public DebugInfoBinding[] DebugInfoBindings;
		public AnalysisFeature CallProfilingRequirements;
		public AnalysisFeature StackGuardRequirements;
		public AnalysisFeature CallRecordingRequirements;
		public int[] SupportedMachineIDs;
		[XmlIgnore]
		public string BaseDirectory;
	};
}
