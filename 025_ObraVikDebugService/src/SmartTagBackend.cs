/*
 * Acts as the smart tag backend for a single text buffer. It tracks a replaceable set of static
 * tags, a dictionary of dynamic tags keyed by their source tag, and one active tag. Every public
 * change is posted to the synchronization context captured in the constructor and ends with
 * RaiseInvalidatedEvent, which reports the whole snapshot as changed through SpanChanged.
 * CollectTags answers span queries from both sets. Exceptions inside posted work go to the
 * attached manager's OnBackendException, and are dropped when no manager is attached. TrackedTag
 * pairs each tag with an edge-inclusive tracking span and stops matching queries once its tag is
 * removed or it is fixed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Dravidor.LanguageServices.Interfaces;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using System.Threading;

class SmartTagBackend : IUniversalSmartTagBackend
{
	IUniversalSmartTagManager _Manager;
	SynchronizationContext _Context;
	ITextView _View;
	TrackedTag _ActiveTag;
	/// <summary>
	/// Read and changed only inside delegates posted to _Context.
	/// </summary>
	Dictionary<IUniversalSmartTag, TrackedTag> _ActiveTags = new Dictionary<IUniversalSmartTag, TrackedTag>();
	List<TrackedTag> _StaticTags = new List<TrackedTag>();

	public SmartTagBackend(ITextView view)
	{
		using (var f = new Control())	//Needed to create the GUI synchronization context
		{
			f.CreateControl();
			// Current is read on the constructing thread, so every later Post targets that thread;
			// if the thread has no context, the constructor throws.
			_Context = SynchronizationContext.Current;
			if (_Context == null)
				throw new Exception("Cannot get synchronization context of the GUI thread");
		}
		_View = view;
	}

	/// <summary>
	/// Keeps one backend per buffer in the buffer's property bag. If a value stored under that key
	/// is not a SmartTagBackend, it is removed and replaced. An existing backend keeps the view it
	/// was created with, and the view argument is ignored.
	/// </summary>
	public static SmartTagBackend GetOrCreate(ITextView view, ITextBuffer buffer)
	{
		SmartTagBackend b = null;
		if (buffer.Properties.ContainsProperty(typeof(IUniversalSmartTagBackend)))
		{
			b = buffer.Properties.GetProperty(typeof(IUniversalSmartTagBackend)) as SmartTagBackend;
			if (b != null)
				return b;
			buffer.Properties.RemoveProperty(typeof(IUniversalSmartTagBackend));
		}
		b = new SmartTagBackend(view);
		buffer.Properties.AddProperty(typeof(IUniversalSmartTagBackend), b);
		return b;
	}

	/// <summary>
	/// With activeTagsOnly set, only the active tag can be returned. Otherwise the static tags are
	/// listed first and the dynamic tags after them. The active tag is also stored in _ActiveTags,
	/// so it appears in that second list as well.
	/// </summary>
	public List<TrackedTag> CollectTags(IEnumerable<SnapshotSpan> oldSpans, bool activeTagsOnly = false)
	{
		var res = new List<TrackedTag>();
		if (activeTagsOnly)
		{
			var temp = _ActiveTag;
			if (temp != null && temp.IntersectsAny(oldSpans))
				res.Add(temp);
		}
		else
		{
			if (_StaticTags != null)
				foreach (var t in _StaticTags)
					if (t.IntersectsAny(oldSpans))
						res.Add(t);

			foreach (var t in _ActiveTags.Values)
				if (t.IntersectsAny(oldSpans))
					res.Add(t);
		}
		return res;
	}

	internal List<TrackedTag> FindTagsForSpan(SnapshotSpan span)
	{
		return CollectTags(new SnapshotSpan[] { span });
	}

	#region IUniversalSmartTagBackend members
	public event EventHandler<SnapshotSpanEventArgs> SpanChanged;

	event EventHandler<SnapshotSpanEventArgs> IUniversalSmartTagBackend.Invalidated
	{
		add { SpanChanged += value; }
		remove { SpanChanged -= value; }
	}

	public void SetStaticTags(IEnumerable<IStaticSmartTag> tags)
	{
		_Context.Post(delegate
		 {
			 try
			 {
				 List<TrackedTag> views = new List<TrackedTag>();
				 var snap = _View.TextSnapshot;

				 if (tags != null)
					 foreach (var tag in tags)
					 {
						 // The length is cut off at the end of the snapshot. For example, with a
						 // snapshot of length 100, offset 90 and length 20, tl becomes 10. An
						 // offset beyond the end gives a negative length, which SnapshotSpan
						 // rejects, and that exception goes to the catch below.
						 var tl = tag.InitialLength;
						 if ((tag.InitialOffset + tag.InitialLength) > snap.Length)
							 tl = snap.Length - tag.InitialOffset;
						 var view = new TrackedTag(tag, snap.CreateTrackingSpan(new SnapshotSpan(snap, tag.InitialOffset, tl).Span, SpanTrackingMode.EdgeInclusive), false);
						 // The first handler marks the tracked tag as removed, and the second
						 // posts a full invalidation.
						 tag.TagRemoved += view.OnTagRemoved;
						 tag.TagRemoved += TagRemoved;
						 views.Add(view);
					 }

				 // Swaps in the new list and gets the old one back. Disposing each old entry also
				 // disposes its source tag.
				 foreach (var v in Interlocked.Exchange<List<TrackedTag>>(ref _StaticTags, views))
					 v.Dispose();
				 RaiseInvalidatedEvent();
			 }
			 catch (Exception ex)
			 {
				 if (_Manager != null)
					 _Manager.OnBackendException(ex);
			 }
		 }, null);
	}

	private void TagRemoved(object sender, EventArgs e)
	{
		// The event may arrive on any thread, so the invalidation is posted to the GUI context.
		_Context.Post(TagRemovedAsync, null);
	}

	void RaiseInvalidatedEvent()
	{
		try
		{
			var snap = _View.TextSnapshot;
			if (snap != null)
				if (SpanChanged != null)
					SpanChanged(this, new SnapshotSpanEventArgs(new SnapshotSpan(snap, 0, snap.Length)));
		}
		catch (Exception ex)
		{
			if (_Manager != null)
				_Manager.OnBackendException(ex);
		}
	}

	public void RemoveDynamicTag(IUniversalSmartTag oldTag)
	{
		if (oldTag == null)
			return;
		_Context.Post(delegate
		{
			try
			{
				TrackedTag tag;
				// A tag that is not tracked is ignored.
				if (!_ActiveTags.TryGetValue(oldTag, out tag))
					return;
				if (tag == _ActiveTag)
					_ActiveTag = null;
				_ActiveTags.Remove(oldTag);
				oldTag.Dispose();
				RaiseInvalidatedEvent();
			}
			catch (Exception ex)
			{
				if (_Manager != null)
					_Manager.OnBackendException(ex);
			}
		}, null);
	}

	public void AddDynamicTag(IUniversalSmartTag oldTag, FlatSpan oldSpan)
	{
		if (oldTag == null)
			return;
		_Context.Post(delegate
		{
			try
			{
				// A tag that is added twice is ignored; a newly added tag becomes the active tag.
				if (_ActiveTags.ContainsKey(oldTag))
					return;
				var snap = _View.TextSnapshot;

				var tag = new TrackedTag(oldTag, snap.CreateTrackingSpan(new SnapshotSpan(snap, oldSpan.Start, oldSpan.Length).Span, SpanTrackingMode.EdgeInclusive), false);

				_ActiveTags[oldTag] = tag;
				_ActiveTag = tag;
				RaiseInvalidatedEvent();
			}
			catch (Exception ex)
			{
				if (_Manager != null)
					_Manager.OnBackendException(ex);
			}
		}, null);
	}

	public void UpdateDynamicTag(IUniversalSmartTag oldTag, FlatSpan oldSpan, bool startSessionNow)
	{
		if (oldTag == null)
			return;
		_Context.Post(delegate
		{
			try
			{
				TrackedTag prevTag;
				bool wasActive = false;
				if (!_ActiveTags.TryGetValue(oldTag, out prevTag))
					return;

				if (_ActiveTag == prevTag)
				{
					_ActiveTag = null;
					wasActive = true;
				}
				// Read before Dispose. Disposing prevTag also disposes oldTag, the same object
				// that is wrapped again below.
				bool needsActiveSession = prevTag.isFixed;
				if (prevTag != null)
					prevTag.Dispose();
				var snap = _View.TextSnapshot;
				var tag = new TrackedTag(oldTag, snap.CreateTrackingSpan(new SnapshotSpan(snap, oldSpan.Start, oldSpan.Length).Span, SpanTrackingMode.EdgeInclusive), startSessionNow);

				_ActiveTags[oldTag] = tag;

				// When startSessionNow is set, the new tag is fixed, so IntersectsAny skips it and
				// it never becomes active. Otherwise it becomes active if the previous wrapper was
				// active, if the previous wrapper was fixed, or if no tag is active at all.
				if (!startSessionNow)
				{
					if (wasActive || needsActiveSession || _ActiveTag == null)
						_ActiveTag = tag;
				}
				RaiseInvalidatedEvent();
			}
			catch (Exception ex)
			{
				if (_Manager != null)
					_Manager.OnBackendException(ex);
			}
		}, null);
	}

	/// <summary>
	/// Replaces any earlier manager without notifying it.
	/// </summary>
	public void AttachProvider(IUniversalSmartTagManager manager)
	{
		_Manager = manager;
		manager.OnBackendAttached(this);
	}

	public void DetachProvider()
	{
		var oldProvider = _Manager;
		if (oldProvider != null)
			oldProvider.OnBackendDetached();
		_Manager = null;
	}
	#endregion

	public class TrackedTag : IDisposable
	{
		public readonly IUniversalSmartTag tag;
		public readonly ITrackingSpan trackingSpan;

		/// <summary>
		/// Holds the showPopup value given to the constructor.
		/// </summary>
		public readonly bool isFixed;
		bool _Destroyed;

		public bool IsRemoved
		{
			get { return _Destroyed; }
			private set { _Destroyed = value; }
		}

		public TrackedTag(IUniversalSmartTag tag, ITrackingSpan span, bool showPopup = false)
		{
			this.tag = tag;
			trackingSpan = span;
			isFixed = showPopup;
		}

		public SmartTagActionSet CreateSnapshotTag(ITextSnapshot snapshot)
		{
			return new SmartTagActionSet(tag);
		}

		/// <summary>
		/// Disposes the wrapped tag; IsRemoved changes only when OnTagRemoved runs.
		/// </summary>
		public void Dispose()
		{
			tag.Dispose();
		}

		public void OnTagRemoved(object sender, EventArgs ev)
		{
			IsRemoved = true;
		}

		/// <summary>
		/// Maps the tracking span into each query span's own snapshot before it tests for overlap.
		/// For example, a span tracked at 10..15 matches a query for 12..20 in the same snapshot.
		/// </summary>
		public bool IntersectsAny(IEnumerable<SnapshotSpan> spans)
		{
			if (IsRemoved || isFixed)
				return false;
			foreach (var span in spans)
			{
				if (trackingSpan.GetSpan(span.Snapshot).IntersectsWith(span.Span))
					return true;
			}
			return false;
		}
	}

	private void TagRemovedAsync(object arg)
	{
		RaiseInvalidatedEvent();
	}
}
