using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	/// <summary>
	/// A watch of a saved real-time watch report with the data recorded for it.
	/// </summary>
	public class RecordedRealTimeWatch
	{
		public SavedRealTimeWatch Watch;
		public ScalarRealtimeRecord[] Values;
		public RealtimeEventRecord[] Events;
		public ResourceOccupancyRecord[] Occupancy;

		public string Describe()
		{
			return Describe(Values, Events, Occupancy);
		}

		/// <summary>The latest data of a data source, as a watch row shows it</summary>
		public static string Describe(IRealTimeWatchDataSource source)
		{
			ulong size = source.MaxTime >= source.MinTime ? source.MaxTime - source.MinTime + 1 : 0;
			return Describe((source as IScalarRealtimeDataSource)?.GetRecords(source.MinTime, size),
				(source as IRealtimeEventSource)?.GetRecords(source.MinTime, size),
				(source as IResourceOccupancyDataSource)?.GetRecords(source.MinTime, size)) ?? source.EmptyMessage;
		}

		static string Describe(IEnumerable<ScalarRealtimeRecord> values, IEnumerable<RealtimeEventRecord> events, IEnumerable<ResourceOccupancyRecord> occupancy)
		{
			if (values != null && values.Any())
			{
				var last = values.Last();
				return last.OptionalValueMessage ?? last.Value.ToString();
			}
			if (events != null && events.Any())
				return events.Last().Message;
			if (occupancy != null && occupancy.Any())
			{
				ulong busy = 0;
				foreach (var r in occupancy)
					busy += r.EndTime - r.StartTime;
				return string.Format("{0} intervals, {1} ticks in total", occupancy.Count(), busy);
			}
			return null;
		}
	}

	/// <summary>
	/// The file behind a saved real-time watch report (.rtw): an XML document of the report's watches and their
	/// recorded data, read as the report is opened.
	/// </summary>
	public class RealTimeWatchReportReader : IDisposable
	{
		[XmlRoot("RealTimeWatchReport")]
		public class Report
		{
			public RecordedRealTimeWatch[] Watches;
		}

		readonly FileStream _Stream;
		public readonly string Path;
		public readonly RecordedRealTimeWatch[] Watches;

		public RealTimeWatchReportReader(string path)
		{
			Path = path;
			_Stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			Watches = ((Report)new XmlSerializer(typeof(Report)).Deserialize(_Stream)).Watches ?? new RecordedRealTimeWatch[0];
		}

		public void Dispose()
		{
			_Stream.Dispose();
		}
	}
}
