namespace LanlaLix
{
	using System.Collections.Generic;
	using LanlaLix.Logic;

	/// <summary>
	/// The profiling data of a debug session: every sample (or timed call) goes into a function-level and a
	/// line-level call tree, which SaveReport writes as a .sprofreport file.
	/// </summary>
	public class ProfilerSession
	{
		/// <summary>Called when the user picks a location in a profiler view (the session is null for a saved report)</summary>
		public delegate void q(ProfilerSession session, AddressInfo address);

		readonly ProfilerStringTable _Strings = new ProfilerStringTable();
		readonly CallTreeStorage _Functions, _Lines;
		bool _HasTimes;

		public ProfilerSession()
		{
			_Functions = new CallTreeStorage(_Strings, false);
			_Lines = new CallTreeStorage(_Strings, true);
		}

		/// <summary>A call stack, outermost frame first; time is 0 for a sample, the call's duration for an instrumented call</summary>
		public void AddSample(IList<AddressInfo> stack, CallTreeNodeType leafType, long time)
		{
			_Functions.AddSample(stack, leafType, time);
			_Lines.AddSample(stack, leafType, time);
			_HasTimes |= time != 0;
		}

		public void SaveReport(string path, string projectName)
		{
			ProfilerReportFile.CreateReport(path, projectName, _Strings, _Functions, _Lines, _HasTimes);
		}
	}
}
