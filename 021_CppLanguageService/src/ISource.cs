using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// A scanner that colours a line knowing which line of the document it is, so that lines the
/// preprocessor leaves out and the symbols the engine knows at each position are coloured as such
/// (a line of -1 is coloured without that knowledge).
/// </summary>
public interface ISource
{
	IEnumerable<TokenSpan> GetCompletionItems(IVsTextLines view, int startLine, string text, ref int state, ITextViewFilter filter);
}
