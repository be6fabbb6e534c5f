/*
 * Common contract for real-time watch data sources: the time span covered, DataUpdated and
 * property change notifications, a message for the empty state, and Reset.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ObraVikExtensibility;
using ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch;
using AlviVia;

namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	public interface IRealTimeWatchDataSource : INotifyPropertyChanged
	{
		ulong MinTime { get; }
		ulong MaxTime { get; }

		event EventHandler DataUpdated;
		string EmptyMessage { get; }

		void Reset();
	}
}
