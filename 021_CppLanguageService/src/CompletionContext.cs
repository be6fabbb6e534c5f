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

	string GetText();

	string GetText(int startLine, int startIndex, int endLine, int endIndex);

	/// <summary>
	/// Counts the edits of the document, so a result can be matched to the text it was computed on.
	/// </summary>
	int ChangeCount { get; }

	/// <summary>
	/// The token at a line and column, as the editor's colourizer sees it.
	/// </summary>
	TokenSpan GetTokenAt(int line, int column);

	/// <summary>
	/// Keeps a code snippet (a VsExpansion) to replace the span; it is expanded at the next Tab.
	/// </summary>
	void SetExpansion(object expansion, TextSpan span);
}
