using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
#if VS16
using Microsoft.VisualStudio.Imaging.Interop;
#endif

namespace DalvaBex
{
    internal class SmartTagger : ITagger<RefactoringSuggestionTag>
    {
        readonly TagContainer _Container;
        public SmartTagger(TagContainer container)
        {
            _Container = container;
            _Container.TagsChanged += _Container_TagsChanged;
        }

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        public IEnumerable<ITagSpan<RefactoringSuggestionTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            if (spans.Count == 0)
                return Enumerable.Empty<ITagSpan<RefactoringSuggestionTag>>();
            ITextSnapshot snapshot = spans[0].Snapshot;
            return _Container.GetTagsForRange(spans, true).Select(s => new TagSpan(new RefactoringSuggestionTag(), s, snapshot)).ToArray();
        }

        private void _Container_TagsChanged(object sender, SnapshotSpanEventArgs e)
        {
            TagsChanged?.Invoke(sender, e);
        }



        class TagSpan : ITagSpan<RefactoringSuggestionTag>
        {
            public TagSpan(RefactoringSuggestionTag refactoringSuggestionTag, TagContainer.TagWrapper w, ITextSnapshot snapshot)
            {
                Tag = refactoringSuggestionTag;
                Span = w.Span.GetSpan(snapshot);
            }

            public SnapshotSpan Span { get; private set; }
            public RefactoringSuggestionTag Tag { get; private set; }
        }

    }
}
