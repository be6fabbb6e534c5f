using System;

/// <summary>
/// A completion entry described (SymbolUtilities.FormatCompletionEntry): its text, its declaration
/// and the comments around the declaration.
/// </summary>
[Serializable]
public class CompletionEntryDetails
{
	public string Text;
	public string Declaration;
	public CommentSource Comment;
}
