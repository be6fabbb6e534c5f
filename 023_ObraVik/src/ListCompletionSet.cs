using System.Windows.Forms;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// The completion list of the languages that bring their own list (LanguageBase.IsEnabled). It
/// remembers how it was opened: d is set while a Complete Word list is shown, which lets a
/// brace-highlight trigger through to the source while it is displayed.
/// </summary>
class ListCompletionSet : Microsoft.VisualStudio.Package.CompletionSet
{
	public bool d;

	public ListCompletionSet(ImageList imageList, Source source)
		: base(imageList, source)
	{
	}

	public override void Init(IVsTextView textView, Declarations declarations, bool completeWord)
	{
		d = completeWord;
		base.Init(textView, declarations, completeWord);
	}
}
