/*
 * Produces text-marker tags in the editor for spans reported by SmartTagBackend. The factory gets
 * the backend for the view and buffer and returns no tagger when there is none. The tagger asks
 * the backend for tracked tags within the requested spans and maps each tracking span onto the
 * request's snapshot. The backend's SpanChanged event is passed on as TagsChanged so the editor
 * re-tags.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text.Tagging;

class RefactorTaggerFactory
{
	public static object Create(ITextView view, ITextBuffer buffer)
	{
		var backend = SmartTagBackend.GetOrCreate(view, buffer);
		if (backend == null)
			return null;

		return new RefactorTagger(backend);
	}
}

class RefactorTagger : ITagger<RefactorTag>
{
	readonly SmartTagBackend m_Backend;

	public RefactorTagger(SmartTagBackend backend)
	{
		m_Backend = backend;
		m_Backend.SpanChanged += OnSpanChanged;
	}

	public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

	public IEnumerable<ITagSpan<RefactorTag>> GetTags(NormalizedSnapshotSpanCollection spans)
	{
		// An empty collection has no snapshot to read, so it returns before spans[0] is touched.
		if (spans.Count == 0)
			return Enumerable.Empty<ITagSpan<RefactorTag>>();

		var snapshot = spans[0].Snapshot;
		return m_Backend.CollectTags(spans, true).Select(t => new RefactorTagSpan(new RefactorTag(), t, snapshot)).ToArray();
	}

	void OnSpanChanged(object sender, SnapshotSpanEventArgs args)
	{
		TagsChanged?.Invoke(sender, args);
	}

	class RefactorTagSpan : ITagSpan<RefactorTag>
	{
		public RefactorTagSpan(RefactorTag tag, SmartTagBackend.TrackedTag trackedTag, ITextSnapshot snapshot)
		{
			Tag = tag;
			// Resolving the tracking span against the requested snapshot keeps the marker aligned
			// after edits.
			Span = trackedTag.trackingSpan.GetSpan(snapshot);
		}

		public SnapshotSpan Span { get; private set; }
		public RefactorTag Tag { get; private set; }
	}
}
