/*
 * Holds one buffer's smart tags and makes every change to its tag collections in callbacks posted
 * to the synchronization context captured at construction. Static tags arrive as a complete set
 * that replaces the previous one. Dynamic tags are added, updated and removed one at a time, keyed
 * by the tag object, and the most recently added or shown one is remembered for source coloring.
 * After each change TagsChanged is raised for the whole snapshot, and SmartTagger and
 * SuggestedActionsSource pass it on to the editor. Exceptions in posted work go to the attached
 * manager, if there is one.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Dravidor.LanguageServices.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace DalvaBex
{
    class TagContainer : IUniversalSmartTagBackend
    {
        /// <summary>
        /// Set by AttachProvider and cleared by DetachProvider; while it is null, exceptions caught
        /// in posted work are dropped.
        /// </summary>
        IUniversalSmartTagManager _TagManager;
        /// <summary>
        /// Captured in the constructor; every change to the tag collections runs in a callback
        /// posted to it.
        /// </summary>
        System.Threading.SynchronizationContext _SyncContext;
        ITextView _TextView;

        /// <summary>
        /// Pairs a tag with a tracking span. A wrapper that is hidden, or whose tag has raised
        /// TagRemoved, never matches any range.
        /// </summary>
        public class TagWrapper : IDisposable
        {
            public readonly IUniversalSmartTag Tag;
            public readonly ITrackingSpan Span;
            public readonly bool Hidden;
            public bool Removed { get; private set; }

            public TagWrapper(IUniversalSmartTag tag, ITrackingSpan trackingSpan, bool hidden = false)
            {
                Tag = tag;
                Span = trackingSpan;
                Hidden = hidden;
            }

            public SuggestionSetAdapter ToSuggestionActionSet(ITextSnapshot snapshot)
            {
                return new SuggestionSetAdapter(Tag);
            }

            public void Dispose()
            {
                Tag.Dispose();
            }

            public void OnTagRemoved(object sender, EventArgs e)
            {
                Removed = true;
            }

            /// <summary>
            /// The tracking span is mapped into each range's snapshot and tested with
            /// IntersectsWith, which also accepts spans that only touch: a tag at 10..15 matches a
            /// range at 15..20.
            /// </summary>
            public bool ContainedInRange(IEnumerable<SnapshotSpan> ranges)
            {
                if (Removed || Hidden)
                    return false;
                foreach (var r in ranges)
                    if (Span.GetSpan(r.Snapshot).IntersectsWith(r.Span))
                        return true;
                return false;
            }
        }

        /// <summary>
        /// Creating a Windows Forms control installs its synchronization context on the calling
        /// thread when none is set, so posted work later runs on the thread that built this
        /// container.
        /// </summary>
        public TagContainer(ITextView textView)
        {
            using (Control ctl = new Control())
            {
                ctl.CreateControl();
                _SyncContext = System.Threading.SynchronizationContext.Current;
                if (_SyncContext == null)
                    throw new Exception("Cannot get synchronization context of the GUI thread");
            }
            _TextView = textView;
        }

        /// <summary>
        /// GetTagsForRange returns only this tag for source coloring; it is cleared when that tag
        /// is removed or updated.
        /// </summary>
        private TagWrapper _LastDynamicTag;
        private Dictionary<IUniversalSmartTag, TagWrapper> _DynamicTags = new Dictionary<IUniversalSmartTag, TagWrapper>();
        private List<TagWrapper> _StaticTags = new List<TagWrapper>();
        /// <summary>
        /// Keeps one container per buffer in the buffer's property bag, so the tagger provider and
        /// the suggested-actions provider share it. A value of another type under that key is
        /// removed and replaced with a new container.
        /// </summary>
        public static TagContainer FromTextView(ITextView textView, ITextBuffer buffer)
        {
            TagContainer rs = null;
            if (buffer.Properties.ContainsProperty(typeof(IUniversalSmartTagBackend)))
            {
                rs = buffer.Properties.GetProperty(typeof(IUniversalSmartTagBackend)) as TagContainer;
                if (rs != null)
                    return rs;
                buffer.Properties.RemoveProperty(typeof(IUniversalSmartTagBackend));
            }
            rs = new TagContainer(textView);
            buffer.Properties.AddProperty(typeof(IUniversalSmartTagBackend), rs);
            return rs;
        }

        /// <summary>
        /// Reads only the cached collections. For source coloring, only the last dynamic tag is
        /// checked. Otherwise static tags come first, then dynamic ones, each included if it is
        /// neither hidden nor removed and intersects some range.
        /// </summary>
        public List<TagWrapper> GetTagsForRange(IEnumerable<SnapshotSpan> range, bool forSourceColoring = false) 
        {
            //GetTags() is called with an extreme frequency, so we cannot query the backend.
            var rs = new List<TagWrapper>();

            if (forSourceColoring)
            {
                //We handle source coloring only for freshly added tags, so that they can instantly show the changes during the calculation
                var dyn = _LastDynamicTag;
                if (dyn?.ContainedInRange(range) == true)
                    rs.Add(dyn);
            }
            else
            {
                if (_StaticTags != null)
                    foreach (var tag in _StaticTags)
                        if (tag.ContainedInRange(range))
                            rs.Add(tag);

                foreach (var tag in _DynamicTags.Values)
                    if (tag.ContainedInRange(range))
                        rs.Add(tag);
            }


            return rs;
        }

        internal List<TagWrapper> GetTagsForRange(SnapshotSpan range)
        {
            return GetTagsForRange(new[] { range });
        }

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        /// <summary>
        /// Returns at once. The new set is built in a posted callback, the previous static tags are
        /// disposed only after the swap, and then TagsChanged is raised. A null sequence clears all
        /// static tags.
        /// </summary>
        public void SetStaticTags(IEnumerable<IStaticSmartTag> tags)
        {
            _SyncContext.Post(s =>
            {
                try
                {
                    List<TagWrapper> newTags = new List<TagWrapper>();
                    var snapshot = _TextView.TextSnapshot;
                    if (tags != null)
                    {
                        foreach (var tag in tags)
                        {
                            // Clamps the length to the current snapshot: with a snapshot length of
                            // 100, offset 90 and length 20, len becomes 10.
                            int len = tag.InitialLength;
                            if (tag.InitialOffset + tag.InitialLength > snapshot.Length)
                                len = snapshot.Length - tag.InitialOffset;
                            var wrapper = new TagWrapper(tag, snapshot.CreateTrackingSpan(new SnapshotSpan(snapshot, tag.InitialOffset, len).Span, SpanTrackingMode.EdgeExclusive), false);

                            // When the backend removes a tag, its wrapper stops matching ranges
                            // and a change notification is posted.
                            tag.TagRemoved += wrapper.OnTagRemoved;
                            tag.TagRemoved += RaiseTagChangeEvent;
                            newTags.Add(wrapper);
                        }
                    }

                    //We dispose the old tags only after we switch the new ones to ensure consistent state if the visual representation is being actively refreshed
                    foreach (var old in Interlocked.Exchange(ref _StaticTags, newTags)) 
                        old.Dispose();

                    DoRaiseTagChangeEvent();
                }
                catch (Exception ex)
                {
                    _TagManager?.OnBackendException(ex);
                }
            }, null);
        }

        /// <summary>
        /// Posts the notification to the captured context instead of raising it on the thread that
        /// fired TagRemoved.
        /// </summary>
        private void RaiseTagChangeEvent(object sender, EventArgs e)
        {
            _SyncContext.Post(s =>
            {
                DoRaiseTagChangeEvent();
            }, null);
        }

        /// <summary>
        /// Reports the whole snapshot, from 0 to its length, as changed rather than only the
        /// affected span.
        /// </summary>
        private void DoRaiseTagChangeEvent()
        {
            try
            {
                var snapshot = _TextView.TextSnapshot;
                if (snapshot != null)
                    TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length)));
            }
            catch (Exception ex)
            {
                _TagManager?.OnBackendException(ex);
            }
        }

        /// <summary>
        /// Null and unknown tags are ignored. Otherwise the tag leaves the dictionary, stops being
        /// the source-coloring tag if it was, and is disposed before listeners are told.
        /// </summary>
        public void RemoveDynamicTag(IUniversalSmartTag tag)
        {

            if (tag == null)
                return;
            _SyncContext.Post(s =>
            {
                try
                {
                    if (!_DynamicTags.TryGetValue(tag, out TagWrapper wrapper))
                        return;
                    if (wrapper == _LastDynamicTag)
                        _LastDynamicTag = null;

                    _DynamicTags.Remove(tag);
                    tag.Dispose();
                    DoRaiseTagChangeEvent();
                }
                catch (Exception ex)
                {
                    _TagManager?.OnBackendException(ex);
                }
            }, null);

        }

        /// <summary>
        /// A tag already present is ignored. A new one is tracked from the current snapshot with
        /// edge-exclusive tracking, so text typed at its edges stays outside, and it becomes the
        /// source-coloring tag.
        /// </summary>
        public void AddDynamicTag(IUniversalSmartTag tag, FlatSpan span)
        {
            if (tag == null)
                return;

            _SyncContext.Post(s =>
            {
                try
                {
                    if (_DynamicTags.ContainsKey(tag))
                        return;

                    var snapshot = _TextView.TextSnapshot;
                    var wrapper = new TagWrapper(tag, snapshot.CreateTrackingSpan(new SnapshotSpan(snapshot, span.Start, span.Length), SpanTrackingMode.EdgeExclusive), false);
                    _DynamicTags[tag] = wrapper;
                    _LastDynamicTag = wrapper;
                    DoRaiseTagChangeEvent();
                }
                catch (Exception ex)
                {
                    _TagManager?.OnBackendException(ex);
                }
            }, null);

        }

        /// <summary>
        /// Replaces the wrapper of a known tag with one for the new span and hidden flag; unknown
        /// tags are ignored.
        /// </summary>
        public void UpdateDynamicTag(IUniversalSmartTag tag, FlatSpan span, bool hidden)
        {
            if (tag == null)
                return;

            _SyncContext.Post(s =>
            {
                try
                {
                    if (!_DynamicTags.TryGetValue(tag, out TagWrapper old))
                        return;

                    bool setInvisible = false;
                    if (_LastDynamicTag == old)
                    {
                        _LastDynamicTag = null;
                        setInvisible = true;
                    }

                    bool wasHidden = old.Hidden;
                    old?.Dispose();

                    var snapshot = _TextView.TextSnapshot;
                    var wrapper = new TagWrapper(tag, snapshot.CreateTrackingSpan(new SnapshotSpan(snapshot, span.Start, span.Length), SpanTrackingMode.EdgeExclusive), hidden);
                    _DynamicTags[tag] = wrapper;
                    // A visible update takes the source-coloring slot if this tag held it, was
                    // hidden before, or no tag held it. For example, if another tag holds the slot
                    // and this one was already visible, the slot stays with the other tag.
                    if (!hidden)
                        if (setInvisible || wasHidden || _LastDynamicTag == null)
                            _LastDynamicTag = wrapper;
                    DoRaiseTagChangeEvent();
                }
                catch (Exception ex)
                {
                    _TagManager?.OnBackendException(ex);
                }
            }, null);
        }

        /// <summary>
        /// Stores the manager before calling OnBackendAttached, so exceptions raised from then on
        /// reach it.
        /// </summary>
        public void AttachProvider(IUniversalSmartTagManager provider)
        {
            _TagManager = provider;
            provider.OnBackendAttached(this);
        }

        public void DetachProvider()
        {
            _TagManager?.OnBackendDetached();
            _TagManager = null;
        }
    }
}
