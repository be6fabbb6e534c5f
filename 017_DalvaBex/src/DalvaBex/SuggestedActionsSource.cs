/*
 * Connects the editor's light-bulb suggestions to the per-buffer tag container. The exported
 * provider accepts one content type only and returns null for any other, as it also does on any
 * exception. ProviderCreator gets or creates the shared container through
 * TagContainer.FromTextView, wraps it in a SuggestedActionsSource and notifies a backend client
 * stored in the buffer's properties. The source builds one action set for each static or dynamic
 * tag that intersects the requested span, and relays TagsChanged as SuggestedActionsChanged so the
 * editor asks again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Imaging.Interop;
using System.Windows;
using Dravidor.LanguageServices.Interfaces;

namespace DalvaBex
{
    internal class SuggestedActionsSource : ISuggestedActionsSource
    {
        readonly TagContainer _TagContainer;

        public event EventHandler<EventArgs> SuggestedActionsChanged;

        public SuggestedActionsSource(TagContainer container)
        {
            _TagContainer = container;
            // The container holds this handler, so the source stays reachable for as long as the
            // container does.
            container.TagsChanged += Container_TagsChanged;
        }

        private void Container_TagsChanged(object sender, EventArgs e)
        {
            SuggestedActionsChanged?.Invoke(sender, e);
        }

        public void Dispose()
        {
        }

        public IEnumerable<SuggestedActionSet> GetSuggestedActions(ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range, CancellationToken cancellationToken)
        {
            // Each intersecting tag becomes its own set; ToArray runs the query now rather than
            // when the editor enumerates the result.
            return _TagContainer.GetTagsForRange(range).Select(r => r.ToSuggestionActionSet(range.Snapshot)).ToArray();
        }

        public async Task<bool> HasSuggestedActionsAsync(ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range, CancellationToken cancellationToken)
        {
            // Uses the same filter as GetSuggestedActions, so it agrees with what that call would
            // return for the same range and state.
            var tags = _TagContainer.GetTagsForRange(range);
            return tags.Count > 0;
        }

        public bool TryGetTelemetryId(out Guid telemetryId)
        {
            telemetryId = Guid.Empty;
            return false;
        }
    }

    [Export(typeof(ISuggestedActionsSourceProvider))]
    [ContentType("text")]
    [Name("Dravidor suggested action provider")]
    public class DalvaBexProvider : ISuggestedActionsSourceProvider
    {
        /// <summary>
        /// Offered only for "C/C++ (ObraVik)" buffers; on any failure no source is created.
        /// </summary>
        public ISuggestedActionsSource CreateSuggestedActionsSource(ITextView textView, ITextBuffer buffer)
        {
            try
            {
                if (buffer.ContentType.TypeName != "C/C++ (ObraVik)")
                    return null;
                return ProviderCreator.DoCreateProvider(textView, buffer) as ISuggestedActionsSource;
            }
            catch
            {
                return null;
            }
        }
    }

    internal class ProviderCreator
    {
        public static object DoCreateProvider(ITextView textView, ITextBuffer buffer)
        {
            var container = TagContainer.FromTextView(textView, buffer);
            var provider = new SuggestedActionsSource(container);

            try
            {
                // A backend client placed in the buffer's property bag learns of the container
                // here; any failure in that call is ignored, and the source is still returned.
                if (buffer.Properties.ContainsProperty(typeof(IUniversalSmartTagBackendClient)))
                {
                    var client = buffer.Properties.GetProperty<IUniversalSmartTagBackendClient>(typeof(IUniversalSmartTagBackendClient));
                    client?.OnBackendAvailable(container);
                }
            }
            catch
            {
            }
            return provider;
        }
    }
}
