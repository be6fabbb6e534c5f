using Dravidor.LanguageServices.Interfaces;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// What a parse is asked for: the document text and name, the caret line and column, the view and
/// the reason; the token at the caret, the document's buffer and the language's view filter; the
/// span a completion was started on, when there is one (HasName).
/// </summary>
public interface ParseRequest
{
	string FileName { get; }
	string Text { get; }
	int Line { get; }
	int Column { get; }
	IVsTextView View { get; }
	ParseReasonWrapper Reason { get; }
	ITextViewFilter ParseSource { get; }
	CompletionContext TextBuffer { get; }
	TokenSpan TokenInfo { get; }
	SourceSpan SourceFile { get; }
	bool HasName { get; }
	/// <summary>
	/// True when the request was made while typing a word, not by an explicit command.
	/// </summary>
	bool IsBackground { get; }
	ParseResult.NavigationKind ScanState { get; }
	void SetColumn(int column);
}
