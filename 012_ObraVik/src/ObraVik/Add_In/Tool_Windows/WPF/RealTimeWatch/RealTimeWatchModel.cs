using System;
using System.ComponentModel;
using System.Windows.Input;

namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	/// <summary>
	/// The kinds of data a watch expression can feed: values over time (IScalarRealtimeDataSource), timestamped
	/// messages (IRealtimeEventSource), and the intervals a function, thread or resource is busy
	/// (IResourceOccupancyDataSource).
	/// </summary>
	public enum RealtimeDataSourceType
	{
		Scalar,
		Events,
		ResourceOccupancy,
	}

	/// <summary>
	/// An interval in which a resource (a function, thread or RTOS object) was occupied. Merged records stand for
	/// several intervals too short to be shown one by one.
	/// </summary>
	public struct ResourceOccupancyRecord
	{
		public ulong StartTime;
		public ulong EndTime;
		public string Text;
		public bool IsMerged;
	}

	/// <summary>
	/// A group of watches that the session offers ready-made (for example, all threads of the RTOS).
	/// </summary>
	public class DynamicRealTimeWatchPreset
	{
		public string Name;
		public RealtimeWatchRequest[] Requests;
	}

	/// <summary>
	/// A range of the time axis, in the data sources' timestamp units.
	/// </summary>
	public struct RealTimeSpan
	{
		public ulong Start;
		public ulong Size;

		public ulong End => Start + Size;
	}

	/// <summary>
	/// The visible and selected time ranges that the real-time views share. Views pass mouse positions as
	/// offsets from the visible span's start: a drag in move mode scrolls the span, a drag in select mode
	/// selects a range, the wheel zooms around the pointer.
	/// </summary>
	public class RealTimeSpanController : INotifyPropertyChanged
	{
		RealTimeSpan _Span, _Selection;
		long? _DragStart;

		public event PropertyChangedEventHandler PropertyChanged;

		public RealTimeSpan Span
		{
			get { return _Span; }
			set
			{
				_Span = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Span)));
			}
		}

		public RealTimeSpan Selection
		{
			get { return _Selection; }
			set
			{
				_Selection = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selection)));
			}
		}

		ulong ToTime(long offset)
		{
			long time = (long)_Span.Start + offset;
			return time < 0 ? 0 : (ulong)time;
		}

		public void HandleMouseDown(long offset, bool moveMode)
		{
			_DragStart = offset;
			if (!moveMode)
				Selection = new RealTimeSpan { Start = ToTime(offset) };
		}

		public void HandleMouseMove(long offset, bool moveMode)
		{
			if (_DragStart == null)
				return;
			if (moveMode)
			{
				Span = new RealTimeSpan { Start = ToTime(_DragStart.Value - offset), Size = _Span.Size };
				return;
			}
			ulong a = ToTime(_DragStart.Value), b = ToTime(offset);
			Selection = new RealTimeSpan { Start = Math.Min(a, b), Size = a > b ? a - b : b - a };
		}

		public void HandleMouseUp(long offset)
		{
			_DragStart = null;
		}

		/// <summary>Each notch (120) of the wheel halves (forward) or doubles (back) the span; the time under the pointer stays</summary>
		public void HandleMouseWheel(int delta, long offset)
		{
			if (delta == 0 || _Span.Size == 0)
				return;
			double factor = Math.Pow(2, -delta / 120.0);
			ulong size = Math.Max(1, (ulong)(_Span.Size * factor));
			ulong pointer = ToTime(offset);
			long start = (long)pointer - (long)(offset * factor);
			Span = new RealTimeSpan { Start = start < 0 ? 0 : (ulong)start, Size = size };
		}
	}

	/// <summary>
	/// A row of the Real-Time Watch window: the expression the user typed (or the request it came from) and the
	/// data provider the session parsed it into.
	/// </summary>
	public class RealTimeWatchItem : INotifyPropertyChanged
	{
		string _Text, _Value, _Error;
		bool _IsEditing;

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>Raised when an edit ends, with the key that ended it (Key.None when a completion was chosen)</summary>
		public event Action<RealTimeWatchItem, Key> EditEnded;

		public RealtimeWatchRequest Request;
		public IRealtimeDataProvider Provider;

		void Set<T>(ref T field, T value, string name)
		{
			field = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		public string Text
		{
			get { return _Text; }
			set { Set(ref _Text, value, nameof(Text)); }
		}

		public bool IsEditing
		{
			get { return _IsEditing; }
			set { Set(ref _IsEditing, value, nameof(IsEditing)); }
		}

		/// <summary>The latest data of the watch, as text</summary>
		public string Value
		{
			get { return _Value; }
			set { Set(ref _Value, value, nameof(Value)); }
		}

		/// <summary>Why the expression could not be watched; null when it is</summary>
		public string Error
		{
			get { return _Error; }
			set { Set(ref _Error, value, nameof(Error)); }
		}

		/// <summary>Escape keeps the text the item had; any other key takes the edited text</summary>
		public void EndEdit(Key key, string text)
		{
			if (key != Key.Escape)
				Text = text;
			IsEditing = false;
			EditEnded?.Invoke(this, key);
		}
	}
}
