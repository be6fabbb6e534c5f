using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// Colours one line of text. The state passed by reference carries the scanner state from the end
/// of one line to the start of the next, so lines are scanned in order.
/// </summary>
public interface IScanner
{
	IEnumerable<TokenSpan> ClassifySpans(IVsTextLines buffer, string line, ref int state, ITextViewFilter filter);
}
