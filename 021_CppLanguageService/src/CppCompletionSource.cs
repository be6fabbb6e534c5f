/*
 * Tokenizes one line of C or C++ text and turns each token into a colored span carrying editor
 * flags: completion triggers, word boundaries, bracket and parameter-separator marks. Lexer state
 * between lines travels in the Kind integer, with the token kind in the bits from 24 up and bit 0
 * set when the line is inactive. Whether a buffer is C or C++ is decided from its file extension
 * and cached per buffer under a lock. When a parse context is supplied, semantic symbol kinds
 * refine each span's token type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

internal class CppCompletionSource : ISource, IScanner
{
	/// <summary>
	/// Lexer built from the engine's list text and shared by every tokenizing method.
	/// </summary>
	readonly CompletionMode m_Lexer;
	readonly CppEngine2 m_Service;
	public readonly IEnumerable<string> Directives;
	/// <summary>
	/// Last buffer whose language was determined; read and written together with m_IsCpp only under
	/// m_SyncFieldAccess.
	/// </summary>
	IVsTextLines m_LastParsedTextLines;
	bool m_IsCpp;
	object m_SyncFieldAccess = new object();

	/// <summary>
	/// Keeps every line of the list text that starts with '#' as a directive, except "#not_keyword"
	/// and "#defined"; a null list yields no directives.
	/// </summary>
	public CppCompletionSource(CppEngine2 serv)
	{
		m_Service = serv;
		string begin_file = serv.FetchListText();

		List<string> tempMacros = new List<string>();
		if (begin_file != null)
		{
			foreach (String line in begin_file.Split('\n'))
			{
				if (line == "#not_keyword")
					continue;
				else if (line == "#defined" || !line.StartsWith("#"))
					continue;

				tempMacros.Add(line);
			}
		}

		Directives = tempMacros;
		m_Lexer = new CompletionMode(begin_file);
	}

	/// <summary>
	/// The token kind lives in the bits from 24 up, so the low flag bit written by
	/// GetCompletionItems is dropped.
	/// </summary>
	internal static CompletionMode.TokenKind GetTokenKind(int state)
	{
		return (CompletionMode.TokenKind)(state >> 24);
	}

	/// <summary>
	/// Starts from the default state, so constructs carried over from earlier lines are not seen.
	/// </summary>
	public CompletionMode.LexToken[] TokenizeText(string text, bool isCpp = true)
	{
		CompletionMode.TokenKind state = CompletionMode.TokenKind.Default;
		return m_Lexer.Tokenize(text, ref state, isCpp);
	}

	public CompletionMode.LexToken[] TokenizeWithState(string text, ref CompletionMode.TokenKind state, bool isCpp = true)
	{
		return m_Lexer.Tokenize(text, ref state, isCpp);
	}

	/// <summary>
	/// Produces spans for one line; startLine is -1 when no line number is known, which disables
	/// the inactive-line check.
	/// </summary>
	public IEnumerable<TokenSpan> GetCompletionItems(IVsTextLines view, int startLine, string text, ref int Kind, ITextViewFilter authentication)
	{
		ParseContext auth = authentication as ParseContext;

		bool isCpp;
		lock (m_SyncFieldAccess)
		{
			// The language is recomputed only when the buffer changes: .h follows the parse
			// context's setting when one exists, .c is C, and anything else, including .h without
			// a context, is C++; extensions compare case-insensitively.
			if (view != m_LastParsedTextLines)
			{
				m_LastParsedTextLines = view;
				string filePath = m_Service.HostServices.GetFilePath(view);

				if (filePath != null && StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetExtension(filePath), ".h") == 0
					&& auth != null)
					m_IsCpp = auth.IsCpp;
				else if (filePath != null && StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetExtension(filePath), ".c") == 0)
					m_IsCpp = false;
				else
					m_IsCpp = true;
			}

			isCpp = m_IsCpp;
		}

		bool enforceStructDefn = false;
		if (auth != null && startLine != -1)
		{
			// Every span of an inactive line is later given token type 5.
			enforceStructDefn = auth.IsLineInactive(startLine);
		}

		CompletionMode.TokenKind state = GetTokenKind(Kind);
		CompletionMode.LexToken[] syms = m_Lexer.Tokenize(text, ref state, isCpp);
		bool suggestNames = m_Service.Settings.CodeCompletion.SuggestNamesWhileTyping;
		bool highlightReferences = m_Service.Settings.BracketHighlight.HighlightSameVariableReferences;

		bool isIfDirective = false;
		// A first directive token ending in "if", as in "#if" or "#elif", makes a later "defined"
		// identifier color as a keyword.
		if (syms != null && syms.Length != 0 && syms[0].Kind == CompletionMode.TokenKind.Directive)
		{
			try
			{
				if (text.Substring(syms[0].Start, syms[0].GetLength()).EndsWith("if"))
					isIfDirective = true;
			}
			catch { }
		}

		List<TokenSpan> myList = new List<TokenSpan>(syms.Length);
		bool isConditionalOperator = false;
		for (int i = 0; i < syms.Length; i++)
		{
			TokenSpan cur = new TokenSpan();
			cur.Start = syms[i].Start;
			// Lexer ends are exclusive while span ends are inclusive, so a token with Start 4 and
			// End 7 becomes span 4 to 6.
			cur.End = syms[i].End - 1;
			cur.State = ((int)syms[i].Kind) << 24;

			// Overwritten each iteration, so after the loop it tells only whether the last token
			// was a single '='.
			isConditionalOperator = (syms[i].Kind == CompletionMode.TokenKind.Operator &&
				syms[i].GetLength() == 1 && cur.Start < text.Length && text[cur.Start] == '=');

			bool hasColor = false;
			switch (syms[i].Kind)
			{
				case CompletionMode.TokenKind.Comment:
					cur.Color = ColorType.Comment;
					cur.TokenType = 3;
					hasColor = true;
					break;

				case CompletionMode.TokenKind.String:
				case CompletionMode.TokenKind.Character:
					cur.Color = ColorType.String;
					cur.TokenType = 4;
					hasColor = true;
					break;

				case CompletionMode.TokenKind.IncludePath:
					cur.Color = ColorType.String;
					cur.TokenType = 4;
					hasColor = true;
					// A single quote, slash, angle bracket or backslash, or one of the pairs
					// below, triggers include-path completion.
					if (syms[i].GetLength() == 1)
					{
						switch (text[syms[i].Start])
						{
							case '"':
							case '/':
							case '<':
							case '>':
							case '\\':
								cur.Flags |= ColorCategory.TriggerCompletion;
								break;
						}
					}
					else if (syms[i].GetLength() == 2)
					{
						string pair = text.Substring(syms[i].Start, 2);
						if (pair == "<>" || pair == "\"\"" || pair == "/\"" || pair == "/>")
							cur.Flags |= ColorCategory.TriggerCompletion;
					}
					break;

				case CompletionMode.TokenKind.Keyword:
					cur.Color = ColorType.Keyword;
					cur.TokenType = 2;
					hasColor = true;
					try
					{
						string First = text.Substring(syms[i].Start, syms[i].GetLength());
						// Control-flow keywords mark word boundaries.
						if (First == "break" || First == "continue" || First == "for" || First == "do" ||
							First == "while" || First == "if" || First == "else" || First == "switch" ||
							First == "case" || First == "default")
							cur.Flags |= ColorCategory.WordBoundary;
					}
					catch { }
					break;

				case CompletionMode.TokenKind.Directive:
					cur.Color = ColorType.Keyword;
					cur.TokenType = 2;
					hasColor = true;
					cur.Flags |= ColorCategory.TriggerCompletion;
					try
					{
						if (PreprocessorHelper.ClassifyDirective(text.Substring(syms[i].Start, syms[i].GetLength())) != 0)
							cur.Flags |= ColorCategory.WordBoundary;
					}
					catch { }
					break;

				case CompletionMode.TokenKind.Bracket:
					cur.Flags |= ColorCategory.WordBoundary;
					try
					{
						string cc = text.Substring(syms[i].Start, syms[i].GetLength());
						// Opening brackets trigger completion only when name suggestion is on;
						// every bracket marks a boundary.
						if (cc == "(" || cc == "<")
						{
							if (suggestNames)
								cur.Flags |= ColorCategory.TriggerCompletion;
							cur.Flags |= ColorCategory.OpenBracket;
						}
						else if (cc == ")")
							cur.Flags |= ColorCategory.CloseBracket;
					}
					catch
					{

					}
					break;

				case CompletionMode.TokenKind.Operator:
					try
					{
						string cc = text.Substring(syms[i].Start, syms[i].GetLength());
						if (cc == "." || cc == "->" || cc == "::")
							cur.Flags |= ColorCategory.TriggerCompletion;
						else if (cc == ",")
							cur.Flags |= ColorCategory.ParameterSeparator;
					}
					catch
					{

					}
					break;

				case CompletionMode.TokenKind.Identifier:
				case CompletionMode.TokenKind.MacroIdentifier:
					if (suggestNames)
					{
						bool isDeclaration = false;
						// After class, enum, struct, union, typedef or namespace in C++ (or with
						// no context) the identifier is being declared, so it does not trigger
						// completion; neither does one starting with a digit.
						if (i > 0 && syms[i - 1].Kind == CompletionMode.TokenKind.Keyword)
						{
							string First = text.Substring(syms[i - 1].Start, syms[i - 1].GetLength());
							if (auth == null || auth.IsCpp)
							{
								if (First == "class" || First == "enum" || First == "struct" ||
									First == "union" || First == "typedef" || First == "namespace")
									isDeclaration = true;
							}
						}

						if (text[syms[i].Start] >= '0' && text[syms[i].Start] <= '9')
							isDeclaration = true;

						if (!isDeclaration)
							cur.Flags |= ColorCategory.TriggerCompletion;
					}

					if (highlightReferences)
						cur.Flags |= ColorCategory.WordBoundary;

					if (isIfDirective)
					{
						try
						{
							if (text.Substring(syms[i].Start, syms[i].GetLength()) == "defined")
							{
								cur.Color = ColorType.Keyword;
								cur.TokenType = 2;
								hasColor = true;
							}
						}
						catch
						{
						}
					}
					break;
			}

			// Tokens not colored above, including brackets and operators, default to identifiers.
			if (!hasColor)
			{
				cur.Color = ColorType.Identifier;
				cur.TokenType = 1;
			}

			// A boundary token also marks the character before it: the previous span is flagged
			// when it ends there, otherwise a one-character marker is inserted; if the previous
			// span ends at 1 and "(" starts at 3, a marker is added at 2.
			if ((cur.Flags & ColorCategory.WordBoundary) != 0 && cur.Start > 0)
			{
				if (myList.Count == 0 || myList[myList.Count - 1].End != cur.Start - 1)
				{
					TokenSpan marker = new TokenSpan();
					marker.Start = marker.End = cur.Start - 1;
					marker.State = 0;
					marker.Flags = ColorCategory.WordBoundary;
					myList.Add(marker);
				}
				else
				{
					TokenSpan previous = myList[myList.Count - 1];
					previous.Flags |= ColorCategory.WordBoundary;
					myList[myList.Count - 1] = previous;
				}
			}

			// Without a context the default SymbolInfo has kind 0 and semantic refinement is
			// skipped.
			SymbolInfo symbol = auth != null ? auth.GetSymbolAt(new TextPoint(startLine, cur.Start)) : default(SymbolInfo);
			if (symbol.Kind != 0)
			{
				ApplySymbolKind(syms[i].Kind, ref cur, symbol.Kind);
				// An operator span on '<' or '>' is widened over repeated copies of the same
				// character, so "<<" becomes one span, and lexer tokens now inside it are skipped.
				if (cur.TokenType == 15 && cur.Start < text.Length && (text[cur.Start] == '<' || text[cur.Start] == '>'))
				{
					while (cur.End + 1 < text.Length && text[cur.End + 1] == text[cur.Start])
					{
						cur.End++;
						cur.State = (int)CompletionMode.TokenKind.Operator << 24;
					}

					while (i + 1 < syms.Length && syms[i + 1].Start <= cur.End)
						i++;
				}
			}

			if (enforceStructDefn)
				cur.TokenType = 5;

			myList.Add(cur);
		}

		// Writes the state back for the next line, with bit 0 recording that this line was
		// inactive.
		Kind = (int)state << 24 | (enforceStructDefn ? 1 : 0);

		bool addTrailing = false;
		// When text follows the last token, a trailing trigger span is added after a final '=' or
		// after the keywords new or override.
		if (suggestNames && syms.Length != 0 && text.Length > syms[syms.Length - 1].End)
		{
			if (isConditionalOperator)
				addTrailing = true;
			else if (syms[syms.Length - 1].Kind == CompletionMode.TokenKind.Keyword)
			{
				string last = text.Substring(syms[syms.Length - 1].Start, syms[syms.Length - 1].GetLength());
				if (last == "new" || last == "override")
					addTrailing = true;
			}
		}

		if (addTrailing)
			myList.Add(new TokenSpan() { Start = syms[syms.Length - 1].End, End = text.Length - 1, Flags = ColorCategory.TriggerCompletion });

		return myList;
	}

	/// <summary>
	/// Identifier spans get a token type per semantic kind, from 6 to 24 with 15 skipped; operator
	/// and bracket spans with any symbol get 15; other tokens and unlisted kinds keep their type.
	/// </summary>
	void ApplySymbolKind(CompletionMode.TokenKind kind, ref TokenSpan span, SymbolKind symbolKind)
	{
		if (kind == CompletionMode.TokenKind.Identifier || kind == CompletionMode.TokenKind.MacroIdentifier)
		{
			switch (symbolKind)
			{
				case SymbolKind.TemplateParameter:
					span.TokenType = 6;
					break;
				case SymbolKind.EnumValue:
					span.TokenType = 7;
					break;
				case SymbolKind.Field:
					span.TokenType = 8;
					break;
				case SymbolKind.TemplateNonTypeParameter:
					span.TokenType = 9;
					break;
				case SymbolKind.Method:
					span.TokenType = 10;
					break;
				case SymbolKind.StaticMethod:
					span.TokenType = 11;
					break;
				case SymbolKind.Variable:
					span.TokenType = 12;
					break;
				case SymbolKind.Macro:
					span.TokenType = 13;
					break;
				case SymbolKind.Function:
				case SymbolKind.Operator:
				case SymbolKind.ConversionOperator:
				case SymbolKind.FunctionTemplate:
					span.TokenType = 14;
					break;
				case SymbolKind.Namespace:
					span.TokenType = 16;
					break;
				case SymbolKind.Parameter:
					span.TokenType = 17;
					break;
				case SymbolKind.GlobalVariable:
					span.TokenType = 18;
					break;
				case SymbolKind.Constructor:
				case SymbolKind.Destructor:
					span.TokenType = 19;
					break;
				case SymbolKind.Class:
					span.TokenType = 20;
					break;
				case SymbolKind.StaticField:
					span.TokenType = 21;
					break;
				case SymbolKind.VirtualMethod:
					span.TokenType = 22;
					break;
				case SymbolKind.Struct:
					span.TokenType = 23;
					break;
				case SymbolKind.LocalVariable:
					span.TokenType = 24;
					break;
			}
		}
		else if (kind == CompletionMode.TokenKind.Operator || kind == CompletionMode.TokenKind.Bracket)
		{
			span.TokenType = 15;
		}
	}

	/// <summary>
	/// Classifies without a line number, so the inactive-line check is skipped.
	/// </summary>
	public IEnumerable<TokenSpan> ClassifySpans(IVsTextLines view, string text, ref int Kind, ITextViewFilter authentication)
	{
		return GetCompletionItems(view, -1, text, ref Kind, authentication);
	}
}
