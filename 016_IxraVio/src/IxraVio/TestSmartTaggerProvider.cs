using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using ValdaVan;

namespace IxraVio
{
    /// <summary>
    /// Created for every text view, but yields a tagger only for buffers whose content type is
    /// exactly "C/C++ (ObraVik)"; all other buffers get null.
    /// </summary>
    [Export(typeof(IViewTaggerProvider))]
    [ContentType("text")]
    [TagType(typeof(SmartTagAdapter))]
    public class TestSmartTaggerProvider : IViewTaggerProvider
    {
        public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag
        {
            try
            {
                if (buffer.ContentType.TypeName != "C/C++ (ObraVik)")
                    return null;

                return TaggerCreator.DoCreateTagger(textView, buffer) as ITagger<T>;
            }
            catch
            {
                // A failure while creating the tagger must not break the editor, so any exception
                // just means no smart tags for this view.
                return null;
            }
        }
    }
}
