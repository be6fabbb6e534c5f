/*
 * Defines the data shapes for the real-time watch: an overhead report with optional per-check and
 * per-report figures plus totals, and an abstract watch request whose four subclasses each
 * identify a watched item in a different way and expose a display name.
 */
using System.Xml.Serialization;

namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	public class RawOverheadReport
	{
		public int? CheckOverhead;
		public int? ReportingOverhead;
		public long TotalOverhead, TotalAppTime;
		public string TotalOverheadTime;
	}
	/// <summary>
	/// XmlSerializer needs these XmlInclude entries to write and read a subclass held in a member
	/// typed as RealtimeWatchRequest, so any new subclass must be listed here too.
	/// </summary>
	[XmlInclude(typeof(RealtimeWatchRequest.ByRawSymbolName)), XmlInclude(typeof(RealtimeWatchRequest.ByName)), XmlInclude(typeof(RealtimeWatchRequest.ByClangID)), XmlInclude(typeof(RealtimeWatchRequest.ByThreadName))]
	public abstract class RealtimeWatchRequest
	{
		public abstract string UserFriendlyName { get; }

		public class ByRawSymbolName : RealtimeWatchRequest
		{
			public string RawSymbolName;
			public string DemangledName;
			public override string UserFriendlyName => DemangledName;
		}
		public class ByName : RealtimeWatchRequest
		{
			public string Name;
			public override string UserFriendlyName => Name;
		}
		public class ByThreadName : RealtimeWatchRequest
		{
			public string Name;
			public override string UserFriendlyName => Name;
		}
		public class ByClangID : RealtimeWatchRequest
		{
			public string ClangGlobalID;
			public string DemangledName;
			public override string UserFriendlyName => DemangledName;
		}
	}
}
