using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

namespace DalvaBex
{
    /// <summary>
    /// Builds a marker tagger only for buffers of the "C/C++ (ObraVik)" content type; any other
    /// buffer, or any exception while creating the tagger, yields null so the editor simply shows
    /// no markers.
    /// </summary>
    [Export(typeof(IViewTaggerProvider))]
    [ContentType("text")]
    [TagType(typeof(RefactoringSuggestionTag))]
    public class TestSmartTaggerProvider : IViewTaggerProvider
    {
        public ITagger<T> CreateTagger<T>(Microsoft.VisualStudio.Text.Editor.ITextView textView, ITextBuffer buffer) where T : ITag
        {
            try
            {
                if (buffer.ContentType.TypeName != "C/C++ (ObraVik)")
                    return null;
                return TaggerCreator.DoCreateTagger(textView, buffer) as ITagger<T>;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Kept as a separate class so that creating the tagger runs inside a call the provider's catch
    /// can guard.
    /// </summary>
    internal class TaggerCreator
    {
        public static object DoCreateTagger(Microsoft.VisualStudio.Text.Editor.ITextView textView, ITextBuffer buffer)
        {
            var container = TagContainer.FromTextView(textView, buffer);
            if (container == null)
                return null;
            return new SmartTagger(container);
        }
    }
}
