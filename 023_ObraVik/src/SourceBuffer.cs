/*
 * Links one text buffer to its parser, language source and analyzer, creating each on demand. The
 * analyzer comes from the factory and is keyed by the buffer's file path, and both the parser and
 * the source use it. When both the parser and the source have been disposed, _changedHandler is
 * invoked with this buffer.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;

class SourceBuffer : IDisposable
{
	private readonly IVsTextLines _textLines;
	private readonly CodeLanguageService _controller;
	private readonly LanguageBase _factory;
	private CodeParser _parser;
	private LanguageSource _source;
	private ITextViewFilter _analyzer;
	private readonly SourceChangedHandler _changedHandler;
	public FileSpan[] Segments;

	public IVsTextLines TextLines => _textLines;

	public SourceBuffer(IVsTextLines lines, CodeLanguageService serviceProvider, LanguageBase factory, SourceChangedHandler changedHandler)
	{
		_textLines = lines;
		_controller = serviceProvider;
		_factory = factory;
		_changedHandler = changedHandler;
		_analyzer = factory.GetParseContext(FilePathUtilities.GetFilePath(lines));
	}

	/// <summary>
	/// The previous analyzer is disposed before a new one is created for the new path.
	/// </summary>
	public void SetFilePath(string filePath)
	{
		if (_analyzer != null)
			((IDisposable)_analyzer).Dispose();
		_analyzer = _factory.GetParseContext(filePath);
	}

	/// <summary>
	/// Creates the scanner and parser once and caches the parser. OnParserDisposed clears the
	/// cache, so the next call builds a new parser.
	/// </summary>
	public CodeParser GetOrCreateParser()
	{
		var parser = _parser;
		if (parser != null)
			return parser;

		var scanner = new TokenScanner(_textLines, _factory.CreateScanner(), _analyzer);
		parser = new CodeParser(_controller, _textLines, scanner, new CodeParser.ParserDisposedHandler(OnParserDisposed), _analyzer);
		_parser = parser;
		return parser;
	}

	/// <summary>
	/// Makes sure a parser exists, then builds a source using the factory's comment settings. The
	/// source's Disposed event is subscribed so that its end is tracked.
	/// </summary>
	public LanguageSource CreateSource()
	{
		if (_parser == null)
			GetOrCreateParser();

		var comments = _factory.CommentSettings;
		var source = new LanguageSource(_controller, _textLines, _parser, new CommentInfo() {BlockEnd = comments.BlockEnd, BlockStart = comments.BlockStart,
			LineStart = comments.LineStart, UseLineComments = comments.UseLineComments}, this);
		_source = source;

		source.Disposed += OnSourceDisposed;
		return source;
	}

	private void OnSourceDisposed(object sender, EventArgs e)
	{
		_source = null;
		// The change handler runs only when the parser is also gone. OnParserDisposed applies the
		// mirror condition, so the handler fires on whichever disposal comes second.
		if (_parser == null && _changedHandler != null)
			_changedHandler(this);
	}

	void OnParserDisposed(CodeParser parser)
	{
		_parser = null;
		if (_source == null && _changedHandler != null)
			_changedHandler(this);
	}

	public void Dispose()
	{
		if (_parser != null)
		{
			_parser.Dispose();
			_parser = null;
		}
		if (_analyzer != null)
		{
			((IDisposable)_analyzer).Dispose();
			_analyzer = null;
		}
	}

	public ITextViewFilter Analyzer => _analyzer;

	public void RequestParse()
	{
		var source = _source;
		if (source != null)
			source.BeginParse();
	}

	/// <summary>
	/// Reads the caret line up to the caret column, with trailing NUL characters removed, and asks
	/// the analyzer for a token. A member list takes precedence over a method tip. In both cases
	/// the context is stored on the controller before the source is called.
	/// </summary>
	public void ShowCompletionOrTip(StatementCompletionFilter.CompletionContext context, ColorCategory triggers = 0)
	{
		var source = _source;
		var analyzer = _analyzer;
		if (source == null || analyzer == null)
			return;

		int line, column;
		ErrorHandler.ThrowOnFailure(context.View.GetCaretPos(out line, out column));
		IVsTextLines lines;
		ErrorHandler.ThrowOnFailure(context.View.GetBuffer(out lines));
		string text;
		ErrorHandler.ThrowOnFailure(lines.GetLineText(line, 0, line, column, out text));
		if (text != null)
			text = text.TrimEnd('\0');

		var token = analyzer.FindDeclaration(lines, text);
		// Extra trigger flags from the caller are combined with those found by the analyzer.
		token.Flags |= triggers;
		if ((token.Flags & ColorCategory.TriggerCompletion) != 0)
		{
			_controller.StoreCompletionContext(context.View, context);
			source.Completion(context.View, TokenConverters.ToTokenInfo(token), ParseReason.DisplayMemberList);
			return;
		}
		if ((token.Flags & ColorCategory.MethodTip) != 0)
		{
			_controller.StoreCompletionContext(context.View, context);
			source.MethodTip(context.View, line, column, TokenConverters.ToTokenInfo(token));
		}
	}

	/// <summary>
	/// Returns null when there is no source or analyzer, and also when the analyzer throws.
	/// </summary>
	public string[] GetIdentifierSuggestions(IVsTextLines lines, int line, int start, int end)
	{
		var source = _source;
		var analyzer = _analyzer;
		if (source == null || analyzer == null)
			return null;

		try
		{
			return analyzer.GetLineTexts(lines, source, line, start, end);
		}
		catch
		{
			return null;
		}
	}

	public delegate void SourceChangedHandler(SourceBuffer textBuffer);
}
