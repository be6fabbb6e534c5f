using Dravidor.LanguageServices.Interfaces;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// What a parse is asked for: the document text and name, the caret line and column, the view and
/// the reason.
/// </summary>
public interface ParseRequest
{
	string FileName { get; }
	string Text { get; }
	int Line { get; }
	int Column { get; }
	IVsTextView View { get; }
	ParseReasonWrapper Reason { get; }
}
