/*
 * Numeric data source that returns timestamped values for a start and size window, with minimum
 * and maximum values, a brush, and a bar-diagram switch.
 */
using System.Collections.Generic;
using System.Windows.Media;
using System.ComponentModel;

namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	public interface IScalarRealtimeDataSource : IRealTimeWatchDataSource, INotifyPropertyChanged
	{
		IEnumerable<ScalarRealtimeRecord> GetRecords(ulong start, ulong size);

		double MinimumValue { get;}
		double MaximumValue { get;}
		Brush NormalBrush { get; }

		bool ShowAsBarDiagram { get; }
	}
}
