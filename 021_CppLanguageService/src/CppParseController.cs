/*
 * Serves parse requests for a C/C++ editor and turns each into completion lists, error checks,
 * method tips, navigation targets or quick info, according to the request reason. Before
 * dispatching, ParseSource can compute highlight groups through FindHighlightSpans, so most
 * results carry them as BraceMatches. For completion it inspects the text before the caret to
 * choose a mode: preprocessor directive, the word after new or return, or the override keyword. It
 * then asks the ParseContext for data and wraps the result in a small ICompletionSource class that
 * builds the real provider only when GetCompletions is called. Navigation goes through
 * GoToDefinitionTarget, which either returns a file and span or hands the work to UI bindings and
 * throws OperationCanceledException. Static helpers resolve #include arguments to files, find the
 * start of a statement, snap spans to token bounds, and read member, index and call chains from
 * tokens given in reverse order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;

internal partial class CppParseController : IParseService
{
	/// <summary>
	/// Shared engine used for logging, settings, UI-thread dispatch and the IsReady check in
	/// GetQuickInfo.
	/// </summary>
	private readonly CppEngine2 engine;
	private readonly Logger.ILogContext log;

	public CppParseController(CppEngine2 engine)
	{
		this.engine = engine;
		// The log context is created once per controller and used by all non-static members of
		// this class.
		log = engine.logger.CreateContext(Logger.Component.CppParser, null, false);
	}

	/// <summary>
	/// Returns null when the request has no view or its ParseSource is not a ParseContext.
	/// Otherwise the highlight groups are built first, so every result below except the null and
	/// early returns can carry them as BraceMatches.
	/// </summary>
	public ParseResult ParseSource(ParseRequest request, bool highlightBraces, bool reserved)
	{
		using (log.BeginOperation("Parse - {0}", new object[] { request.Reason }))
		{
			if (request.View == null)
				return null;
			var started = DateTime.Now;
			var context = request.ParseSource as ParseContext;
			if (context == null)
			{
				engine.logger.LogAt(Logger.EntryType.Error, Logger.Component.CppParser, "Cannot retrieve source backend for " + request.FileName, DateTime.Now);
				return null;
			}
			// This call on the context runs before any highlighting or completion work for the
			// request.
			context.u1();
			List<SourceSpan[]> highlights = null;
			// Brace matching failures are caught here so completion, navigation and tips still
			// run. Exceptions of type ds are dropped without logging and all others are logged,
			// and in both cases highlights stays null.
			if (highlightBraces)
				try
				{
					highlights = FindHighlightSpans(request, context);
				}
				catch (Exception ex)
				{
					if (!(ex is ds))
						context.Logger.LogException(ex, "while trying to match braces");
				}
			// Reasons not listed here, and a Check whose try block throws, reach the final return,
			// which carries only the highlights.
			switch (request.Reason)
			{
				case ParseReasonWrapper.MemberSelect:
				case ParseReasonWrapper.MemberSelectAndHighlightBraces:
				case ParseReasonWrapper.CompleteWord:
				case ParseReasonWrapper.DisplayMemberList:
				{
					var token = request.TokenInfo;
					// A token state of zero is treated as no token under the caret, so the token
					// start is taken as the request column.
					if (token.State == 0)
						token.Start = request.Column;
					var kind = CppCompletionSource.GetTokenKind(token.State);
					var atToken = false;
					// A directive token with no name yet gets a keyword list built from the
					// scanner's Directives, anchored at the token start.
					if (kind == CompletionMode.TokenKind.Directive && !request.HasName)
					{
						var source = (CppCompletionSource)context.Engine.CreateScanner();
						return new ParseResult { Completions = new KeywordCompletionSource(context, request.Line, token.Start, source.Directives), BraceMatches = highlights };
					}
					// Inside an include path with no name yet, the list is made of files and
					// folders from the include directories.
					if (kind == CompletionMode.TokenKind.IncludePath && !request.HasName)
						return new ParseResult { BraceMatches = highlights, Completions = CreateIncludeCompletionSource(request, context) };
					// For these kinds the list is anchored at the token start, not at the caret
					// column (see offsetForFastMemberAccess).
					if (kind == CompletionMode.TokenKind.Keyword || kind == CompletionMode.TokenKind.Identifier || kind == CompletionMode.TokenKind.TypeName)
						atToken = true;
					else if (kind == CompletionMode.TokenKind.Comment || kind == CompletionMode.TokenKind.CharLiteral || kind == CompletionMode.TokenKind.StringLiteral)
					{
						if (!log.IsEnabled)
							log.InfoFormat("Ignoring code completion request inside comment/literal at {0}:({1},{2})", new object[] { Path.GetFileName(context.FileName), request.Line + 1, request.Column + 1 });
						// No completion is offered inside comments or literals, and because null
						// is returned the highlights computed above are dropped as well.
						return null;
					}

					var mode = CppCompletionSet.CompletionMode.Default;
					// -1 means no "new" or "return" keyword was found before the caret. Otherwise
					// this holds the keyword's column and replaces the completion position.
					var keywordStart = -1;
					var inConditional = false;
					var expectFreeText = false;
					string lineText = null;
					// The text from column 0 to the caret is read on the UI thread. Errors inside
					// the delegate are swallowed, so lineText can stay null, and then every
					// line-based check below is skipped.
					engine.SendToUiThread(delegate
																	{
																		try
																		{
																			request.View.GetTextStream(request.Line, 0, request.Line, request.Column, out lineText);
																		}
																		catch
																		{
																		}
																	});
					if (lineText != null)
					{
						// When the view's IVsTextLines buffer is available, the line is read again
						// from it and trailing NUL characters are trimmed.
						if (ErrorHandler.Succeeded(request.View.GetBuffer(out IVsTextLines buffer)) && buffer != null)
						{
							buffer.GetLineText(request.Line, 0, request.Line, request.Column, out lineText);
							if (lineText != null)
								lineText = lineText.TrimEnd(new char[] { '\0' });
						}

						//Scan for preprocessor directives
						if (lineText.TrimStart().StartsWith("#"))
						{
							// The directive name runs from after '#' to the first space or tab.
							// For example, "  #ifdef FOO" gives "ifdef", and a bare "#" gives an
							// empty name that matches no case.
							var directive = lineText.TrimStart().Substring(1);
							var i = directive.IndexOfAny(new char[] { ' ', '\t' });

							if (i != -1)
								directive = directive.Substring(0, i);

							switch (directive)
							{
								case "if":
								case "elif":
									mode = CppCompletionSet.CompletionMode.Definition;
									inConditional = true;
									break;
								case "ifdef":
								case "ifndef":
								case "undef":
									inConditional = true;
									break;
								case "error":
								case "pragma":
								case "line":
								case "define":
									expectFreeText = true;
									break;
							}
						}
						else if (kind == CompletionMode.TokenKind.None)
						{
							token.Start = request.Column;
							try
							{
								// Example: "x = new " trims to "x = new". The last space is at
								// index 3, so lastWord is "new", keywordStart is 4 and the mode
								// becomes Call. A line with no blank gives ls = -1, so the whole
								// line is the last word.
								lineText = lineText.TrimEnd();

								var ls = lineText.LastIndexOfAny(new[] { ' ', '\t' });
								var lastWord = lineText.Substring(ls + 1);
								if (lastWord == "new")
								{
									keywordStart = ls + 1;
									mode = CppCompletionSet.CompletionMode.Call;
								}
								else if (lastWord == "return")
								{
									keywordStart = ls + 1;
									mode = CppCompletionSet.CompletionMode.Constructor;
								}
							}
							catch (Exception ex)
							{
								log.LogException(ex, "while trying to scan the preceding token");
							}
						}

						// A line that is just "override", or ends in " override" or a tab followed
						// by "override", gets the overridable-method list. If that source is null
						// or its creation throws, normal completion continues.
						string trimmedString = lineText.Trim();
						if (trimmedString == "override" || trimmedString.EndsWith(" override") || trimmedString.EndsWith("\toverride"))
						{
							try
							{
								var overrideSource = CreateOverrideCompletionSource(request, context);
								if (overrideSource != null)
									return new ParseResult { BraceMatches = highlights, Completions = overrideSource };
							}
							catch (Exception ex)
							{
								log.LogException(ex, "while trying to build an overridable method list");
							}
						}
					}
					// This column is both the completion anchor passed to GetCompletionData
					// (unless keywordStart was found) and the column stored in the completion
					// list.
					var offsetForFastMemberAccess = atToken ? token.Start : request.Column;
					SourceFileManager.CompletionRequest completionRequest = null;
					// A statement-aware completion request is built only when the request has a
					// name and a source file. Otherwise null is passed on.
					if (request.HasName && request.SourceFile != null)
						completionRequest = CreateCompletionRequest(request, context, lineText);

					// The Constructor mode is passed as a boolean here, and inConditional fills
					// two arguments.
					var completionSet = context.GetCompletionData(request.Line, keywordStart != -1 ? keywordStart : offsetForFastMemberAccess, mode == CppCompletionSet.CompletionMode.Constructor, inConditional, inConditional, completionRequest, null);
					try
					{
						// When there is no name, the request column may be moved right to the
						// caret if only identifier characters lie between them. Failures are
						// ignored.
						if (!request.HasName)
							ExtendRequestToCaret(request);
					}
					catch
					{ }

					// Only the member-select-with-braces reason is suppressed in these three
					// cases: while a variable name is being typed, after a free-text directive,
					// and where type qualifiers are expected.
					if (request.Reason == ParseReasonWrapper.MemberSelectAndHighlightBraces)
					{
						if (completionSet.Request.EnteringVariableName)
						{
							log.Info2("Suppressing code suggestion list while entering variable name");
							return null;
						}

						if (expectFreeText)
						{
							log.Info2("Suppressing code suggestion list while expecting free text");
							return null;
						}

						if (completionSet.Request.Expected == oi1.TypeQualifier)
						{
							log.Info2("Suppressing code suggestion list while expecting type qualifiers");
							return null;
						}
					}

					if (completionSet.GetCount() == 0 && lineText != null)
					{
						// An empty list right after ".", "::" or "->" returns null instead of an
						// empty popup.
						if (lineText.EndsWith(".") || lineText.EndsWith("::") || lineText.EndsWith("->"))
						{
							log.Info2("Empty suggestion list returned after a scope operator. Probably a syntax error. Suppressing snippet display.");
							return null;
						}
					}

					return new ParseResult { Completions = new CompletionListSource(context, completionSet, request.Line, offsetForFastMemberAccess, mode, started, request.IsBackground), BraceMatches = highlights };
				}
				// An ErrorCheckHandler is attached only when the acquired search handle has an
				// Owner. The handle is disposed as soon as the check is made.
				case ParseReasonWrapper.Check:
					try
					{
						var result = new ParseResult { BraceMatches = highlights };
						using (var handle = context.AcquireSearchContext(request.View, request.TextBuffer, false))
							if (handle?.Owner != null)
								result.ParserOutput = new ErrorCheckHandler(context);
						return result;
					}
					catch (Exception ex)
					{
						context.Logger.LogException(ex, "while trying to check source for errors");
					}
					break;
				case ParseReasonWrapper.MethodTip:
					// Exceptions thrown by GetMethodTip are not caught here and reach the caller
					// of ParseSource.
					return new ParseResult { MethodTip = GetMethodTip(request, context) };
				case ParseReasonWrapper.Goto:
				{
					var token = request.TokenInfo;
					if (token.State == 0)
						token.Start = request.Column;

					// On an #include argument, navigation opens the included file. A null result
					// (the failure is already logged) gives no result at all.
					if (CppCompletionSource.GetTokenKind(token.State) == CompletionMode.TokenKind.IncludePath)
					{
						var includedFile = ResolveIncludeTarget(context, request);
						if (includedFile == null)
							return null;
						return new ParseResult { NavigationTarget = new FixedLocationTarget(includedFile) };
					}
					string txt = null;
					// The token text is read only when there is a real token. A failed read sets
					// it back to null, which also rules out the fallback lookup below.
					if (token.State != 0 && ErrorHandler.Failed(request.View.GetTextStream(request.Line, token.Start, request.Line, token.End + 1, out txt)))
						txt = null;
					var flags = ScanMode.Navigation;
					TextPoint position = new TextPoint(request.Line, token.Start);
					if (engine.Settings.Indexing.Other.PreprocessorMacrosHideExpandedSymbols)
						flags |= ScanMode.HideExpandedMacros;
					// ScanState chooses between a references search and a definition search. The
					// same choice is repeated in the fallback call.
					var occurrences = context.FindSymbolsAt(position, CppCompletionSource.GetTokenKind(token.State), txt, false, flags, request.ScanState == ParseResult.NavigationKind.References ? ScanOptions.References : ScanOptions.Definition, false, ParseContext.SymbolLookupMode.Normal);
					// If the first lookup finds nothing and token text is available, the lookup is
					// retried treating the token as a TypeName, with the Fallback flag added.
					if (occurrences == null && txt != null && (flags & ScanMode.Fallback) != ScanMode.Fallback)
						occurrences = context.FindSymbolsAt(position, CompletionMode.TokenKind.TypeName, txt, false, flags | ScanMode.Fallback, request.ScanState == ParseResult.NavigationKind.References ? ScanOptions.References : ScanOptions.Definition, false, ParseContext.SymbolLookupMode.Normal);
					// A target is built even when occurrences is null. Its ResolveTarget then
					// throws a message that the location is not a C/C++ entity.
					return new ParseResult { NavigationTarget = new GoToDefinitionTarget(occurrences, context, position) };
				}
				case ParseReasonWrapper.QuickInfo:
					return new ParseResult { QuickInfo = GetQuickInfo(request, context) };
			}

			return new ParseResult { BraceMatches = highlights };
		}
	}

	/// <summary>
	/// Returns null when tooltips are blocked or any step throws, which is logged. The tip text is
	/// computed only while the engine is not ready. Otherwise the result carries a null text with
	/// the word span.
	/// </summary>
	public ParseResult.IQuickInfoSource GetQuickInfo(ParseRequest request, ParseContext context)
	{
		if (context.TooltipsBlocked)
			return null;
		try
		{
			Microsoft.VisualStudio.TextManager.Interop.TextSpan[] span = new Microsoft.VisualStudio.TextManager.Interop.TextSpan[1];
			if (ErrorHandler.Failed(request.View.GetWordExtent(request.Line, request.Column, 0, span)))
				span[0] = new Microsoft.VisualStudio.TextManager.Interop.TextSpan { iStartLine = request.Line, iEndLine = request.Line, iStartIndex = request.Column, iEndIndex = request.Column + 1 };

			string txt = null;
			if (!engine.IsReady)
			{
				string line = null;
				var token = request.TokenInfo;
				// With no token info on the request, the token is looked up in the text buffer. If
				// that is still state zero, no tip is shown.
				if (token.State == 0)
					token = request.TextBuffer.GetTokenAt(request.Line, request.Column);
				if (token.State == 0)
					return null;
				ErrorHandler.ThrowOnFailure(request.View.GetTextStream(request.Line, token.Start, request.Line, token.End + 1, out line));
				txt = context.GetSymbolTipText(new TextPoint(request.Line, token.Start), CppCompletionSource.GetTokenKind(token.State), line, request.TextBuffer);
			}

			var area = new SourceSpan { StartLine = span[0].iStartLine, EndLine = span[0].iEndLine, StartIndex = span[0].iStartIndex, EndIndex = span[0].iEndIndex };
			return new DataTipResult(txt, area);
		}
		catch (Exception ex)
		{
			log.LogException(ex, "while trying to build data tip");
			return null;
		}
	}

	/// <summary>
	/// Wraps ResolveIncludeDirective so that any failure is logged and turned into null.
	/// </summary>
	private string ResolveIncludeTarget(ParseContext context, ParseRequest request)
	{
		try
		{
			return ResolveIncludeDirective(context, request.View, request.Line, request.Column);
		}
		catch (Exception ex)
		{
			log.LogException(ex, null);
			return null;
		}
	}

	/// <summary>
	/// Reads the whole line, then takes the delimiters around the column. It searches backward from
	/// the column for '&lt;' or '"', and forward from the column for '&gt;' or '"'. Example: in
	/// #include "a/b.h" with column 12, start is 9, end is 15, and the name is a/b.h. If the caret
	/// is on the opening quote, start equals end, the substring has length 1, and the method
	/// throws.
	/// </summary>
	public static string ResolveIncludeDirective(ParseContext context, IVsTextView view, int line, int column)
	{
		view.GetBuffer(out IVsTextLines textLines);
		if (textLines == null)
			throw new Exception("Cannot get IVsTextLines for current document");
		ErrorHandler.ThrowOnFailure(textLines.GetLengthOfLine(line, out int lineLength));

		string text;
		ErrorHandler.ThrowOnFailure(view.GetTextStream(line, 0, line, lineLength, out text));

		// The column must lie inside the line text, otherwise LastIndexOfAny and IndexOfAny would
		// get an out-of-range start index.
		if (column < 0 || column >= text.Length)
			throw new Exception("Invalid coordinates in source file");

		var start = text.LastIndexOfAny(new[] { '<', '"' }, column);
		var end = text.IndexOfAny(new[] { '>', '"' }, column);

		if (start == -1 || end == -1 || end < start)
			throw new Exception("Cannot find #include directive argument");

		var substr = text.Substring(start, end - start + 1);
		if (substr.Length < 2)
			throw new Exception("Cannot find extract file name from the #include directive argument");

		var resultName = substr.Substring(1, substr.Length - 2);

		try
		{
			// A rooted path is returned without checking that it exists. Exceptions from Path for
			// invalid characters are ignored and the search goes on.
			if (Path.IsPathRooted(resultName))
				return resultName;
		}
		catch { }
		// A quoted argument is looked up next to the current file first. An angle-bracket argument
		// goes straight to the include directories.
		var filename = substr[0] == '"';

		string dir = null;
		if (filename)
		{
			try
			{
				dir = Path.Combine(Path.GetDirectoryName(context.FileName), resultName);

				if (File.Exists(dir))
					return dir;
			}
			catch { }
		}

		var includeDirs = context.GetIncludeDirectories();
		if (includeDirs == null)
			throw new Exception(string.Format("Cannot query include path for {0} in {1}", context.FileName, context.FileManager.FilePath));

		// The include directories are tried in the order returned, and the first existing file
		// wins. A directory that makes Path.Combine throw is skipped.
		foreach (var includeDir in includeDirs)
			try
			{

				var name = Path.Combine(includeDir, resultName);

				if (File.Exists(name))
					return name;
			}
			catch { }

		// When nothing is found, the exception message lists every candidate tried. The local
		// candidate for a quoted include is appended last, without a line break.
		var message = new StringBuilder();
		message.AppendFormat("Cannot find '{0}' in any of the include directories. Tried:\r\n", resultName);
		foreach (var includeDir in includeDirs)
		{
			try
			{
				message.AppendLine("    " + Path.Combine(includeDir, resultName));
			}
			catch
			{
				message.AppendLine("    (invalid dir) " + includeDir);
			}
		}
		if (dir != null)
			message.AppendFormat("    {0}", dir);

		throw new Exception(message.ToString());
	}

	/// <summary>
	/// Snaps each span's start and end to the token containing its start column, editing the list
	/// in place. Span indices are sorted by file, line and column, so each file is loaded once and
	/// its lines are tokenized only forward. Lexer state (Kind) carries from line to line, so
	/// constructs spanning lines tokenize correctly.
	/// </summary>
	public static void RemapHighlightSpans(List<FileSpan> spans, string fileName, SourceFileManager.SourceBuffer buffer, CppEngine2 engine)
	{
		List<int> order = new List<int>();
		int index;

		for (index = 0; index < spans.Count; index++)
			order.Add(index);
		order.Sort((x, y) =>
		{
			if (spans[x].FileName != spans[y].FileName)
				return spans[x].FileName.CompareTo(spans[y].FileName);
			if (spans[x].Span.iStartLine != spans[y].Span.iStartLine)
				return spans[x].Span.iStartLine.CompareTo(spans[y].Span.iStartLine);
			return spans[x].Span.iStartIndex.CompareTo(spans[y].Span.iStartIndex);
		});

		CppCompletionSource tokenizer = engine.CreateCompletionHelper();
		BraceScanState state = null;
		foreach (int j in order)
		{
			if (!string.IsNullOrEmpty(spans[j].FileName))
			{
				// Because of the sort, all spans of one file come together, so a new
				// BraceScanState is created only when the file changes. The current document is
				// split from the buffer text, other files are read from disk, and a read failure
				// leaves Lines null so that file's spans are left as they are.
				if (state == null || spans[j].FileName != state.FileName)
				{
					state = new BraceScanState { FileName = spans[j].FileName };
					try
					{
						if (SymbolUtilities.PathsEqual(state.FileName, fileName))
							state.Lines = buffer.Text.Split(new[] { '\n' });
						else
							state.Lines = File.ReadAllLines(state.FileName);
					}
					catch { }
				}

				if (state.Lines == null)
					continue;

				int line = spans[j].Span.iStartLine;
				// Spans on lines past the end of the file are left unchanged.
				if (line >= state.Lines.Length)
					continue;
				while (state.LastLine < line)
					state.Tokens = tokenizer.TokenizeWithState(state.Lines[++state.LastLine], ref state.Kind, true);

				int column = spans[j].Span.iStartIndex;
				if (state.Tokens == null)
					continue;
				foreach (var token in state.Tokens)
				{
					// A token contains the column when Start <= column < End. Only the first such
					// token is used.
					if (column >= token.Start && column < token.End)
					{
						var span = spans[j];
						span.Span.iStartIndex = token.Start;
						// For an include path the end is widened to the end of the last
						// include-path token on the line, so the whole argument is covered.
						if (token.Kind == CompletionMode.TokenKind.IncludePath)
						{
							span.Span.iEndIndex = token.End;
							for (int q = state.Tokens.Length - 1; q >= 0; q--)
							{
								if (state.Tokens[q].Kind == CompletionMode.TokenKind.IncludePath)
								{
									span.Span.iEndIndex = state.Tokens[q].End;
									break;
								}
							}
						}
						else
							span.Span.iEndIndex = token.End;

						// The edited copy is stored back into the list at the same index.
						spans[j] = span;
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Builds the request from the line text, the source file's start line and the start of the
	/// current statement. If the statement start cannot be found, the position is (-1, -1) and the
	/// error is logged.
	/// </summary>
	private SourceFileManager.CompletionRequest CreateCompletionRequest(ParseRequest request, ParseContext context, string lineText)
	{
		try
		{
			using (var tokenizer = new PreprocessorHelper.LineTokenizer(context, request.Text, request.SourceFile.StartLine, int.MaxValue, request.TextBuffer))
			{
				var statementStart = CppParseController.FindStatementStart(tokenizer, request.SourceFile.StartLine, int.MaxValue);
				return new SourceFileManager.CompletionRequest { Text = lineText, Offset = request.SourceFile.StartLine, Position = statementStart };
			}
		}
		catch (Exception ex)
		{
			context.Logger.LogException(ex, "while trying to determine the bounds of the current statement");
			return new SourceFileManager.CompletionRequest { Text = lineText, Offset = request.SourceFile.StartLine, Position = new TextPoint(-1, -1) };
		}
	}

	/// <summary>
	/// Walks tokens backward from maxOffset. "}" raises the depth and "{" lowers it while the depth
	/// is above zero, so whole nested blocks are skipped. At depth zero, if, for, do or while
	/// returns its start, and ";" or an unmatched "{" returns its end. Example: "int a; foo(b"
	/// walks b, (, foo, ; and returns the point just after ";". The message reports the line
	/// one-based.
	/// </summary>
	public static TextPoint FindStatementStart(PreprocessorHelper.LineTokenizer tokenizer, int line, int maxOffset = int.MaxValue)
	{
		int depth = 0;
		foreach (PreprocessorHelper.TokenLocation location in tokenizer.EnumerateTokens(false, maxOffset, -1, false))
		{
			var token = location;
			var text = tokenizer.GetTokenText(token);
			if (text == "}")
				depth++;
			else if (depth > 0 && text == "{")
				depth--;
			else if (depth == 0)
			{
				if (text == "if" || text == "for" || text == "do" || text == "while")
					return new TextPoint(token.Line, token.Token.Start);
				if (text == ";" || text == "{")
					return new TextPoint(token.Line, token.Token.End);
			}
		}

		throw new Exception("Reached beginning of file while trying to find the start of statement on line " + (line + 1));
	}

	private ParseResult.IMethodTipSource GetMethodTip(ParseRequest request, ParseContext context)
	{
		SourceFileManager.CompletionRequest completionRequest = null;
		if (request.HasName && request.SourceFile != null)
		{
			// The line text comes from the view, which throws on failure. The IVsTextLines copy is
			// used only when the view returns null.
			ErrorHandler.ThrowOnFailure(request.View.GetTextStream(request.Line, 0, request.Line, request.Column, out string lineText));
			if (lineText == null && ErrorHandler.Succeeded(request.View.GetBuffer(out IVsTextLines lines)) && lines != null)
			{
				lines.GetLineText(request.Line, 0, request.Line, request.Column, out lineText);
				if (lineText != null)
					lineText = lineText.TrimEnd(new[] { '\0' });
			}
			completionRequest = CreateCompletionRequest(request, context, lineText);
		}
		var token = request.TokenInfo;
		int column = request.Column;
		var kind = CppCompletionSource.GetTokenKind(request.TokenInfo.State);
		// Inside a string or char literal, the tip is queried at the literal's start so the
		// enclosing call is found.
		if (kind == CompletionMode.TokenKind.StringLiteral || kind == CompletionMode.TokenKind.CharLiteral)
			column = token.Start;

		ArgumentHintInfo tip = context.g3(request.Line, column, completionRequest);
		// No overloads means no tip.
		if (tip.Overloads == null)
			return null;

		return new MethodTipSource(tip, request.Text, request.Line, column, context);
	}

	/// <summary>
	/// Each entry in the result is a group of spans shown together. A bracket group is the caret
	/// bracket and its match. A keyword group is a loop, switch or if/else region. A directive
	/// group is a chain such as #if/#else/#endif. An identifier group holds the references to the
	/// symbol. Returns null when no group was found.
	/// </summary>
	private List<SourceSpan[]> FindHighlightSpans(ParseRequest request, ParseContext context)
	{
		var result = new List<SourceSpan[]>();
		var highlightLoops = context.Engine.Settings.BracketHighlight.HighlightLoops;
		var highlightConditionals = context.Engine.Settings.BracketHighlight.HighlightConditionals;
		var highlightSwitches = context.Engine.Settings.BracketHighlight.HighlightSwitches;
		var maxDistance = context.Engine.Settings.BracketHighlight.MaxUpwardScanDistance;
		var caretLine = request.Line;

		// A scan distance of zero or less means backward and forward scans are not limited by line
		// distance.
		if (maxDistance <= 0)
			maxDistance = int.MaxValue;

		using (var tokenizer = new PreprocessorHelper.LineTokenizer(request, context))
		{
			var caretTokens = tokenizer.GetTokensAtCaret();
			if (caretTokens == null || caretTokens.Length == 0)
				return null;

			foreach (PreprocessorHelper.TokenLocation location in caretTokens)
			{
				var token = location;
				if (token.Token.Kind == CompletionMode.TokenKind.Bracket)
				{
					var text = tokenizer.GetTokenText(token);
					if (text.Length < 1)
						continue;
					var bracket = text[0];
					// The match search goes forward for an opening bracket and backward for a
					// closing one. No match means no group for this token.
					var match = FindMatchingBrace(tokenizer, bracket, token.Token.Start);
					if (match != null)
						result.Add(new[] { token.ToSpan(), match });
				}
				else if (token.Token.Kind == CompletionMode.TokenKind.Keyword)
				{
					var text = tokenizer.GetTokenText(token);
					var handled = false;

					// On a loop or switch keyword, its region is highlighted only if it has at
					// least two parts. Otherwise a "while" can still be handled below as the tail
					// of a do loop.
					if ((highlightLoops && (text == "for" || text == "do" || text == "while")) || (highlightSwitches && text == "switch"))
					{
						var region = PreprocessorHelper.e(tokenizer, token.Line, token.Token.Start);
						if (region != null && region.regions.Count >= 2)
						{
							result.Add(region.GetSpans());
							handled = true;
						}
					}

					// "while" counts as a loop jump and "break" counts for both loops and
					// switches, so the nearest enclosing loop or switch, whichever is found first,
					// wins.
					var isLoopJump = text == "break" || text == "continue" || text == "while";
					var isSwitchJump = text == "break" || text == "case" || text == "default";

					if (!handled && highlightLoops && (isLoopJump || isSwitchJump))
					{
						var position = new TextPoint(token.Line, token.Token.Start);

						foreach (var previousLocation in tokenizer.EnumerateTokens(false, token.Token.Start - 1, -1, false))
						{
							var previous = previousLocation;
							// The backward scan stops once it moves more than maxDistance lines
							// from the caret.
							if (Math.Abs(previous.Line - caretLine) > maxDistance)
								break;
							if (previous.Token.Kind == CompletionMode.TokenKind.Keyword)
							{
								var keyword = tokenizer.GetTokenText(previous);
								if ((isLoopJump && (keyword == "for" || keyword == "while" || keyword == "do")) || (isSwitchJump && keyword == "switch"))
								{
									var region = PreprocessorHelper.e(tokenizer, previous.Line, previous.Token.Start);
									// A candidate region is used only if it starts before and ends
									// after the jump keyword. The first enclosing one stops the
									// scan.
									if (region != null && TextPoint.IsBefore(region.SpanStart, position) && TextPoint.IsAfter(region.SpanEnd, position))
									{
										if (engine.Settings.BracketHighlight.ShowAllRelevantLoopStatements)
										{
											result.Add(region.GetSpans());
											break;
										}
										result.Add(region.GetRegionsAt(token));
										break;
									}
								}
							}
						}
						// Jump keywords never go on to the if/else handling, whether or not a
						// region was found.
						continue;
					}

					if (highlightConditionals && (text == "if" || text == "else"))
					{
						var position = new TextPoint(token.Line, token.Token.Start);

						var ifToken = token;
						// Walks backward along an else-if chain. After meeting an "if", the token
						// just before it must be "else" or the walk stops. Example: for "if (a) x;
						// else if (b) y; else z;" with the caret on the last else, the walk finds
						// the second if, then its else, then the first if, and stops there, so
						// ifToken is the first if. With the caret on an if, the token right before
						// it must be "else" for the walk to continue.
						var expectElse = text == "if";
						var foundIf = false;
						foreach (var previousLocation in tokenizer.EnumerateTokens(false, token.Token.Start - 1, -1, false))
						{
							var previous = previousLocation;
							if (Math.Abs(previous.Line - caretLine) > maxDistance)
								break;
							if (expectElse)
							{
								if (previous.Token.Kind != CompletionMode.TokenKind.Keyword)
									break;
								if (tokenizer.GetTokenText(previous) != "else")
									break;
								expectElse = false;
							}
							else
							{
								if (previous.Token.Kind == CompletionMode.TokenKind.Keyword && tokenizer.GetTokenText(previous) == "if")
								{
									expectElse = true;
									ifToken = previous;
									foundIf = true;
								}
							}
						}

						var added = false;
						if (foundIf)
						{
							// The chain region is used only if it encloses the caret. Otherwise
							// the keyword's own region is shown, if any.
							var chainRegion = PreprocessorHelper.e(tokenizer, ifToken.Line, ifToken.Token.Start);
							if (chainRegion != null && TextPoint.IsBefore(chainRegion.SpanStart, position) && TextPoint.IsAfter(chainRegion.SpanEnd, position))
							{
								result.Add(chainRegion.GetSpans());
								added = true;
							}
						}

						if (!added)
						{
							var ownRegion = PreprocessorHelper.e(tokenizer, token.Line, token.Token.Start);
							if (ownRegion != null)
								result.Add(ownRegion.GetSpans());
						}
					}
				}
				else if (token.Token.Kind == CompletionMode.TokenKind.Directive && context.Engine.Settings.BracketHighlight.HighlightPreprocessorDirectives)
				{
					// Directive kind 0 is skipped. #if and #else scan forward, collecting #else
					// entries at nesting depth zero up to the matching #endif. #endif and #else
					// scan backward to the matching #if, so an #else collects both directions.
					// Example: with the caret on #else in #if / #else / #endif, the spans are
					// #else, #endif, #if.
					var directiveKind = PreprocessorHelper.ClassifyDirective(tokenizer.GetTokenText(token));
					if (directiveKind == 0)
						continue;

					var directiveSpans = new List<SourceSpan> { token.ToSpan() };

					if (directiveKind == PreprocessorHelper.DirectiveKind.If || directiveKind == PreprocessorHelper.DirectiveKind.Else)
					{
						var depth = 0;
						foreach (var nextLocation in tokenizer.EnumerateTokens(true, token.Token.Start + 1, -1, false))
						{
							var next = nextLocation;
							if (Math.Abs(next.Line - caretLine) > maxDistance)
								break;
							if (next.Token.Kind == CompletionMode.TokenKind.Directive)
							{
								var nextKind = PreprocessorHelper.ClassifyDirective(tokenizer.GetTokenText(next));
								if (nextKind == PreprocessorHelper.DirectiveKind.If)
									depth++;
								else if (nextKind == PreprocessorHelper.DirectiveKind.EndIf)
								{
									// The post-decrement lets a nested #endif close its own #if.
									// At depth zero the directive is the match and the scan ends.
									if (depth-- > 0)
										continue;
									directiveSpans.Add(next.ToSpan());
									break;
								}
								else if (nextKind == PreprocessorHelper.DirectiveKind.Else && depth == 0)
									directiveSpans.Add(next.ToSpan());
							}
						}
					}
					if (directiveKind == PreprocessorHelper.DirectiveKind.EndIf || directiveKind == PreprocessorHelper.DirectiveKind.Else)
					{
						var depth = 0;
						foreach (var previousLocation in tokenizer.EnumerateTokens(false, token.Token.Start - 1, -1, false))
						{
							var previous = previousLocation;
							if (Math.Abs(previous.Line - caretLine) > maxDistance)
								break;
							if (previous.Token.Kind == CompletionMode.TokenKind.Directive)
							{
								var previousKind = PreprocessorHelper.ClassifyDirective(tokenizer.GetTokenText(previous));
								if (previousKind == PreprocessorHelper.DirectiveKind.EndIf)
									depth++;
								else if (previousKind == PreprocessorHelper.DirectiveKind.If)
								{
									if (depth-- > 0)
										continue;
									directiveSpans.Add(previous.ToSpan());
									break;
								}
								else if (previousKind == PreprocessorHelper.DirectiveKind.Else && depth == 0)
									directiveSpans.Add(previous.ToSpan());
							}
						}
					}

					// A lone directive with no partner is not shown.
					if (directiveSpans.Count >= 2)
						result.Add(directiveSpans.ToArray());
				}
				else if (token.Token.Kind == CompletionMode.TokenKind.Identifier || token.Token.Kind == CompletionMode.TokenKind.TypeName)
					if (context.Engine.Settings.BracketHighlight.HighlightSameVariableReferences && context.r1 > engine.Settings.BracketHighlight.ReferenceHighlightDelay)
					{
						var fileContent = context.FileManager.GetFileContent(request.FileName);
						var name = tokenizer.GetTokenText(token);
						var symbols = context.FindSymbolsAt(token.Start, token.Token.Kind, name, true, 0, ScanOptions.References, true, ParseContext.SymbolLookupMode.Background);
						if (symbols != null)
						{
							context.n4(symbols);
							foreach (var symbol in symbols)
							{
								// If any found symbol is a local variable, only that one is
								// highlighted.
								if (symbol.Info.Kind == SymbolKind.LocalVariable)
								{
									symbols = new[] { symbol };
									break;
								}
							}
							var referenceSpans = new List<SourceSpan>();
							foreach (var symbol in symbols)
								if (symbol.Overloads != null)
								{
									// Seed positions are sorted in ascending d order and copied
									// into an offsets array. When the file content is multibyte,
									// the array is passed with the UTF-8 bytes to
									// Utf8OffsetConverter before the view turns each offset into a
									// line and column.
									var seeds = new List<SymbolUtilities.SeedSymbol>(symbol.Overloads);
									seeds.Sort((x, y) => x.d.CompareTo(y.d));
									var offsets = new int[seeds.Count];
									for (var i = 0; i < seeds.Count; i++)
										offsets[i] = seeds[i].d;

									if (fileContent.IsMultibyte)
										Utf8OffsetConverter.ConvertByteOffsets(fileContent.Utf8Bytes, offsets);

									for (var i = 0; i < seeds.Count; i++)
									{
										// Offsets the view cannot map, and positions with no word
										// extent, are skipped.
										if (!ErrorHandler.Failed(request.View.GetLineAndColumn(offsets[i], out int line, out int column)))
										{
											var extent = new Microsoft.VisualStudio.TextManager.Interop.TextSpan[1];
											if (!ErrorHandler.Failed(request.View.GetWordExtent(line, column, 0, extent)))
												referenceSpans.Add(new SourceSpan { StartLine = extent[0].iStartLine, StartIndex = extent[0].iStartIndex, EndLine = extent[0].iEndLine, EndIndex = extent[0].iEndIndex });
										}
									}
								}

							if (referenceSpans.Count > 0)
								result.Add(referenceSpans.ToArray());
						}
					}
			}
		}

		return result.Count == 0 ? null : result;
	}

	/// <summary>
	/// Walks from just past the bracket in its own direction, keeping a stack of brackets of that
	/// same direction that are still open. A ";" ends the search for angle brackets. For other
	/// brackets it removes pending angle brackets from the stack, keeping the rest in order. A
	/// mismatched closer pops the stack down to its partner if that partner is in the stack.
	/// Returns the span of the matching bracket, or null.
	/// </summary>
	private static SourceSpan FindMatchingBrace(PreprocessorHelper.LineTokenizer tokenizer, char bracket, int offset)
	{
		var forward = CompletionMode.IsOpeningBracket(bracket);
		var stack = new Stack<char>();
		foreach (var location in tokenizer.EnumerateTokens(forward, offset + (forward ? 1 : -1), -1, false))
		{
			var token = location;
			if (token.Token.Kind == CompletionMode.TokenKind.Bracket || token.Token.Kind == CompletionMode.TokenKind.Operator)
			{
				var text = tokenizer.GetTokenText(token);
				if (text.Length < 1)
					continue;
				var ch = text[0];
				if (ch == ';')
				{
					if (bracket == '<' || bracket == '>')
						return null;

					if (stack.Contains('<') || stack.Contains('>'))
					{ //For templates/generics: if expession ends with a token and then we see ";", assume that all pending <> are comparisons and not templates
						var pending = stack.ToArray();
						stack.Clear();
						// ToArray lists the stack top first, so iterating from the end pushes the
						// remaining brackets back in their original order.
						for (var i = pending.Length - 1; i >= 0; i--)
							if (pending[i] != '<' && pending[i] != '>')
								stack.Push(pending[i]);
					}
				}

				if (token.Token.Kind == CompletionMode.TokenKind.Bracket)
				{
					if (CompletionMode.IsOpeningBracket(ch) == forward)
						stack.Push(ch);
					else
					{
						// The fast path: an empty stack and a matching pair return at once.
						if (stack.Count != 0 || !CompletionMode.IsMatchingPair(ch, bracket))
						{
							if (stack.Count == 0)
								continue;
							if (!CompletionMode.IsMatchingPair(ch, stack.Peek()))
							{
								var opening = CompletionMode.GetMatchingBracket(ch);
								if (stack.Contains(opening))
								{
									while (stack.Count > 0 && !CompletionMode.IsMatchingPair(ch, stack.Peek()))
										stack.Pop();
								}
							}

							if (stack.Count > 0 && CompletionMode.IsMatchingPair(ch, stack.Peek()))
							{
								stack.Pop();
								continue;
							}

							// A closer that neither matches the stack nor the original bracket is
							// ignored, and the walk continues.
							if (!CompletionMode.IsMatchingPair(ch, bracket))
								continue;
						}
						return token.ToSpan();
					}
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Moves the request column to the caret when both are on the same line and the text between
	/// them, after leading spaces and tabs are trimmed, has only identifier characters. For
	/// example, with request column 4, caret 7 and text "abc", the column becomes 7. With "a.b" it
	/// does not move. Empty text also moves it.
	/// </summary>
	private static void ExtendRequestToCaret(ParseRequest request)
	{
		request.View.GetCaretPos(out int line, out int column);
		if (line == request.Line && column > request.Column)
		{
			ErrorHandler.ThrowOnFailure(request.View.GetTextStream(line, request.Column, line, column, out string text));
			text = text.TrimStart(new[] { ' ', '\t' });
			var hasOtherChars = false;
			foreach (var ch in text)
				if (!CompletionMode.IsIdentifierChar(ch))
				{
					hasOtherChars = true;
					break;
				}
			if (!hasOtherChars)
				request.SetColumn(column);
		}
	}

	private static ParseResult.ICompletionSource CreateIncludeCompletionSource(ParseRequest request, ParseContext context)
	{
		ErrorHandler.ThrowOnFailure(request.View.GetTextStream(request.Line, 0, request.Line, request.Column, out string text));

		// Example: for text #include "sys/ty the quote is at 9, the subdir is "sys" and the column
		// is 14, just after the slash. A separator at index 0, as in "/usr", keeps the subdir
		// empty and the column at 10.
		var quoteIndex = text.LastIndexOfAny(new[] { '<', '"' });
		var column = request.Column;
		var subdir = "";
		string driveLetter = null;
		var isQuoted = false;

		if (quoteIndex != -1)
		{
			if (text[quoteIndex] == '"')
				isQuoted = true;
			subdir = text.Substring(quoteIndex + 1);
			column = quoteIndex + 1;
			var separator = subdir.LastIndexOfAny(new[] { '\\', '/' });
			if (separator > 0)
			{
				column += separator + 1;
				subdir = subdir.Substring(0, separator);
			}
			else
				subdir = "";
			// A ':' two characters after the quote selects a drive listing. For "C:\Win" the
			// column is 13 and driveLetter is "C:\", and the include directories are not used.
			if (text.Length >= quoteIndex + 3 && text[quoteIndex + 2] == ':')
				driveLetter = text.Substring(quoteIndex + 1, column - quoteIndex - 1);
		}

		var dirs = context.GetIncludeDirectories();
		if (dirs != null)
		{
			context.Logger.InfoFormat("Found {0} include paths for {1}", new object[] { dirs.Length, context.FileName });
		}
		List<IncludeCompletionList.IncludeEntry> entries;
		using (context.Logger.BeginOperation("Searching for files in {0} include directories, subdir = {1}", new object[] { dirs == null ? 0 : dirs.Length, subdir }))
		{
			if (driveLetter != null)
				entries = IncludeCompletionList.CollectIncludes(null, null, context.Engine, driveLetter);
			else
				entries = IncludeCompletionList.CollectIncludes(dirs, subdir, context.Engine, isQuoted ? Path.GetDirectoryName(context.FileName) : null);
			context.Logger.InfoFormat("Found {0} include files", new object[] { entries.Count });

		}
		// A ".." directory entry is always added after the collected entries.
		entries.Add(new IncludeCompletionList.IncludeEntry { FullPath = null, Name = "..", IsDirectory = true });
		return new IncludeFileSource(context, entries, isQuoted, request.Line, column);
	}

	/// <summary>
	/// ASCII letters, digits and underscore only. ExpressionScanner uses this to decide where to
	/// insert a space between joined words.
	/// </summary>
	internal static bool IsIdentifierChar(char ch) { return ch >= '0' && ch <= '9' || (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || ch == '_'; }
	/// <summary>
	/// Keeps the context and the anchor line and column that each derived source passes to the
	/// provider it creates.
	/// </summary>
	private abstract class SuggestionSourceBase { protected readonly ParseContext backend; protected readonly int line; protected readonly int column; protected SuggestionSourceBase(ParseContext backend, int line, int column) { this.backend = backend; this.line = line; this.column = column; } }

	/// <summary>
	/// Holds a completion set and builds the provider only when GetCompletions is called. When
	/// snippets are enabled and the request accepts them, shortcuts not starting with '#' are
	/// merged into the list. If merging fails, it is logged and the plain list is used.
	/// </summary>
	private class CompletionListSource : SuggestionSourceBase, ParseResult.ICompletionSource
	{
		private CompletionSet completionSet;
		private readonly CppCompletionSet.CompletionMode mode;
		private readonly DateTime timestamp;
		private readonly bool flag;

		public CompletionListSource(ParseContext backend, CompletionSet completionSet, int line, int column, CppCompletionSet.CompletionMode mode, DateTime timestamp, bool flag)
			: base(backend, line, column)
		{
			this.completionSet = completionSet;
			this.mode = mode;
			this.timestamp = timestamp;
			this.flag = flag;
		}

		public ICompletionProvider GetCompletions(IVsTextView view, int caretLine, int caretColumn, CompletionContext completionContext)
		{
			if (completionSet == null)
				return null;

			var sourceList = completionSet;
			Dictionary<string, VsExpansion> snippetMap = new Dictionary<string, VsExpansion>();

			if (backend.Engine.Settings.CodeCompletion.EnableCodeSnippets)
			{
				var snippetStore = completionSet.Request;

				if (snippetStore.AcceptsSnippets)
				{
					try
					{
						using (backend.Logger.BeginOperation("Merging code snippets into suggestion list", new object[0]))
						{
							var snippets = backend.Engine.GetSnippets(backend);

							List<string> snippetsList = new List<string>();

							if (snippets != null)
								foreach (var snippet in snippets)
								{
									if (snippet.shortcut != null && !snippet.shortcut.StartsWith("#"))
									{
										snippetsList.Add(snippet.shortcut);
										// For duplicate shortcuts the map keeps the last snippet,
										// while the list gets one entry for each.
										snippetMap[snippet.shortcut] = snippet;
									}
								}

							if (snippetsList.Count > 0)
								sourceList = new CompletionSet(sourceList, snippetsList);
						}
					}
					catch (Exception ex)
					{
						backend.Logger.LogException(ex, "while trying to merge code snippets with code suggestions");
					}
				}
			}

			return new CppCompletionSet(backend, sourceList, line, column, mode, timestamp, snippetMap, completionContext, flag);
		}
	}

	/// <summary>
	/// Creates a new IncludeCompletionList on each GetCompletions call from the entries collected
	/// when the request was parsed.
	/// </summary>
	private class IncludeFileSource : SuggestionSourceBase, ParseResult.ICompletionSource
	{
		private List<IncludeCompletionList.IncludeEntry> entries;
		private bool isQuoted;
		public IncludeFileSource(ParseContext backend, List<IncludeCompletionList.IncludeEntry> entries, bool isQuoted, int line, int column)
			: base(backend, line, column)
		{
			this.entries = entries;
			this.isQuoted = isQuoted;
		}

		public ICompletionProvider GetCompletions(IVsTextView view, int caretLine, int caretColumn, CompletionContext completionContext)
		{
			return new IncludeCompletionList(backend, entries, isQuoted, line, column);
		}
	}

	private class ParseHelperSource : SuggestionSourceBase, ParseResult.ICompletionSource
	{
		private OverloadSource overloads;
		public ParseHelperSource(ParseContext backend, OverloadSource overloads, int line, int column)
			: base(backend, line, column)
		{
			this.overloads = overloads;
		}

		public ICompletionProvider GetCompletions(IVsTextView view, int caretLine, int caretColumn, CompletionContext completionContext)
		{
			return new OverrideCompletionList(backend, line, column, overloads);
		}
	}

	/// <summary>
	/// Lists directive keywords, merged with '#' snippets when snippets are enabled. Its commit
	/// handler inserts the text itself and manages the leading '#' and the trailing space.
	/// </summary>
	private class KeywordCompletionSource : SuggestionSourceBase, ParseResult.ICompletionSource
	{
		private IEnumerable<string> keywords;
		/// <summary>
		/// Set in GetCompletions and read in OnCommit, so a commit needs GetCompletions to have run
		/// first.
		/// </summary>
		private CompletionContext completionContext;

		public KeywordCompletionSource(ParseContext backend, int line, int column, IEnumerable<string> keywords)
			: base(backend, line, column)
		{
			this.keywords = keywords;
		}

		/// <summary>
		/// Names whose second character is not '_' sort before names whose second character is '_'.
		/// For example, "#define" comes before "__LINE__". Otherwise names compare
		/// case-insensitively with the invariant culture. Names shorter than two characters skip
		/// the underscore rule.
		/// </summary>
		private static int CompareKeywords(string left, string right)
		{
			if (left.Length >= 2 && right.Length >= 2)
			{
				var leftUnderscore = left[1] == '_';
				var rightUnderscore = right[1] == '_';
				if (leftUnderscore != rightUnderscore)
				{
					if (!leftUnderscore)
						return -1;

					return 1;
				}
			}

			return StringComparer.InvariantCultureIgnoreCase.Compare(left, right);
		}

		public ICompletionProvider GetCompletions(IVsTextView view, int caretLine, int caretColumn, CompletionContext completionContext)
		{
			var sortedKeywords = new List<string>(keywords);
			sortedKeywords.Sort(CompareKeywords);

			var items = new List<object>();

			if (backend.Engine.Settings.CodeCompletion.EnableCodeSnippets)
			{
				var snippets = new List<VsExpansion>(FunctionalHelpers.m<VsExpansion, VsExpansion>(backend.Engine.GetSnippets(backend), x => x, x => x.shortcut != null && x.shortcut.StartsWith("#")));

				snippets.Sort((x, y) => CompareKeywords(x.shortcut, y.shortcut));

				int snippetIndex = 0;
				int keywordIndex = 0;

				// Merges the two sorted lists. An exact shortcut match keeps only the snippet.
				// Otherwise the smaller one by case-sensitive invariant comparison is added first.
				// The loops below append whatever is left of either list.
				while (snippetIndex < snippets.Count && keywordIndex < sortedKeywords.Count)
				{
					if (snippets[snippetIndex].shortcut == sortedKeywords[keywordIndex])
					{
						items.Add(new SnippetItem(snippets[snippetIndex++]));
						keywordIndex++;
						continue;
					}

					if (StringComparer.InvariantCulture.Compare(snippets[snippetIndex].shortcut, sortedKeywords[keywordIndex]) < 0)
						items.Add(new SnippetItem(snippets[snippetIndex++]));
					else
						items.Add(new SnippetItem(sortedKeywords[keywordIndex++]));
				}

				for (; snippetIndex < snippets.Count; snippetIndex++)
					items.Add(new SnippetItem(snippets[snippetIndex]));

				for (; keywordIndex < sortedKeywords.Count; keywordIndex++)
					items.Add(new SnippetItem(sortedKeywords[keywordIndex]));
			}
			else foreach (var keyword in sortedKeywords)
				items.Add(new SnippetItem(keyword));

			this.completionContext = completionContext;

			// OnCommit is attached to the list's SortOrder event.
			var list = new SnippetCompletionList(backend, line, column, items, ImageList2.u);
			list.SortOrder += OnCommit;
			return list;
		}

		private void OnCommit(CompletionSource2 list, IVsTextView view, string text, object item, char commitChar, ref bool handled, ref bool passThrough)
		{
			string insertedText = item.ToString();
			passThrough = false;
			// A space is appended after the keyword unless the commit character is a space, or the
			// item is #endif or #else. For those two, Enter is passed through to the editor.
			if (commitChar != ' ')
			{
				if (insertedText == "#endif" || insertedText == "#else")
				{
					if (commitChar == '\r')
						passThrough = true;
				}
				else
					insertedText += " ";
			}

			var span = CompletionListBase.GetWordSpanAtCaret(view, -1, -1);
			if (span.iStartIndex == span.iEndIndex)
			{
				//Let's try to add hash automatically
				ErrorHandler.ThrowOnFailure(view.GetTextStream(span.iStartLine, 0, span.iStartLine, span.iStartIndex, out string precedingText));

				// With an empty word at the caret, the start is moved back to the last '#' on the
				// line. For "  #" with the caret at 3, the start becomes 2, so the typed "#" is
				// replaced.
				var hashIndex = precedingText.LastIndexOf('#');
				if (hashIndex != -1)
					span.iStartIndex = hashIndex;
			}
			else
			{
				ErrorHandler.ThrowOnFailure(view.GetTextStream(span.iStartLine, span.iStartIndex, span.iStartLine, span.iEndIndex, out string wordText));
				// When the word being replaced does not start with '#', leading '#' characters are
				// stripped from the inserted text.
				if (wordText != null && !wordText.StartsWith("#"))
					insertedText = insertedText.TrimStart(new char[] { '#' });
			}

			ErrorHandler.ThrowOnFailure(view.ReplaceTextOnLine(span.iStartLine, span.iStartIndex, span.iEndIndex - span.iStartIndex, insertedText, insertedText.Length));
			var caret = new TextPoint(span.iStartLine, span.iStartIndex + insertedText.Length);
			view.SetCaretPos(caret.Line, caret.Column);

			handled = true;

			if (item is SnippetItem)
			{
				var expansion = (item as SnippetItem).expansion;
				if (expansion.path != null)
				{
					if (commitChar == '\t' || commitChar == '\r')
					{
						// A snippet that has a path and is committed with Tab or Enter is expanded
						// over the line from column 0 to the caret. Without the extra-Tab setting,
						// the list commits the Tab immediately.
						completionContext.SetExpansion(expansion, new Microsoft.VisualStudio.TextManager.Interop.TextSpan { iStartLine = caret.Line, iEndLine = caret.Line, iStartIndex = 0, iEndIndex = caret.Column });
						if (!backend.Engine.Settings.CodeCompletion.RequireExtraTabForSnippets)
							list.CommitWithTab(view);
					}
				}
			}
		}

		private class SnippetItem
		{
			public VsExpansion expansion;
			/// <summary>
			/// A plain keyword item: its expansion has only a shortcut and no path, so it gets no
			/// snippet icon or snippet tooltip.
			/// </summary>
			public SnippetItem(string shortcut)
			{
				expansion = new VsExpansion { shortcut = shortcut };
			}
			public SnippetItem(VsExpansion expansion)
			{
				this.expansion = expansion;
			}
			public override string ToString()
			{
				// The shortcut is the text that OnCommit inserts.
				return expansion.shortcut;
			}
		}

		private class SnippetCompletionList : CompletionSource2
		{
			public SnippetCompletionList(ParseContext backend, int line, int column, List<object> items, ImageList2 images)
				: base(backend, line, column, items, images)
			{

			}

			public override int GetItemImageIndex(int index)
			{
				// Only items whose expansion has a path show the snippet image. The rest use the
				// base image.
				if (index < items.Count && items[index] is SnippetItem && (items[index] as SnippetItem).expansion.path != null)
					return Host.Engine.GetImageIndex(CppEngine2.ImageIndex.Snippet);
				return base.GetItemImageIndex(index);
			}

			public override string GetCompletionEntry(int index, bool selected, out string description, out string tooltip, out EventHandler handler)
			{
				if (index < items.Count && items[index] is SnippetItem)
				{
					var expansion = (items[index] as SnippetItem).expansion;
					if (expansion.path != null)
					{
						description = null;
						tooltip = null;
						handler = null;
						// For snippets, the formatted snippet tooltip becomes the entry text, and
						// the description, tooltip and handler outputs are set to null.
						return Host.Engine.FormatSnippetTooltip(expansion);
					}
				}

				return base.GetCompletionEntry(index, selected, out description, out tooltip, out handler);
			}
		}
	}

	/// <summary>
	/// Opens a file at a default span, used for #include targets.
	/// </summary>
	private class FixedLocationTarget : ParseResult.INavigationTarget
	{
		private readonly string fileName;
		public FixedLocationTarget(string fileName) { this.fileName = fileName; }
		public KeyValuePair<string, SourceSpan> GetVariableValueLocation(ParseResult.NavigationKind kind, IVsTextView view, int line, int column)
		{
			return new KeyValuePair<string, SourceSpan>(fileName, new SourceSpan());
		}
	}

	/// <summary>
	/// Resolves a symbol lookup into a file and span. When it cannot pick one location, it opens a
	/// picker, a symbol list, a reference view or a search window and throws
	/// OperationCanceledException.
	/// </summary>
	public class GoToDefinitionTarget : ParseResult.INavigationTarget
	{
		private readonly SourceFileManager.SymbolEntry[] symbols;
		private ParseContext context;
		private TextPoint position;

		public GoToDefinitionTarget(SourceFileManager.SymbolEntry[] symbols, ParseContext context, TextPoint position)
		{
			this.symbols = symbols;
			this.context = context;
			this.position = position;
		}

		public KeyValuePair<string, SourceSpan> GetVariableValueLocation(ParseResult.NavigationKind kind, IVsTextView view, int line, int column)
		{
			try
			{
				// Every exception from ResolveTarget, including the cancellations used for
				// hand-offs, is logged, reported and rethrown as OperationCanceledException.
				return ResolveTarget(kind);
			}
			catch (Exception ex)
			{
				context.FileManager.ProjectBackendComponent.LogException(ex, "while trying to navigate to a specified location");
				CppEngine2.ReportException(ex, false);
				throw new OperationCanceledException();
			}
		}

		public KeyValuePair<string, SourceSpan> ResolveTarget(ParseResult.NavigationKind kind)
		{
			if (symbols == null || symbols.Length < 1)
				throw new Exception("The selected location does not refer to a C/C++ entity");

			if (kind == ParseResult.NavigationKind.Definition)
			{
				// Stays true only if every symbol has Info.l set or is a macro. With more than one
				// such symbol, all of them are listed.
				var isDeclarationSearch = true;
				foreach (var occurrence in symbols)
				{
					if (occurrence.Info.l == null && occurrence.Info.Kind != SymbolKind.Macro)
					{
						isDeclarationSearch = false;
						break;
					}
				}

				if (symbols.Length > 1 && isDeclarationSearch)
				{ //Show all declarations
					context.Engine.Bindings.ShowSymbols(symbols, context.FileManager);
					throw new OperationCanceledException();
				}

				var selected = SelectSymbol();
				// When selected.Info.l is set on a non-macro, the location from GetLineInfo(l, c)
				// is returned directly.
				if (selected.Info.l != null && selected.Info.Kind != SymbolKind.Macro)
				{
					var pair = context.FileManager.GetLineInfo(selected.Info.l, selected.Info.c);

					if (SymbolUtilities.PathsEqual(selected.Info.l, context.FileName) && position.Line == pair.StartLine && position.Column == pair.StartIndex && selected.Overloads != null)
					{ //We're already in the definition. Jump to declaration.
						// Picks overloads with the 4 bit of a set, leaving out the one at the
						// current file and offset. Only a single such entry is used.
						var locations = (from x in selected.Overloads where ((int)x.a & 4) == 4 && (!SymbolUtilities.PathsEqual(x.b, context.FileName) || x.d != selected.Info.c) select x).ToArray();
						if (locations.Length == 1)
							return new KeyValuePair<string, SourceSpan>(locations[0].b, context.FileManager.GetLineInfo(locations[0].b, locations[0].d));
					}
					return new KeyValuePair<string, SourceSpan>(selected.Info.l, pair);
				}

				if (selected.Info.Kind == SymbolKind.Macro)
				{
					// Macros open a reference view instead of navigating.
					var referenceSearch = ReferenceSearch.CreateForSymbol(context, selected);
					referenceSearch.Start(false);
					context.Engine.Bindings.ShowReferences(context.FileManager, referenceSearch, selected);
					throw new OperationCanceledException();
				}

				if (selected.Info.b())
				{
					if (context.Engine.Settings.Indexing.Search.SearchForDefinitionInMatchingFilesFirst)
					{
						try
						{
							// Candidates are source files whose base name matches the first
							// overload's file. For example, widget.h matches widget.cpp. The
							// current project is searched first, and every project only if it has
							// no match. Paths compare case-insensitively, and each maps to the
							// manager that owns it.
							var candidates = new Dictionary<string, SourceFileManager>(StringComparer.InvariantCultureIgnoreCase);
							if (selected.Overloads != null && selected.Overloads.Length > 0 && (selected.Overloads[0].b != null))
							{
								var baseName = Path.GetFileNameWithoutExtension(selected.Overloads[0].b);
								foreach (var tu in context.FileManager.GetProjectFileNames())
								{
									if (StringComparer.InvariantCultureIgnoreCase.Compare(baseName, Path.GetFileNameWithoutExtension(tu)) == 0 && context.Engine.IsSourceExtension(Path.GetExtension(tu)))
										candidates[tu] = context.FileManager;
								}

								if (candidates.Count == 0)
								{
									foreach (var projectName in context.FileManager.Backend.projectManager.GetProjectPaths())
									{
										if (context.FileManager.Backend.projectManager.GetBackEndForProject(projectName) is SourceFileManager project)
										{
											foreach (var tu in project.GetProjectFileNames())
											{
												if (StringComparer.InvariantCultureIgnoreCase.Compare(baseName, Path.GetFileNameWithoutExtension(tu)) == 0 && context.Engine.IsSourceExtension(Path.GetExtension(tu)))
													candidates[tu] = project;
											}
										}
									}
								}
							}

							if (candidates.Count > 0)
							{ //Some files with matching names were found
								var names = context.QueryRdb(RdbKind.NameTypes, true);
								// uint.MaxValue marks a name type not found. It falls back to 0
								// with a warning.
								uint nameType = uint.MaxValue;
								if (names.Entities != null)
								{
									foreach (var entry in names.Entities)
									{
										if (entry.Value.Id == selected.Info.Id)
										{
											nameType = entry.Key;
											break;
										}
									}
								}

								if (nameType == uint.MaxValue)
								{
									context.Logger.WarningFormat("Could not determine name type for {0}. Search results may be inaccurate.", new object[] { selected.DisplayName });
									nameType = 0;
								}

								context.Logger.InfoFormat("Found {0} TUs with matching names to search for {1}", new object[] { candidates.Count, selected.DisplayName });
								// The first candidate unit that yields a definition wins. Units
								// that are not valid are logged and skipped.
								foreach (var source in candidates)
								{
									context.Logger.InfoFormat("Searching in {0} from {1}...", new object[] { source.Key, source.Value.FilePath });
									var unit = source.Value.ResolveUnit(source.Key, true, default(SourceFile), out bool created);
									if (!unit.IsValid())
										context.Logger.WarningFormat("{0} in {1} is not a TU...", new object[] { source.Key, source.Value.FilePath });
									else
									{
										var definition = source.Value.GetSymbolInfo(unit, selected.Info.Id, nameType);
										if (definition.l != null)
										{
											context.Logger.InfoFormat("Found definition in {0}.", new object[] { source.Key });
											return new KeyValuePair<string, SourceSpan>(definition.l, context.FileManager.GetLineInfo(definition.l, definition.c));
										}
									}
								}

								context.Logger.InfoFormat("No definition of {0} in files with matching names. Performing a full search...", new object[] { selected.DisplayName });
							}
						}
						catch (Exception ex)
						{
							// Any failure of the matching-file search is logged, and the global
							// search below runs instead.
							context.Logger.LogException(ex, "while trying to do a smart go-to-definition");
						}
					}

					var search = new GlobalSymbolSearch(new GlobalSymbolSearch.SearchRequest { options = selected.Info.ToSearchOptions(), language = LanguageKind.Definition }, context.FileManager, context.FileManager.Backend.Settings.Indexing.Search.FindDefinitionScope, selected.Overloads);

					// The global search is polled until GoToDefinitionTimeout. Only a finished
					// search with exactly one result navigates directly. Any other result goes to
					// the search window.
					var progress = search.PollProgress(context.FileManager.Backend.Settings.Indexing.Search.GoToDefinitionTimeout);
					if (progress.IsComplete && progress.Items != null && progress.Items.Count == 1)
						return new KeyValuePair<string, SourceSpan>(progress.Items[0].FileName, context.FileManager.GetLineInfo(progress.Items[0].FileName, progress.Items[0].b));

					context.Engine.Bindings.GoToDefinition(context.FileManager, search, selected.Info);
					throw new OperationCanceledException();
				}
			}
			else if (kind == ParseResult.NavigationKind.References)
			{
				var selected = SelectSymbol();
				if (selected.Info.g())
				{
					// Function-kind symbols use the function-references search, and all others use
					// the plain references search.
					var search = new GlobalSymbolSearch(new GlobalSymbolSearch.SearchRequest { options = selected.Info.ToSearchOptions(), language = selected.IsFunctionKind ? LanguageKind.FunctionReferences : LanguageKind.References }, context.FileManager, context.FileManager.Backend.Settings.Indexing.Search.FindReferencesScope, selected.Overloads);
					context.Engine.Bindings.GoToDefinition(context.FileManager, search, selected.Info);
					throw new OperationCanceledException();
				}
			}

			// Final fallback for a single symbol with one overload: navigate to it. For Definition
			// the status bar says no definition was found.
			if (symbols.Length == 1 && symbols[0].Overloads != null && symbols[0].Overloads.Length == 1)
			{
				if (kind == ParseResult.NavigationKind.Definition)
					context.FileManager.GetService<SVsStatusbar, IVsStatusbar>().SetText("Found no definition for " + symbols[0].Info.k() + ". Navigating to the first declaration.");
				var declaration = symbols[0].Overloads[0];
				return new KeyValuePair<string, SourceSpan>(declaration.b, context.FileManager.GetLineInfo(declaration.b, declaration.d));
			}

			if (kind == ParseResult.NavigationKind.Declaration)
			{
				if (symbols.Length == 1 && symbols[0].Info.l != null)
				{
					var info = symbols[0].Info;
					// The declaration is the one overload whose location differs from Info's l and
					// c. Zero or several such overloads fall through to the symbol list.
					var locations = (from x in symbols[0].Overloads where x.b != info.l || x.d != info.c select x).ToArray();
					if (locations.Length == 1)
					{
						var location = locations[0];
						return new KeyValuePair<string, SourceSpan>(location.b, context.FileManager.GetLineInfo(location.b, location.d));
					}
				}
			}

			context.Engine.Bindings.ShowSymbols(symbols, context.FileManager);
			throw new OperationCanceledException();
		}

		private SourceFileManager.SymbolEntry SelectSymbol()
		{
			// With several symbols, the picker decides. Dismissing it (index -1) cancels the
			// navigation.
			if (symbols.Length == 1)
				return symbols[0];

			var index = SymbolPickerForm.ShowSymbolPicker(symbols, context.FileManager);
			if (index == -1)
				throw new OperationCanceledException();
			return symbols[index];
		}
	}

	private class ErrorCheckHandler : RegionTracker
	{
		private ParseContext context;
		public ErrorCheckHandler(ParseContext context) { this.context = context; }
		public bool a(CompletionContext completionContext, IVsTextView view)
		{
			context.i3(view, completionContext);
			return true;
		}
	}

	private class DataTipResult : ParseResult.IQuickInfoSource
	{
		private string text;
		private SourceSpan span;

		public DataTipResult(string text, SourceSpan span)
		{
			this.text = text;
			this.span = span;
		}

		/// <summary>
		/// Returns the stored text and span whatever view, line and column are passed.
		/// </summary>
		public KeyValuePair<string, SourceSpan> GetVariableSpan(IVsTextView view, int line, int column)
		{
			return new KeyValuePair<string, SourceSpan>(text, span);
		}
	}

	private class BraceScanState
	{
		/// <summary>
		/// Tokenizing state for one file in RemapHighlightSpans. LastLine starts at -1 so the first
		/// line tokenized is 0, and Kind carries lexer state from one line to the next.
		/// </summary>
		public string FileName;
		public string[] Lines;
		public CompletionMode.TokenKind Kind;
		public CompletionMode.LexToken[] Tokens;
		public int LastLine = -1;
	}

	private class MethodTipSource : y2, ParseResult.IMethodTipSource, IDisposable
	{
		private readonly ParseContext context;
		public MethodTipSource(ArgumentHintInfo tip, string text, int line, int column, ParseContext context)
			: base(tip, text, line, column)
		{
			this.context = context;
		}

		/// <summary>
		/// Builds a new array on each read, one DeclarationInfo for each overload, and parses doc
		/// comments only when the verbosity level is not zero.
		/// </summary>
		public DeclarationInfo[] Overloads
		{
			get
			{
				if (this.b == null)
					return null;

				var result = new DeclarationInfo[this.b.Length];

				for (int i = 0; i < this.b.Length; i++)
				{
					DocCommentParser.ParsedComment comment = null;
					string description = null;

					if (context.Engine.Settings.ArgumentHints.CommentVerbosityLevel != 0)
					{
						try
						{
							using (context.Logger.BeginOperation("Parsing function comments for " + this.b[i].Name, new object[0]))
							{
								comment = DocCommentParser.Parse(this.b[i].Comment);
								if (comment != null)
									switch (context.Engine.Settings.ArgumentHints.CommentVerbosityLevel)
									{
										// Brief uses the summary, Extended joins the summary and
										// remarks with a blank line and trims the result, and Full
										// uses the whole comment text.
										case CppLanguageService.CppLanguageServiceSettings.CommentVerbosityLevel.Brief: description = comment.Summary; break;
										case CppLanguageService.CppLanguageServiceSettings.CommentVerbosityLevel.Extended:
											description = (comment.Summary + "\n\n" + comment.Remarks).Trim(); break;
										case CppLanguageService.CppLanguageServiceSettings.CommentVerbosityLevel.Full: description = comment.FullText; break;

									}
							}
						}
						catch (Exception ex)
						{
							// A parse failure is logged, and the overload is still listed without
							// a description.
							context.Logger.LogException(ex, "while trying to parse function comments for " + this.b[i].Name);
						}
					}

					result[i] = new DeclarationInfo
					{
						Title = string.Join(" ", new string[] { this.b[i].ReturnType, this.b[i].Name }),
						Version = this.b[i].Version,
						Parts = new DeclarationInfo.DeclarationPart[this.b[i].Parameters.Length],
						Language = description,
					};

					for (int j = 0; j < this.b[i].Parameters.Length; j++)
					{
						result[i].Parts[j] = new DeclarationInfo.DeclarationPart { Display = this.b[i].Parameters[j].Name, Prefix = this.b[i].Parameters[j].Display };
						if (comment != null && comment.Parameters != null && this.b[i].Parameters[j].Name != null)
							comment.Parameters.TryGetValue(this.b[i].Parameters[j].Name, out result[i].Parts[j].Suffix);
					}
				}

				return result;
			}
		}

		public int OverloadCount
		{
			get { return this.c(); }
		}

		public bool TrySetCurrentParameter(int line, int column, string text)
		{
			try
			{
				// Any exception while updating the current parameter is reported as false.
				return base.a(line, column, text, (string)null, new CompletionMode((string)null));
			}
			catch
			{
				return false;
			}
		}
		public void Dispose() { }


		public ParseResult.ArgumentHint ArgumentSpan
		{
			get
			{
				return new ParseResult.ArgumentHint
				{
					Start = new TextPoint(this.j.StartLine - 1, this.j.StartColumn - 1),
					Open = this.g == r1.Template ? '<' : '(',
					Close = this.g == r1.Template ? '>' : ')'
				};
			}
		}
	}

	/// <summary>
	/// Reads the expression that ends at an identifier from tokens given in reverse source order.
	/// It builds member, index and call parts and reverses them back into source order.
	/// </summary>
	internal static class ExpressionScanner
	{
		/// <summary>
		/// An identifier followed, in reverse order, by ".", "-&gt;" or "::" becomes a Member part
		/// with the operator put in front and its start moved to the operator. Brackets ")" or "]"
		/// read back to their matching opener. Any other token returns a default part, whose Kind
		/// is None2. Running out of tokens inside a bracket sets finished and also returns a
		/// default part.
		/// </summary>
		private static ExpressionToken ReadToken(PreprocessorHelper.LineTokenizer tokenizer, IEnumerator<PreprocessorHelper.TokenLocation> tokens, out bool finished)
		{
			if (tokens.Current.Token.Kind == CompletionMode.TokenKind.Identifier)
			{
				var token = new ExpressionToken() { Start = tokens.Current.Start, End = tokens.Current.End, Text = tokenizer.GetTokenText(tokens.Current), Kind = ExpressionTokenKind.Name };

				finished = !tokens.MoveNext();
				if (!finished && tokens.Current.Token.Kind == CompletionMode.TokenKind.Operator)
				{
					var op = tokenizer.GetTokenText(tokens.Current);
					if (op == "." || op == "->" || op == "::")
					{
						token.Text = op + token.Text;
						token.Start = tokens.Current.Start;
						finished = !tokens.MoveNext();
						token.Kind = ExpressionTokenKind.Member;
					}
				}

				return token;
			}

			if (tokens.Current.Token.Kind == CompletionMode.TokenKind.Bracket)
			{
				var closing = tokenizer.GetTokenText(tokens.Current);
				string opening;
				ExpressionTokenKind kind;
				if (closing == "]")
				{
					opening = "[";
					kind = ExpressionTokenKind.Index;
				}
				else if (closing == ")")
				{
					opening = "(";
					kind = ExpressionTokenKind.Call;
				}
				else
				{
					finished = false;
					return new ExpressionToken();
				}

				// The part's End is the closing bracket's start, and its Start is the opening
				// bracket's start.
				var end = tokens.Current.Start;
				StringBuilder text = new StringBuilder(closing);
				int depth = 0;
				var afterParenthesis = false;
				var containsIdentifier = false;
				while (true)
				{
					if (!tokens.MoveNext())
					{
						finished = true;
						return new ExpressionToken();
					}
					// Marks a call inside the brackets: an identifier met right after "(" in
					// reverse order is the name in front of that "(", as in a[f(x)]. The outer "("
					// of a Call part ends the loop first, so it is not counted.
					if (afterParenthesis && tokens.Current.Token.Kind == CompletionMode.TokenKind.Identifier)
						containsIdentifier = true;

					var part = tokenizer.GetTokenText(tokens.Current);
					afterParenthesis = part == "(";
					if (part.Length > 0)
					{
						// A space is inserted between two word-like pieces, so "(unsigned int)"
						// stays readable and is not joined into one word.
						if (IsIdentifierChar(part[part.Length - 1]) && text.Length > 0 && IsIdentifierChar(text[0]))
							text.Insert(0, part + " ");
						else
							text.Insert(0, part);
					}

					if (part == closing)
						depth++;
					else if (part == opening)
					{
						if (depth == 0)
							break;
						depth--;
					}
				}

				var start = tokens.Current.Start;
				finished = !tokens.MoveNext();
				return new ExpressionToken() { Text = text.ToString(), Start = start, End = end, Kind = kind, ContainsIdentifier = containsIdentifier };
			}

			finished = false;
			return new ExpressionToken();
		}

		/// <summary>
		/// Skips tokens until the first identifier, then reads parts while they are Member or
		/// Index. Example: obj-&gt;items[2].name gives obj, -&gt;items, [2], .name, joined as
		/// obj-&gt;items[2].name. A Call or Name part ends the chain after it is added. Returns
		/// null when there is no identifier or no part.
		/// </summary>
		public static ExpressionChain ReadExpression(PreprocessorHelper.LineTokenizer tokenizer, IEnumerable<PreprocessorHelper.TokenLocation> tokens)
		{
			bool finished;

			using (var enumerator = tokens.GetEnumerator())
			{
				finished = false;
				while (enumerator.MoveNext())
				{
					if (enumerator.Current.Token.Kind != CompletionMode.TokenKind.Identifier)
						continue;

					var parts = new List<ExpressionToken>();
					while (!finished)
					{
						var part = ReadToken(tokenizer, enumerator, out finished);
						if (part.Kind == ExpressionTokenKind.None2)
							break;
						parts.Add(part);
						if (part.Kind != ExpressionTokenKind.Member && part.Kind != ExpressionTokenKind.Index)
							break;
					}
					parts.Reverse();
					if (parts.Count > 0)
						return new ExpressionChain() { Tokens = parts.ToArray() };
					break;
				}

				return null;
			}
		}

		public struct ExpressionToken
		{
			public ExpressionTokenKind Kind;
			public TextPoint Start;
			public TextPoint End;
			public string Text;
			public bool ContainsIdentifier;
		}

		public class ExpressionChain
		{
			public ExpressionToken[] Tokens;

			/// <summary>
			/// Returns null if any part has no text, or if rejectCalls is set and a part contains a
			/// call.
			/// </summary>
			public string JoinText(bool rejectCalls = true)
			{
				if (Tokens == null)
					return null;
				var text = new StringBuilder();
				foreach (var token in Tokens)
				{
					if (token.Text == null || (token.ContainsIdentifier && rejectCalls))
						return null;
					text.Append(token.Text);
				}
				return text.ToString();
			}

			public ReferenceQuery GetSpan()
			{
				// An empty chain gives an undefined span. Otherwise the span runs from the first
				// part's start to the last part's end.
				if (Tokens.Length == 0)
					return new ReferenceQuery(TextPoint.Undefined, TextPoint.Undefined);

				var start = Tokens[0].Start;
				var end = Tokens[Tokens.Length - 1].End;
				return new ReferenceQuery(start, end);
			}

			public override string ToString()
			{
				return JoinText(false);
			}
		}

		/// <summary>
		/// None2 is the default value, which ReadToken's default parts carry to signal no usable
		/// token.
		/// </summary>
		public enum ExpressionTokenKind { None2 = 0, Name = 1, Call = 2, Member = 3, Index = 4 }
	}
}
