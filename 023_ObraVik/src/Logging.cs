using System;
using System.Diagnostics;

/// <summary>
/// The package's log (the diagnostics trace): lines, exceptions the code recovers from, and activities
/// whose steps are logged as they are taken.
/// </summary>
public static class Logging
{
	public static readonly PackageLog Logger = new PackageLog();

	public class PackageLog
	{
		public void Log(string line)
		{
			Trace.WriteLine(line, "ObraVik");
		}

		public void LogException(Exception ex, string message)
		{
			Trace.WriteLine(message + ": " + ex, "ObraVik");
		}

		/// <summary>An activity whose steps (StepInto) are logged under one number</summary>
		public ActivityScope.ActivityTracker BeginActivity()
		{
			return new ActivityScope.ActivityTracker(this);
		}

		/// <summary>Logs the time of each event in the section and, when it is disposed, how long it took</summary>
		public SectionTimer TimeThisSection()
		{
			return new SectionTimer(this);
		}
	}

	public class SectionTimer : IDisposable
	{
		readonly PackageLog _Log;
		readonly Stopwatch _Watch = Stopwatch.StartNew();

		public SectionTimer(PackageLog log)
		{
			_Log = log;
		}

		public void TimeEvent(string text)
		{
			_Log.Log(string.Format("[{0} msec] {1}", _Watch.ElapsedMilliseconds, text));
		}

		public void Dispose()
		{
			_Log.Log(string.Format("Section took {0} msec", _Watch.ElapsedMilliseconds));
		}
	}
}

public static class ActivityScope
{
	/// <summary>One activity of the log; each step is logged with the activity's number</summary>
	public class ActivityTracker : IDisposable
	{
		static int _LastID;
		readonly Logging.PackageLog _Log;
		readonly int _ID = System.Threading.Interlocked.Increment(ref _LastID);

		public ActivityTracker(Logging.PackageLog log)
		{
			_Log = log;
		}

		public void StepInto(string step)
		{
			_Log.Log(string.Format("[{0}] {1}", _ID, step));
		}

		public void StepInto(Exception ex, string step)
		{
			_Log.LogException(ex, string.Format("[{0}] {1}", _ID, step));
		}

		public void Dispose()
		{
		}
	}
}
