using System.Collections.Generic;

/// <summary>
/// Turns C/C++ text into a stream of tokens that carry their text, their line and the blanks
/// before them, for the code that re-reads signatures and statements (SignatureTemplate,
/// CodeFormatter, StatementIndenter). Lines are lexed by CompletionMode, the lexer state carried
/// from line to line.
/// </summary>
public class SourceTokens
{
	readonly CompletionMode m_Lexer;

	/// <summary>
	/// keywordText: the engine's keyword text for the lexer, or null for the language's own
	/// keywords only.
	/// </summary>
	public SourceTokens(string keywordText)
	{
		m_Lexer = new CompletionMode(keywordText);
	}

	/// <summary>
	/// The lexer the lines are tokenized with.
	/// </summary>
	public CompletionMode h()
	{
		return m_Lexer;
	}

	/// <summary>
	/// Lexes the lines of text from firstLine through lastLine (C++ keywords), the state carried
	/// from the start of the text. Lines that begin with a directive are also added to
	/// directiveLines when it is given.
	/// </summary>
	public IEnumerable<KeyValuePair<LineEntry, CompletionMode.LexToken[]>> j(string text, List<LineEntry> directiveLines, int firstLine, int lastLine)
	{
		string[] lines = text.Split('\n');
		CompletionMode.TokenKind state = CompletionMode.TokenKind.Normal;

		for (int line = 0; line < lines.Length && line <= lastLine; line++)
		{
			string lineText = lines[line].TrimEnd('\r');
			CompletionMode.LexToken[] tokens = m_Lexer.Tokenize(lineText, ref state, true);
			if (line < firstLine)
				continue;

			LineEntry entry = new LineEntry { a = line, d = lineText, b = state != CompletionMode.TokenKind.Normal };
			if (directiveLines != null && tokens.Length > 0 && tokens[0].Kind == CompletionMode.TokenKind.Directive)
				directiveLines.Add(entry);

			yield return new KeyValuePair<LineEntry, CompletionMode.LexToken[]>(entry, tokens);
		}
	}

	/// <summary>
	/// The tokens of lexed lines in order. Comments are left out when skipComments is set, and the
	/// lines of preprocessor directives when skipDirectives is set.
	/// </summary>
	public IEnumerable<SourceToken> f(IEnumerable<KeyValuePair<LineEntry, CompletionMode.LexToken[]>> lines, bool skipComments, bool skipDirectives)
	{
		bool any = false;
		bool inDirective = false;

		foreach (KeyValuePair<LineEntry, CompletionMode.LexToken[]> line in lines)
		{
			LineEntry entry = line.Key;
			CompletionMode.LexToken[] tokens = line.Value ?? new CompletionMode.LexToken[0];
			string text = entry.d ?? "";

			// A directive continued with a backslash keeps the following lines in the directive.
			bool directiveLine = inDirective || (tokens.Length > 0 && tokens[0].Kind == CompletionMode.TokenKind.Directive);
			inDirective = directiveLine && tokens.Length > 0 && text.TrimEnd().EndsWith("\\");
			if (skipDirectives && directiveLine)
				continue;

			int previousEnd = -1;
			foreach (CompletionMode.LexToken token in tokens)
			{
				if (skipComments && token.Kind == CompletionMode.TokenKind.Comment)
					continue;

				string separator;
				if (previousEnd >= 0)
					separator = text.Substring(previousEnd, token.Start - previousEnd);
				else
				{
					// The first token of a line is preceded by the line's indentation; a token
					// that follows others on an earlier line is kept apart from them.
					separator = text.Substring(0, token.Start);
					if (separator.Length == 0 && any)
						separator = " ";
				}

				yield return new SourceToken { b = text.Substring(token.Start, token.GetLength()), c = token, e = entry, f = separator, a = previousEnd < 0 };
				previousEnd = token.End;
				any = true;
			}
		}
	}

	/// <summary>
	/// One line as lexed: its number (a), its text (d) and whether it continues into the next (b).
	/// </summary>
	public class LineEntry
	{
		public int a;
		public bool b;
		public string d;
	}

	/// <summary>
	/// One token: its text (b), the lexer token (c), its line (e), the blanks before it (f), and
	/// whether it is the first token of its line (a). The default value is no token (g()).
	/// </summary>
	public struct SourceToken
	{
		public bool a;
		public string b;
		public CompletionMode.LexToken c;
		public LineEntry e;
		public string f;

		public bool g()
		{
			return b != null;
		}

		public override string ToString()
		{
			return b;
		}
	}
}
