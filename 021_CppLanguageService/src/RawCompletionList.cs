using System;

/// <summary>
/// The completion entries the engine gives at a position (SymbolUtilities.ExecuteCompletion).
/// RawData is the list as the front end packed it; it goes back to the engine to describe an
/// entry (SymbolUtilities.FormatCompletionEntry). Request is what the front end found at the
/// position.
/// </summary>
[Serializable]
public class RawCompletionList
{
	public byte[] RawData;
	public Entry[] Symbols;
	public CompletionRequestContext Request;

	[Serializable]
	public struct Entry
	{
		public string Text;
		/// <summary>The length of the name at the start of Text.</summary>
		public int NameLength;
		public CompletionItemKind Kind;
		/// <summary>The front end's rank of the entry: lower is likelier.</summary>
		public int Priority;
		public CompletionItemFlags Flags;
		public SymbolType Type;
		public SymbolGlyph Glyph;
		public SymbolAccess Access;
		public string Declaration;
		public CommentSource Comment;
	}
}
