using System;
using ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch;

/// <summary>
/// The real-time watch as the Code Map commands reach it: p1.s1() is the watch of the running
/// program, e1() tells whether it takes watches and v1() adds one. The package's program host
/// (ObraVikAddIn.ProgramHost.AddExplicitWatch) attaches itself as AddWatch; until then the watch is
/// not available.
/// </summary>
internal static class sd1
{
	internal class p1
	{
		static readonly p1 s_Current = new p1();

		internal Action<RealtimeWatchRequest> AddWatch;

		public static p1 s1()
		{
			return s_Current;
		}

		public bool e1()
		{
			return AddWatch != null;
		}

		public void v1(RealtimeWatchRequest request)
		{
			if (AddWatch == null)
				throw new InvalidOperationException("The real-time watch is not available");
			AddWatch(request);
		}
	}
}
