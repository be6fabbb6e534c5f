using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// Read access to the text of the document a request is about.
/// </summary>
public interface CompletionContext
{
	string GetLine(int line);

	int GetLineCount();

	IVsTextLines GetTextLines();

	/// <summary>
	/// The line break that ends the given line.
	/// </summary>
	string GetNewLine(int line);
}
