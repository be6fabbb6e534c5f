using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;

[Export(typeof(IViewTaggerProvider))]
[ContentType("text")]
[TagType(typeof(RefactorTag))]
public class RefactorTaggerProvider : IViewTaggerProvider
{
	/// <summary>
	/// Tags only buffers of the ObraVik C/C++ content type; other buffers, or any exception,
	/// yield no tagger.
	/// </summary>
	public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag
	{
		try
		{
			if (buffer.ContentType.TypeName != "C/C++ (ObraVik)")
				return null;
			return RefactorTaggerFactory.Create(textView, buffer) as ITagger<T>;
		}
		catch
		{
			return null;
		}
	}
}
