using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// One entry of a file's error list: its text, file, span and severity, as the host lists it. An
/// entry made from a diagnostic with fix-its also carries that diagnostic's entry (e) and the kind
/// of unresolved symbol it is about (UnresolvedKind, the low 24 bits of the diagnostic's code; b
/// holds the top 8).
/// </summary>
public struct FileSpan
{
	public string Text;
	public int b;
	public string FileName;
	public TextSpan Span;
	public object e;
	public int UnresolvedKind;
	public ErrorKind Kind;
}
