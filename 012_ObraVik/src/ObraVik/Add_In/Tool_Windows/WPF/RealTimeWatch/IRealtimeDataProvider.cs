/*
 * A parsed watch expression that keeps its original text, offers several source types, exposes the
 * one at SelectedSourceIndex, and can be paused, reset and disposed.
 */
using System;
using ObraVikExpressions;
using GalleRio;
using ObraVikExtensibility;
using System.ComponentModel;

namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	public interface IRealtimeDataProvider : INotifyPropertyChanged, IDisposable
	{
		string OriginalExpression { get; }
		RealtimeDataSourceType[] SupportedSources { get; }
		int SelectedSourceIndex { get; set; }
		IRealTimeWatchDataSource SelectedDataSource { get; }
		bool Paused { get; set; }

		void Reset();
	}
}
