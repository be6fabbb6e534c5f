/*
 * Resource occupancy data source that returns records for a start and size window, plus normal,
 * merged and text brushes for drawing them.
 */
using System.Collections.Generic;
using System.Windows.Media;
using System.ComponentModel;

namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	public interface IResourceOccupancyDataSource : IRealTimeWatchDataSource, INotifyPropertyChanged
	{
		IEnumerable<ResourceOccupancyRecord> GetRecords(ulong start, ulong size);

		Brush NormalBrush { get; }
		Brush MergedBrush { get; }
		Brush TextBrush { get; }
	}
}
