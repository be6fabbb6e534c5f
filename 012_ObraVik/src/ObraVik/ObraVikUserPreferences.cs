/*
 * Plain data classes for per-user and per-sheet state. Public fields and lists make them
 * serializable, and XmlIgnore marks the one field kept out of XML.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace ObraVik
{
	public class ObraVikUserPreferences
	{
		public List<VariableValue> UserDefinedVariableValues;
		public DebugPreferencesBase DebugPreferences;

		public struct VariableValue
		{
			public string Name;
			public string Value;
		}

		public struct LiveWatch
		{
			public string Expression;
			public object Settings;
			public string VisualizerID;
		}

		public class DebugPreferencesBase
		{
			public DebuggerTypes.SignalInfo[] ChangedSignals;
			public CatchpointManager.CatchpointList.CatchpointSummary CatchpointConfiguration;
			
			public LiveWatch[] LiveWatches;
			
			public ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch.RealTimeWatchPreferences RealTimeWatchPreferences;
			
			public ObraVikProjectHelpers.PropertyDictionary RTOSThreadPluginSettings;
			/// <summary>
			/// Starts as an empty list, unlike the other members, which start as null.
			/// </summary>
			public List<GalleRio.MemoryWindowPreferences> MemoryWindowPreferences = new List<GalleRio.MemoryWindowPreferences>();
		}
	}

	public class ImportedPropertySheet
	{
		public string Path;
		public string MatchingCondition;
		/// <summary>
		/// Excluded from XML because a Dictionary cannot be written by the XML serializer.
		/// </summary>
		[XmlIgnore]
		public Dictionary<string, string> Values;
	}
}
