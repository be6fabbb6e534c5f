/*
 * Watches scalar variables in real time during an embedded debug session.
 * ParseRealTimeWatchExpression asks gdb for a variable's address and size while the program is
 * stopped, then returns a VariableWatch. Each VariableWatch uses a timer to read those bytes
 * through the session's live-watch engine and stores them as timestamped records. The backend's
 * stopwatch supplies the timestamps for every watch. The timer callbacks and the view's readers
 * share each record list and lock on it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using GalleRio;
using ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch;

/// <summary>
/// The real-time watch of an embedded session: the values of the watched variables, read through the debug
/// method's live memory engine while the program runs, over time in milliseconds since the watch started.
/// </summary>
class RealTimeWatchBackend : IRealTimeWatchBackend
{
	readonly DebugSession _Session;
	readonly IBackgroundMemoryAccessor _LiveEngine;
	/// <summary>
	/// The stopwatch starts in the constructor, so timestamps count milliseconds since this backend
	/// was created.
	/// </summary>
	readonly Stopwatch _Clock = Stopwatch.StartNew();

	public RealTimeWatchBackend(DebugSession session)
	{
		_Session = session;
		_LiveEngine = session.GetLiveWatchSession();
		// When there is no controller, no stop handler is added, so SessionEnded and
		// SessionStopped are never raised.
		session.GetController()?.AddStopHandler((gdb, args) =>
		{
			if (args.Reason == StopReason.ProcessExited)
				SessionEnded?.Invoke(this, EventArgs.Empty);
			else
				SessionStopped?.Invoke(this, EventArgs.Empty);
		});
	}

	public IRealTimeTimeUnit[] RawTimeUnits => new IRealTimeTimeUnit[] { new Milliseconds() };
	/// <summary>
	/// Real-time watch is offered only when the session supplies a live-watch engine.
	/// </summary>
	public bool RealTimeWatchEnabled => _LiveEngine != null;
	public IResourceOccupancyDataSource OverflowEventDataSource => null;
	public RealTimeWatchPreferences Preferences { get; set; } = new RealTimeWatchPreferences();
	public RawOverheadReport OverheadReport => null;
	public IEnumerable<DynamicRealTimeWatchPreset> DynamicPresets => new DynamicRealTimeWatchPreset[0];
	public ulong UtilizationMeasuringPeriod { set { } }
	public ICompletionPopupContentProvider CompletionItems => null;
	public bool StopOnOverflow { get; set; }

	public event EventHandler SessionStopped, SessionResumed, SessionEnded, ReadyToSavePreferences, InitCompleted;
	public event TicksCalibratedHandler TicksCalibrated;
	public event CriticalErrorHandler CriticalErrorDetected;
	public event ReparseFailedWatchesHandler ReparseFailedWatches;

	/// <summary>A watch of a variable (by name); its address and size are read once from gdb, while the program is stopped</summary>
	public IRealtimeDataProvider ParseRealTimeWatchExpression(RealtimeWatchRequest request, bool nonStopParse)
	{
		// The name comes from ByName first, then from ByRawSymbolName's raw symbol, then from the
		// user-friendly name.
		string expression = (request as RealtimeWatchRequest.ByName)?.Name ?? (request as RealtimeWatchRequest.ByRawSymbolName)?.RawSymbolName ?? request.UserFriendlyName;
		var engine = _Session.GetController() ?? throw new InvalidOperationException("The session has ended");
		ulong address = _Session.GetMemoryAccessor().EvaluateAddressExpression(expression, true);
		// gdb evaluates sizeof; a null answer becomes "0" and is rejected below. Only 1 to 8 bytes
		// pass, because each value is stored in an 8-byte buffer read as an Int64.
		int size = (int)EngineCore.ParseNumber(engine.EvaluateExpression("sizeof(" + expression + ")", -1, 0, true) ?? "0");
		if (size <= 0 || size > 8)
			throw new Exception(expression + " is not a scalar variable");
		return new VariableWatch(this, expression, address, size);
	}

	class Milliseconds : IRealTimeTimeUnit
	{
		public string SelectableName => "ms";
		public string FormatValue(long rawValue) => rawValue + " ms";
	}

	/// <summary>A variable's values, read every 100 ms while not paused</summary>
	class VariableWatch : IRealtimeDataProvider, IScalarRealtimeDataSource
	{
		readonly RealTimeWatchBackend _Backend;
		readonly ulong _Address;
		readonly int _Size;
		readonly List<ScalarRealtimeRecord> _Records = new List<ScalarRealtimeRecord>();
		readonly System.Threading.Timer _Timer;

		public VariableWatch(RealTimeWatchBackend backend, string expression, ulong address, int size)
		{
			_Backend = backend;
			OriginalExpression = expression;
			_Address = address;
			_Size = size;
			// A due time of 0 makes the first sample start at once; after that the timer fires
			// every 100 ms on a timer thread.
			_Timer = new System.Threading.Timer(state => Sample(), null, 0, 100);
		}

		void Sample()
		{
			// Paused ticks read nothing, so the record list simply has a gap for that time.
			if (Paused)
				return;
			var read = _Backend._LiveEngine.ReadAsync(_Address, _Size, true, false);
			read.Done += (s, e) =>
			{
				// A failed or short read is dropped, so that tick adds no record.
				if (read.Result == null || read.Result.Length < _Size)
					return;
				// The zeroed 8-byte buffer zero-extends smaller variables; on a little-endian
				// host, the 2 bytes FF 7F give 0x7FFF = 32767.
				var data = new byte[8];
				Array.Copy(read.Result, data, _Size);
				lock (_Records)
					_Records.Add(new ScalarRealtimeRecord { Timestamp = (ulong)_Backend._Clock.ElapsedMilliseconds, Value = BitConverter.ToInt64(data, 0) });
				DataUpdated?.Invoke(this, EventArgs.Empty);
			};
			read.Start();
		}

		public string OriginalExpression { get; }
		public RealtimeDataSourceType[] SupportedSources => new[] { RealtimeDataSourceType.Scalar };
		public int SelectedSourceIndex { get; set; }
		public IRealTimeWatchDataSource SelectedDataSource => this;
		public bool Paused { get; set; }

		public ulong MinTime { get { lock (_Records) return _Records.Count == 0 ? 0 : _Records[0].Timestamp; } }
		public ulong MaxTime { get { lock (_Records) return _Records.Count == 0 ? 0 : _Records[_Records.Count - 1].Timestamp; } }
		public double MinimumValue { get { lock (_Records) return _Records.Count == 0 ? 0 : _Records.Min(r => r.Value); } }
		public double MaximumValue { get { lock (_Records) return _Records.Count == 0 ? 0 : _Records.Max(r => r.Value); } }
		public System.Windows.Media.Brush NormalBrush => System.Windows.Media.Brushes.Blue;
		public bool ShowAsBarDiagram => false;
		public string EmptyMessage => "No values have been read yet";

		public event EventHandler DataUpdated;
		public event PropertyChangedEventHandler PropertyChanged;

		public IEnumerable<ScalarRealtimeRecord> GetRecords(ulong start, ulong size)
		{
			// The window is half-open: start 1000 with size 500 covers 1000 to 1499. The array
			// copy lets the caller enumerate without holding the lock.
			lock (_Records)
				return _Records.Where(r => r.Timestamp >= start && r.Timestamp < start + size).ToArray();
		}

		public void Reset()
		{
			lock (_Records)
				_Records.Clear();
			// Only MinTime is announced as changed after the records are cleared.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MinTime)));
		}

		public void Dispose()
		{
			// This stops the sampling timer; the records already gathered stay in the list.
			_Timer.Dispose();
		}
	}
}
