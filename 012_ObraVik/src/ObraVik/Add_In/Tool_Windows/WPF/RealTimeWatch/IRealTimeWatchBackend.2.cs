/*
 * Contract between the real-time watch tool window and its backend. It parses watch expressions
 * into data providers and supplies time units, completion items, overflow data and overhead
 * reports. It also holds preferences and raises events as the session stops, resumes or ends, as
 * ticks are calibrated, and on critical errors.
 */
using System;
using System.Collections.Generic;
using GalleRio.IntelliSense;
using AlviVia;

namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	internal interface IRealTimeWatchBackend
	{
		IRealTimeTimeUnit[] RawTimeUnits { get; }
		bool RealTimeWatchEnabled { get; }

		IResourceOccupancyDataSource OverflowEventDataSource { get; }

		IRealtimeDataProvider ParseRealTimeWatchExpression(RealtimeWatchRequest request, bool nonStopParse);

		RealTimeWatchPreferences Preferences { get; set; }
		RawOverheadReport OverheadReport { get; }

		IEnumerable<DynamicRealTimeWatchPreset> DynamicPresets { get; }

		ulong UtilizationMeasuringPeriod { set; }
		ICompletionPopupContentProvider CompletionItems { get; }
		bool StopOnOverflow { get; set; }

		event EventHandler SessionStopped;
		event EventHandler SessionResumed;
		event EventHandler SessionEnded;

		event EventHandler ReadyToSavePreferences;
		event TicksCalibratedHandler TicksCalibrated;
		event CriticalErrorHandler CriticalErrorDetected;
		event EventHandler InitCompleted;

		event ReparseFailedWatchesHandler ReparseFailedWatches;
	}
}
