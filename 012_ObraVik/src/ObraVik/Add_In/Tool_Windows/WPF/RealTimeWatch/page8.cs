/*
 * Delegates for real-time watch backend events; a saved watch (its request, height and chosen
 * source name); a timestamped scalar sample with an optional message; and the watch control's
 * visual states.
 */
using ObraVikExpressions;
using GalleRio;

namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	public delegate void CriticalErrorHandler(object sender, string error);
	public delegate void TicksCalibratedHandler(object sender, long ticksPerSecond);
	public delegate void ReparseFailedWatchesHandler(object sender, bool nonStopOnly);

	public struct SavedRealTimeWatch 
	{
		public RealtimeWatchRequest Request;
		public double Height;
		public string DataSourceName;

	}

	public struct ScalarRealtimeRecord
	{
		public ulong Timestamp;
		public double Value;
		public string OptionalValueMessage;
	}

	public enum WatchControlVisualState { Active, Inactive, NotInitialized }
}
