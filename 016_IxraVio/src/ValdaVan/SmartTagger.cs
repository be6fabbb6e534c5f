/*
 * Acts as both the editor's tagger and the language service's smart-tag backend for one buffer.
 * Static tags arrive in batches through SetStaticTags, and each batch replaces the whole list.
 * Dynamic tags are added, updated and removed one at a time. Dynamic-tag edits and every
 * TagsChanged raise are posted to the synchronization context captured in the constructor.
 * Exceptions inside those callbacks go to the manager set by AttachProvider, if one is attached.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System.Threading;
using System.Windows.Forms;
using Dravidor.LanguageServices.Interfaces;

namespace ValdaVan
{
    class SmartTagger : ITagger<SmartTagAdapter>, IUniversalSmartTagBackend, IDisposable
    {
        private ITextView _TextView;
        private ITextBuffer _Buffer;
        private IUniversalSmartTagManager _TagManager;
        private readonly SynchronizationContext _SyncContext;
        /// <summary>
        /// Each list assigned here is built locally and never mutated afterwards, so a reader still
        /// holding the previous list sees it unchanged.
        /// </summary>
        private List<SmartTagAdapterImpl> _StaticTags = new List<SmartTagAdapterImpl>();
        private object _Sync = new object();
        /// <summary>
        /// Keyed by the wrapped tag, so each tag appears at most once; it is written only inside
        /// posted callbacks.
        /// </summary>
        private Dictionary<Dravidor.LanguageServices.Interfaces.IUniversalSmartTag, SmartTagAdapter> _DynamicTags = new Dictionary<Dravidor.LanguageServices.Interfaces.IUniversalSmartTag, SmartTagAdapter>();

        public SmartTagger(ITextView textView, ITextBuffer buffer)
  	    {
            _TextView = textView;
            _Buffer = buffer;
            // Creating a WinForms control installs a WinForms synchronization context on the
            // current thread. The context is captured before the control is disposed and belongs
            // to the thread that runs the constructor.
            using (var dummy = new Control())
            {
                dummy.CreateControl();
                _SyncContext = SynchronizationContext.Current;
                if (_SyncContext == null)
                    throw new Exception("Cannot get synchronization context of the GUI thread");
            }
	    }

        /// <summary>
        /// Returns visible tags that overlap a requested span. A tag built on a different snapshot
        /// than the span is returned regardless of position, because IntersectsWith rejects spans
        /// from different snapshots.
        /// </summary>
        public IEnumerable<ITagSpan<SmartTagAdapter>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            var result = new List<ITagSpan<SmartTagAdapter>>();
            // A static tag that overlaps two requested spans is added once per span.
            foreach (var span in spans)
            {
                lock (_StaticTags)
                {
                    foreach (var t in _StaticTags)
                        if (!t.Removed && !t.Hidden)
                            if (span.Snapshot != t.Span.Snapshot || span.IntersectsWith(t.Span))
                                result.Add(new TagSpan<SmartTagAdapter>(t.Span, t));
                }
            }

            // Dynamic tags are filtered on Hidden only, and like static tags they are repeated
            // once per overlapping span.
            foreach (var t in _DynamicTags)
                if (!(t.Value as SmartTagAdapterImpl).Hidden)
                    foreach (var span2 in spans)
                    {
                        if (span2.Snapshot != t.Value.Span.Snapshot || span2.IntersectsWith(t.Value.Span))
                            result.Add(new TagSpan<SmartTagAdapter>(t.Value.Span, t.Value));
                    }
            return result;
        }

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;



        public void Dispose()
        {
        }

        public void AttachProvider(Dravidor.LanguageServices.Interfaces.IUniversalSmartTagManager provider)
        {
            _TagManager = provider;
            // The manager is stored before OnBackendAttached, so exceptions raised during
            // attachment can already be reported to it.
            provider.OnBackendAttached(this);
        }

        public void DetachProvider()
        {
            var provider = _TagManager;
            if (provider != null)
                provider.OnBackendDetached();
            _TagManager = null;
        }

        public void SetStaticTags(IEnumerable<IStaticSmartTag> tags)
        {
            var tagList = new List<SmartTagAdapterImpl>();

            ITextSnapshot buffer = _TextView.TextSnapshot;
            if (tags != null)
                foreach (var t in tags)
                {
                    // Spans running past the snapshot end are clipped: offset 90 with length 20 on
                    // a 100-character snapshot gives length 10.
                    int length = t.InitialLength;
                    if (t.InitialOffset + t.InitialLength > buffer.Length)
                        length = buffer.Length - t.InitialOffset;
                    var adapter = new SmartTagAdapterImpl(new SnapshotSpan(buffer, t.InitialOffset, length), t);
                    // Removal marks the adapter so GetTags skips it, then posts a whole-buffer
                    // TagsChanged so the editor queries again.
                    t.TagRemoved += adapter.OnTagRemoved;
                    t.TagRemoved += RaiseTagChangeEvent;
                    tagList.Add(adapter);
                }

            List<SmartTagAdapterImpl> oldTags;
            // The list is swapped under the lock, and the wrapped tags of the replaced adapters
            // are disposed outside it.
            lock (_Sync)
            {
                oldTags = _StaticTags;
                _StaticTags = tagList;
            }

            foreach (var t in oldTags)
                t.WrappedTag.Dispose();


            // The refresh covers the snapshot the new spans were built on, which is captured
            // before posting, not the view's snapshot when the callback runs.
            _SyncContext.Post((s) =>
            {
                try
                {
                    if (TagsChanged != null)
                        TagsChanged.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(buffer, 0, buffer.Length)));
                }
                catch (Exception ex)
                {
                    var provider = _TagManager;
                    if (provider != null)
                        provider.OnBackendException(ex);
                }
            }, null);
        }

        private void RaiseTagChangeEvent(object sender, EventArgs e)
        {
            _SyncContext.Post((s) =>
            {
                try
                {
                    // The snapshot is read when the callback runs, so the refresh matches the
                    // current text.
                    var buffer = _TextView.TextSnapshot;
                    if (TagsChanged != null)
                        TagsChanged.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(buffer, 0, buffer.Length)));
                }
                catch (Exception ex)
                {
                    var provider = _TagManager;
                    if (provider != null)
                        provider.OnBackendException(ex);
                }
            }, null);
        }

        /// <summary>
        /// Unknown tags are ignored without raising TagsChanged. Unlike replaced static tags, the
        /// wrapped tag is not disposed here.
        /// </summary>
        public void RemoveDynamicTag(IUniversalSmartTag tag)
        {
            if (tag == null) return;
            _SyncContext.Post((s) =>
            {
                try
                {
                    SmartTagAdapter oldAdapter;
                    if (!_DynamicTags.TryGetValue(tag, out oldAdapter))
                        return;
                    _DynamicTags.Remove(tag);
                    var buffer = _TextView.TextSnapshot;
                    if (TagsChanged != null)
                        TagsChanged.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(buffer, 0, buffer.Length)));
                }
                catch (Exception ex)
                {
                    var provider = _TagManager;
                    if (provider != null)
                        provider.OnBackendException(ex);
                }
            }, null);
        }

        /// <summary>
        /// Adding a tag that is already present does nothing and leaves its span unchanged. Start
        /// and Length are applied to the view's snapshot when the callback runs, not when the call
        /// is made.
        /// </summary>
        public void AddDynamicTag(IUniversalSmartTag tag, FlatSpan span)
        {
            if (tag == null) return;
            _SyncContext.Post((s) =>
            {
                try
                {
                    if (_DynamicTags.ContainsKey(tag))
                        return;
                    var buffer = _TextView.TextSnapshot;
                    _DynamicTags[tag] = new SmartTagAdapterImpl(new SnapshotSpan(buffer, span.Start, span.Length), tag);

                    if (TagsChanged != null)
                        TagsChanged.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(buffer, 0, buffer.Length)));
                }
                catch (Exception ex)
                {
                    var provider = _TagManager;
                    if (provider != null)
                        provider.OnBackendException(ex);
                }
            }, null);
        }

        /// <summary>
        /// Only tags already added are changed. Because Span and Hidden are readonly, the adapter
        /// is rebuilt, and the new hidden flag takes effect the next time GetTags runs.
        /// </summary>
        public void UpdateDynamicTag(IUniversalSmartTag tag, FlatSpan span, bool hidden)
        {
            if (tag == null)
                return;
            _SyncContext.Post((s) => 
            {
                try
                {
                    if (!_DynamicTags.ContainsKey(tag))
                        return;
                    var buffer = _TextView.TextSnapshot;
                    _DynamicTags[tag] = new SmartTagAdapterImpl(new SnapshotSpan(buffer, span.Start, span.Length), tag , hidden);
                    if (TagsChanged != null)
                        TagsChanged.Invoke(this, new SnapshotSpanEventArgs((new SnapshotSpan(buffer, 0, buffer.Length))));
                }
                catch (Exception ex)
                {
                    var provider = _TagManager;
                    if (provider != null)
                        provider.OnBackendException(ex);
                }
            },null);
        }
    }
}
