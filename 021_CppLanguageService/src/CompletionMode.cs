using System;
using System.Collections.Generic;

/// <summary>
/// The C/C++ line lexer of the editor. It splits one line into tokens (comments, strings and
/// characters, numbers and identifiers, keywords, preprocessor directives and #include paths,
/// brackets and operators); the state passed by reference carries a block comment or a continued
/// string or directive from one line into the next. Keywords are those of C (and C++ when asked
/// for) and the words of the engine's keyword text, one per line after a one-character prefix;
/// lines starting with '#' name directives.
/// </summary>
public class CompletionMode
{
	public enum TokenKind
	{
		Normal = 0,
		Default = Normal,
		Comment,
		String,
		StringLiteral = String,
		Character,
		CharLiteral = Character,
		Keyword,
		Identifier,
		MacroIdentifier,
		TypeName,
		Directive,
		Preprocessor = Directive,
		IncludePath,
		Include = IncludePath,
		IncludeFile = IncludePath,
		Bracket,
		Operator,
		/// <summary>
		/// Line state: the line ended inside a directive continued with a backslash.
		/// </summary>
		DirectiveLine,
		None,
		Expression,
		// Kinds of the definitions QueryDefinitions returns.
		kindFunctionDefinition,
		kindFunctionPrototype,
		kindVariableDefinition,
		kindVariableDeclaration,
		kindDefineMacro,
	}

	/// <summary>
	/// Where a name is defined or declared.
	/// </summary>
	public struct Definition
	{
		public TokenKind kind;
		public string fileName;
		public int lineInFile;
	}

	/// <summary>
	/// One token of a line: its kind and its columns, End exclusive.
	/// </summary>
	public struct LexToken
	{
		public TokenKind Kind;
		public int Start;
		public int End;

		public int GetLength()
		{
			return End - Start;
		}

		public override string ToString()
		{
			return string.Format("{0} [{1}, {2})", Kind, Start, End);
		}
	}

	static readonly string[] CKeywords = {
		"auto", "break", "case", "char", "const", "continue", "default", "do", "double", "else", "enum", "extern",
		"float", "for", "goto", "if", "inline", "int", "long", "register", "restrict", "return", "short", "signed",
		"sizeof", "static", "struct", "switch", "typedef", "union", "unsigned", "void", "volatile", "while",
		"_Bool", "_Complex", "_Alignas", "_Alignof", "_Atomic", "_Generic", "_Noreturn", "_Static_assert", "_Thread_local",
	};

	static readonly string[] CppKeywords = {
		"alignas", "alignof", "and", "and_eq", "asm", "bitand", "bitor", "bool", "catch", "char16_t", "char32_t",
		"class", "compl", "constexpr", "const_cast", "decltype", "delete", "dynamic_cast", "explicit", "export",
		"false", "final", "friend", "mutable", "namespace", "new", "noexcept", "not", "not_eq", "nullptr", "operator",
		"or", "or_eq", "override", "private", "protected", "public", "reinterpret_cast", "static_assert", "static_cast",
		"template", "this", "thread_local", "throw", "true", "try", "typeid", "typename", "using", "virtual", "wchar_t",
		"xor", "xor_eq",
	};

	static readonly string[] Operators = {
		"->*", "...", "::", "->", "++", "--", "<=", ">=", "==", "!=", "&&", "||", "+=", "-=",
		"*=", "/=", "%=", "&=", "|=", "^=", ".*", "##",
	};

	readonly HashSet<string> m_CKeywords = new HashSet<string>(CKeywords);
	readonly HashSet<string> m_CppKeywords = new HashSet<string>(CppKeywords);

	public CompletionMode(string keywordText)
	{
		if (keywordText == null)
			return;

		foreach (string line in keywordText.Split('\n'))
		{
			string word = line.Trim();
			if (word.Length < 2 || word[0] == '#')
				continue;

			m_CKeywords.Add(word.Substring(1));
		}
	}

	public static bool IsIdentifierChar(char ch)
	{
		return char.IsLetterOrDigit(ch) || ch == '_' || ch == '$';
	}

	/// <summary>
	/// True for the brackets that open a pair, angle brackets included: a search for the partner
	/// of such a bracket runs forward.
	/// </summary>
	public static bool IsOpeningBracket(char ch)
	{
		return ch == '(' || ch == '[' || ch == '{' || ch == '<';
	}

	/// <summary>
	/// The other bracket of the pair (the character itself when it is no bracket).
	/// </summary>
	public static char GetMatchingBracket(char ch)
	{
		int index = Brackets.IndexOf(ch);
		if (index < 0)
			return ch;

		return Brackets[index ^ 1];
	}

	/// <summary>
	/// True when the two characters are the two brackets of one pair, in either order.
	/// </summary>
	public static bool IsMatchingPair(char a, char b)
	{
		return a != b && GetMatchingBracket(a) == b;
	}

	const string Brackets = "()[]{}<>";

	bool IsKeyword(string word, bool isCpp)
	{
		return m_CKeywords.Contains(word) || (isCpp && m_CppKeywords.Contains(word));
	}

	/// <summary>
	/// The places that define or declare name, as seen from the given line (passed in and out
	/// through line). The lexer sees single lines and keeps no symbol table, so it knows no
	/// definition sites: it returns none and leaves the line as it is.
	/// </summary>
	public Definition[] QueryDefinitions(string name, ref TokenKind line, bool expandIncludes)
	{
		return new Definition[0];
	}

	public LexToken[] Tokenize(string text, ref TokenKind state, bool isCpp)
	{
		List<LexToken> tokens = new List<LexToken>();
		if (text == null)
			return tokens.ToArray();

		int length = text.Length;
		while (length > 0 && (text[length - 1] == '\r' || text[length - 1] == '\n'))
			length--;

		int pos = 0;
		bool inDirective = state == TokenKind.DirectiveLine;
		bool afterInclude = false;
		TokenKind nextState = TokenKind.Normal;

		// A construct left open on the previous line continues first.
		if (state == TokenKind.Comment)
		{
			int end = text.IndexOf("*/", 0, length, StringComparison.Ordinal);
			pos = end < 0 ? length : end + 2;
			tokens.Add(new LexToken { Kind = TokenKind.Comment, Start = 0, End = pos });
			if (end < 0)
				nextState = TokenKind.Comment;
		}
		else if (state == TokenKind.String || state == TokenKind.Character)
		{
			pos = ScanQuoted(text, length, 0, state == TokenKind.String ? '"' : '\'', out bool open);
			tokens.Add(new LexToken { Kind = state, Start = 0, End = pos });
			if (open)
				nextState = state;
		}

		while (pos < length && nextState == TokenKind.Normal)
		{
			char ch = text[pos];
			int start = pos;

			if (ch == ' ' || ch == '\t' || ch == '\f' || ch == '\v')
			{
				pos++;
				continue;
			}

			if (ch == '/' && pos + 1 < length && text[pos + 1] == '/')
			{
				tokens.Add(new LexToken { Kind = TokenKind.Comment, Start = start, End = length });
				pos = length;
				break;
			}

			if (ch == '/' && pos + 1 < length && text[pos + 1] == '*')
			{
				int end = text.IndexOf("*/", pos + 2, length - pos - 2, StringComparison.Ordinal);
				pos = end < 0 ? length : end + 2;
				tokens.Add(new LexToken { Kind = TokenKind.Comment, Start = start, End = pos });
				if (end < 0)
					nextState = TokenKind.Comment;
				continue;
			}

			if (ch == '#' && !inDirective && IsLineStart(tokens))
			{
				pos++;
				while (pos < length && (text[pos] == ' ' || text[pos] == '\t'))
					pos++;
				while (pos < length && IsIdentifierChar(text[pos]))
					pos++;
				tokens.Add(new LexToken { Kind = TokenKind.Directive, Start = start, End = pos });
				inDirective = true;
				string name = text.Substring(start + 1, pos - start - 1).Trim();
				afterInclude = name == "include" || name == "include_next" || name == "import";
				continue;
			}

			if (afterInclude && (ch == '<' || ch == '"'))
			{
				char close = ch == '<' ? '>' : '"';
				int end = text.IndexOf(close, pos + 1, length - pos - 1);
				pos = end < 0 ? length : end + 1;
				tokens.Add(new LexToken { Kind = TokenKind.IncludePath, Start = start, End = pos });
				afterInclude = false;
				continue;
			}

			afterInclude = false;

			if (ch == '"' || ch == '\'')
			{
				TokenKind kind = ch == '"' ? TokenKind.String : TokenKind.Character;
				pos = ScanQuoted(text, length, pos + 1, ch, out bool open);
				tokens.Add(new LexToken { Kind = kind, Start = start, End = pos });
				if (open)
					nextState = kind;
				continue;
			}

			if (char.IsDigit(ch) || (ch == '.' && pos + 1 < length && char.IsDigit(text[pos + 1])))
			{
				pos++;
				while (pos < length && (IsIdentifierChar(text[pos]) || text[pos] == '.' ||
					((text[pos] == '+' || text[pos] == '-') && "eEpP".IndexOf(text[pos - 1]) >= 0)))
					pos++;
				// Numbers are identifier tokens; the scanner tells them by their first digit.
				tokens.Add(new LexToken { Kind = TokenKind.Identifier, Start = start, End = pos });
				continue;
			}

			if (IsIdentifierChar(ch))
			{
				while (pos < length && IsIdentifierChar(text[pos]))
					pos++;
				string word = text.Substring(start, pos - start);
				TokenKind kind = IsKeyword(word, isCpp) ? TokenKind.Keyword : TokenKind.Identifier;
				if (kind == TokenKind.Identifier && inDirective && tokens.Count == 1)
					kind = TokenKind.MacroIdentifier;
				tokens.Add(new LexToken { Kind = kind, Start = start, End = pos });
				continue;
			}

			// Angle brackets are brackets too, one character each ("<<" is two of them) unless they
			// compare ("<=", ">=").
			if (Brackets.IndexOf(ch) >= 0 && !((ch == '<' || ch == '>') && pos + 1 < length && text[pos + 1] == '='))
			{
				tokens.Add(new LexToken { Kind = TokenKind.Bracket, Start = start, End = pos + 1 });
				pos++;
				continue;
			}

			if (ch == '\\' && pos == length - 1)
			{
				tokens.Add(new LexToken { Kind = TokenKind.Operator, Start = start, End = length });
				pos = length;
				if (inDirective)
					nextState = TokenKind.DirectiveLine;
				break;
			}

			int opLength = 1;
			foreach (string op in Operators)
			{
				if (string.CompareOrdinal(text, pos, op, 0, op.Length) == 0 && pos + op.Length <= length)
				{
					opLength = op.Length;
					break;
				}
			}

			tokens.Add(new LexToken { Kind = TokenKind.Operator, Start = start, End = pos + opLength });
			pos += opLength;
		}

		state = nextState;
		return tokens.ToArray();
	}

	static bool IsLineStart(List<LexToken> tokens)
	{
		foreach (LexToken token in tokens)
			if (token.Kind != TokenKind.Comment)
				return false;

		return true;
	}

	/// <summary>
	/// Scans to just past the closing quote; a line ending in a backslash leaves the literal open.
	/// </summary>
	static int ScanQuoted(string text, int length, int pos, char quote, out bool open)
	{
		open = false;
		while (pos < length)
		{
			char ch = text[pos];
			if (ch == '\\')
			{
				if (pos + 1 >= length)
				{
					open = true;
					return length;
				}

				pos += 2;
				continue;
			}

			pos++;
			if (ch == quote)
				return pos;
		}

		return length;
	}
}
