/*
 * Event-log data source that returns timestamped messages for a window given by a start and a
 * size.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	public struct RealtimeEventRecord
	{
		public ulong Timestamp;
		public string Message;
	}

	public interface IRealtimeEventSource : IRealTimeWatchDataSource, INotifyPropertyChanged
	{
		IEnumerable<RealtimeEventRecord> GetRecords(ulong start, ulong size);
	}
}
