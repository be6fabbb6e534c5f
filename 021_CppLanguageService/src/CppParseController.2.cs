using Microsoft.VisualStudio.TextManager.Interop;

internal partial class CppParseController
{
	/// <summary>
	/// For a line ending in "override": the methods the class around the caret may override, as the
	/// engine describes the caret position; null when it names none. The list built from them
	/// replaces the line with the chosen declaration and writes the definition.
	/// </summary>
	private ParseResult.ICompletionSource CreateOverrideCompletionSource(ParseRequest request, ParseContext context)
	{
		SourceFileManager.SourceBuffer buffer = new SourceFileManager.SourceBuffer(request.Text);
		int offset = buffer.GetOffset(new TextPoint(request.Line, request.Column));
		OverloadSource source = context.FileManager.GetSymbolDetails(context.Unit, context.FileName, offset);
		if (source == null || source.d == null || source.d.Length == 0)
			return null;

		return new OverrideListSource(context, request.Line, request.Column, source);
	}

	private class OverrideListSource : SuggestionSourceBase, ParseResult.ICompletionSource
	{
		private readonly OverloadSource source;

		public OverrideListSource(ParseContext backend, int line, int column, OverloadSource source)
			: base(backend, line, column)
		{
			this.source = source;
		}

		public ICompletionProvider GetCompletions(IVsTextView view, int caretLine, int caretColumn, CompletionContext completionContext)
		{
			return new OverrideCompletionList(backend, line, column, source);
		}
	}
}
