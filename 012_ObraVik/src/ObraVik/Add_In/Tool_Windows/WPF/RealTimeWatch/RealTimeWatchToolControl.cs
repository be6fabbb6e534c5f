/*
 * Keeps the Real-Time Watch rows in an observable collection bound to the list, with an empty row
 * kept last for typing new watches. OnSessionStarted unhooks and clears any previous session,
 * hooks the new backend's events, restores the saved requests and parses them. Parse asks the
 * backend to turn a row's request into a provider, and that provider's selected data source pushes
 * fresh values back through the Dispatcher. Most backend events are posted to the UI thread, but
 * preferences are saved on the thread that raises ReadyToSavePreferences.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	/// <summary>
	/// The Real-Time Watch window: one row per watched expression (function, variable, thread or RTOS object),
	/// showing the latest data the session's provider gives for it. The last row is empty: typing into it adds a
	/// watch. Without a session (or for a saved report) the rows cannot be edited.
	/// </summary>
	public partial class RealTimeWatchToolControl : UserControl
	{
		readonly ObservableCollection<RealTimeWatchItem> _Watches = new ObservableCollection<RealTimeWatchItem>();
		IRealTimeWatchBackend _Backend;

		public static readonly DependencyProperty CompletionItemsProperty = DependencyProperty.Register("CompletionItems", typeof(ICompletionPopupContentProvider), typeof(RealTimeWatchToolControl));

		public RealTimeWatchToolControl()
		{
			InitializeComponent();
			watchList.ItemsSource = _Watches;
			statusText.Text = "No real-time watch session";
		}

		public ICompletionPopupContentProvider CompletionItems
		{
			get { return (ICompletionPopupContentProvider)GetValue(CompletionItemsProperty); }
			set { SetValue(CompletionItemsProperty, value); }
		}

		/// <summary>Attaches the window to a session's real-time data, restoring the watches the user had; null detaches it</summary>
		internal void OnSessionStarted(IRealTimeWatchBackend backend)
		{
			// Unhooks the old backend so that the old session's events no longer change this
			// window's rows or status.
			if (_Backend != null)
			{
				_Backend.SessionEnded -= Backend_SessionEnded;
				_Backend.ReadyToSavePreferences -= Backend_ReadyToSavePreferences;
				_Backend.CriticalErrorDetected -= Backend_CriticalErrorDetected;
				_Backend.InitCompleted -= Backend_InitCompleted;
				_Backend.ReparseFailedWatches -= Backend_ReparseFailedWatches;
			}
			// Providers are disposed before their rows are dropped.
			foreach (var item in _Watches)
				item.Provider?.Dispose();
			_Watches.Clear();

			_Backend = backend;
			watchList.IsEnabled = backend != null;
			if (backend == null)
			{
				statusText.Text = "No real-time watch session";
				return;
			}

			backend.SessionEnded += Backend_SessionEnded;
			backend.ReadyToSavePreferences += Backend_ReadyToSavePreferences;
			backend.CriticalErrorDetected += Backend_CriticalErrorDetected;
			backend.InitCompleted += Backend_InitCompleted;
			backend.ReparseFailedWatches += Backend_ReparseFailedWatches;
			CompletionItems = backend.CompletionItems;
			statusText.Text = backend.RealTimeWatchEnabled ? "" : "Real-time watch is not enabled for this session";

			// With no saved preferences, only the empty row is added.
			foreach (var saved in backend.Preferences?.Watches ?? new SavedRealTimeWatch[0])
				AddItem(saved.Request);
			AddItem(null);
			if (backend.RealTimeWatchEnabled)
				ParseAll(false, false);
		}

		/// <summary>Adds a watch for a request made elsewhere (the Code Map's "real-time watch" command)</summary>
		public void AddExplicitWatch(RealtimeWatchRequest request)
		{
			Parse(AddItem(request), false);
		}

		/// <summary>Shows the watches of a saved report; nothing can be edited</summary>
		internal void DisplayFixedReport(RealTimeWatchReportReader reader)
		{
			// Detaching first clears the rows and disables the list; report rows get no edit
			// handler and no provider.
			OnSessionStarted(null);
			statusText.Text = reader.Path;
			foreach (var watch in reader.Watches)
			{
				var item = new RealTimeWatchItem { Text = watch.Watch.Request?.UserFriendlyName, Request = watch.Watch.Request };
				// The value is worked out once from the recorded data and never updates.
				item.Value = watch.Describe();
				_Watches.Add(item);
			}
		}

		RealTimeWatchItem AddItem(RealtimeWatchRequest request)
		{
			var item = new RealTimeWatchItem { Request = request, Text = request?.UserFriendlyName };
			item.EditEnded += Item_EditEnded;
			// The empty row stays last.
			int index = _Watches.Count > 0 && _Watches.Last().Request == null && string.IsNullOrEmpty(_Watches.Last().Text) ? _Watches.Count - 1 : _Watches.Count;
			_Watches.Insert(index, item);
			return item;
		}

		void Item_EditEnded(RealTimeWatchItem item, Key key)
		{
			// The index is read before any row is removed or added, so the keyboard moves from the
			// row's old position.
			int index = _Watches.IndexOf(item);
			if (key != Key.Escape)
			{
				// Clearing a row's text removes it, but the last row (the empty one) is never
				// removed.
				if (string.IsNullOrEmpty(item.Text))
				{
					if (index != _Watches.Count - 1)
					{
						item.Provider?.Dispose();
						_Watches.Remove(item);
					}
					return;
				}

				// Edited text always becomes a by-name request, replacing the request the row came
				// from.
				item.Request = new RealtimeWatchRequest.ByName { Name = item.Text };
				// Filling in the last row turns it into a watch, so a fresh empty row is appended.
				if (index == _Watches.Count - 1)
					AddItem(null);
				Parse(item, false);
			}

			// Escape skips both parsing and navigation; Down or Return selects the next row, up to
			// the last one, and Up selects the previous row, down to the first one.
			if (key == Key.Down || key == Key.Return)
				watchList.SelectedIndex = Math.Min(index + 1, _Watches.Count - 1);
			else if (key == Key.Up)
				watchList.SelectedIndex = Math.Max(index - 1, 0);
		}

		void Parse(RealTimeWatchItem item, bool nonStop)
		{
			// The empty row has no request and is never parsed.
			if (item.Request == null)
				return;
			if (_Backend == null)
			{
				item.Error = item.Value = "No real-time watch session";
				return;
			}

			try
			{
				item.Provider?.Dispose();
				item.Provider = _Backend.ParseRealTimeWatchExpression(item.Request, nonStop);
				item.Error = null;
				var source = item.Provider?.SelectedDataSource;
				if (source != null)
					source.DataUpdated += (s, e) => Dispatcher.BeginInvoke(new Action(() => item.Value = RecordedRealTimeWatch.Describe(source)));
				item.Value = source == null ? "" : RecordedRealTimeWatch.Describe(source);
			}
			catch (Exception ex)
			{
				item.Provider = null;
				// A non-null Error marks the row for ParseAll with failedOnly set.
				item.Error = item.Value = ex.Message;
			}
		}

		void ParseAll(bool failedOnly, bool nonStop)
		{
			foreach (var item in _Watches.ToArray())
				if (!failedOnly || item.Error != null)
					Parse(item, nonStop);
		}

		void Backend_InitCompleted(object sender, EventArgs e)
		{
			Dispatcher.BeginInvoke(new Action(() => ParseAll(false, false)));
		}

		void Backend_ReparseFailedWatches(object sender, bool nonStopOnly)
		{
			// The flag is passed on as Parse's nonStop argument to every row that failed.
			Dispatcher.BeginInvoke(new Action(() => ParseAll(true, nonStopOnly)));
		}

		void Backend_CriticalErrorDetected(object sender, string error)
		{
			Dispatcher.BeginInvoke(new Action(() => statusText.Text = error));
		}

		void Backend_ReadyToSavePreferences(object sender, EventArgs e)
		{
			// Only rows with a request are saved. DataSourceName is the selected source's name
			// when its index is within SupportedSources; otherwise it is null.
			var watches = _Watches.Where(i => i.Request != null).Select(i => new SavedRealTimeWatch
			{
				Request = i.Request,
				DataSourceName = i.Provider != null && i.Provider.SelectedSourceIndex >= 0 && i.Provider.SelectedSourceIndex < i.Provider.SupportedSources.Length ? i.Provider.SupportedSources[i.Provider.SelectedSourceIndex].ToString() : null,
			});
			// Reuses the existing preferences object, so its TimeUnit is kept.
			var preferences = _Backend.Preferences ?? new RealTimeWatchPreferences();
			preferences.Watches = watches.ToArray();
			_Backend.Preferences = preferences;
		}

		void Backend_SessionEnded(object sender, EventArgs e)
		{
			// Only the status changes here; the rows and the subscriptions stay until
			// OnSessionStarted runs again.
			Dispatcher.BeginInvoke(new Action(() => statusText.Text = "The session has ended"));
		}
	}
}
