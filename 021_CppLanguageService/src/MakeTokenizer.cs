/*
 * Splits text into typed tokens using a 256-entry character-kind table and a small state machine.
 * Runs of kind Normal separate tokens and are never emitted. The ref state lets a quote stay open
 * across calls, for example from one editor line to the next. SplitReferences then cuts quoted and
 * Space tokens into pieces at references marked by '$' and braces. Tokens hold only offsets, so
 * callers must index the same string that was tokenized.
 */
using Microsoft.VisualStudio.TextManager.Interop;
using System.Collections.Generic;

public class MakeTokenizer {
	public MakeTokenizer.Token[] Tokenize(string s, ref MakeTokenizer.TokenKind previousTokenType) {
		List<MakeTokenizer.Token> tokens = new List<MakeTokenizer.Token>();
		// Half the text length is only a starting capacity guess; the list still grows as needed.
		tokens.Capacity = s.Length / 2;
		// Only a quote or comment state is honored from the caller; any other incoming kind
		// restarts at Normal.
		switch (previousTokenType) {
		case MakeTokenizer.TokenKind.Normal:
		case MakeTokenizer.TokenKind.SingleQuote:
		case MakeTokenizer.TokenKind.DoubleQuote:
		case MakeTokenizer.TokenKind.Comment:
			break;
		default:
			previousTokenType = MakeTokenizer.TokenKind.Normal;
			break;
		}

		int startIndex = 0;
		bool separateNext = false;
		bool escaped = false;
		for (int index = 0; index < s.Length; ++index) {
			int adjustment = 0;
			bool separate = false;
			char ch = s[index];
			// Masking folds wider characters onto the table, so a character code of 256 + k uses
			// entry k.
			MakeTokenizer.TokenKind kind = this.charKinds[ch & MakeTokenizer.ByteMask];
			switch (previousTokenType) {
			case MakeTokenizer.TokenKind.SingleQuote:
			case MakeTokenizer.TokenKind.DoubleQuote:
				// A quote closes only on the same quote character when it is not escaped.
				// Advancing index and then stepping back through adjustment makes the emitted
				// token end just after the closing quote, and the next token start past it.
				if (!escaped && (ch == '\'' || ch == '"') && (ch == '\'') == (previousTokenType == MakeTokenizer.TokenKind.SingleQuote)) {
					++index;
					adjustment = -1;
					kind = MakeTokenizer.TokenKind.Normal;
				} else
					kind = previousTokenType;
				if (ch == '\\' && !escaped)
					escaped = true;
				else
					escaped = false;
				break;
			case MakeTokenizer.TokenKind.Comment:
				if (ch == '\r' || ch == '\n')
					kind = MakeTokenizer.TokenKind.Normal;
				else
					kind = previousTokenType;
				break;
			// A backslash followed by a space keeps the space inside the current Space token, so
			// an escaped space does not split the word.
			case MakeTokenizer.TokenKind.Space:
				if (escaped && ch == ' ')
					kind = previousTokenType;
				if (ch == '\\' && !escaped)
					escaped = true;
				else
					escaped = false;
				break;
			}

			if (kind == MakeTokenizer.TokenKind.Operator) {
				if (ch == ',')
					separate = true;
			} else if (kind == MakeTokenizer.TokenKind.Bracket)
				separate = true;

			// A token ends when the kind changes or a bracket forces a split. For example, set(A
			// "x") yields set, (, A, "x" with both quotes included, and ). The gap before the
			// quote is Normal and is skipped.
			if (kind != previousTokenType || separate || separateNext) {
				if (previousTokenType != MakeTokenizer.TokenKind.Normal)
					tokens.Add(this.CreateToken(previousTokenType, s, startIndex, index));
				previousTokenType = kind;
				startIndex = index;
				// Setting separateNext makes the character after a bracket start a fresh token
				// even when its kind equals the bracket's.
				separateNext = separate;
				escaped = false;
			}
			index += adjustment;
		}
		if (previousTokenType != MakeTokenizer.TokenKind.Normal)
			tokens.Add(this.CreateToken(previousTokenType, s, startIndex, s.Length));
		// A quote stays open for the next call only when the text ends with a pending backslash
		// escape. A comment always closes at the end of the text.
		switch (previousTokenType) {
		case MakeTokenizer.TokenKind.SingleQuote:
		case MakeTokenizer.TokenKind.DoubleQuote:
			if (!escaped)
				previousTokenType = MakeTokenizer.TokenKind.Normal;
			break;
		case MakeTokenizer.TokenKind.Comment:
			previousTokenType = MakeTokenizer.TokenKind.Normal;
			break;
		}

		return tokens.ToArray();
	}

	private MakeTokenizer.Token CreateToken(MakeTokenizer.TokenKind kind, string text, int start, int end) {
		return new MakeTokenizer.Token() {
			Kind = kind,
			Start = start,
			End = end
		};
	}

	public void SplitReferences(string s, MakeTokenizer.Token token, List<MakeTokenizer.Token> tokens) {
		MakeTokenizer.TokenKind current = token.Kind;
		bool quoted = token.Kind == MakeTokenizer.TokenKind.SingleQuote || token.Kind == MakeTokenizer.TokenKind.DoubleQuote;
		int depth = 0;
		int start = token.Start;
		// Example: for a Space token "a${B}c", the pieces are a, ${B} as Reference, and c. A '$'
		// without a following brace marks only that one character, because depth stays 0 after it.
		for (int index = token.Start; index < token.End; ++index) {
			char ch = s[index];
			MakeTokenizer.TokenKind next;
			if (ch == '$')
				next = quoted ? MakeTokenizer.TokenKind.QuotedReference : MakeTokenizer.TokenKind.Reference;
			else if (ch == '{') {
				++depth;
				next = current;
			} else if (ch == '}' && depth != 0) {
				--depth;
				next = current;
			} else
				next = depth == 0 ? token.Kind : (quoted ? MakeTokenizer.TokenKind.QuotedReference : MakeTokenizer.TokenKind.Reference);
			// The start != index test prevents an empty token when the kind changes at the first
			// character.
			if (current != next && start != index) {
				tokens.Add(this.CreateToken(current, s, start, index));
				start = index;
			}
			current = next;
		}
		tokens.Add(this.CreateToken(current, s, start, token.End));
	}

	public struct Token {
		public MakeTokenizer.TokenKind Kind;
		public int Start;
		public int End;

		public int Length {
			get {
				return this.End - this.Start;
			}
		}
	}

	private MakeTokenizer.TokenKind[] charKinds;

	public enum TokenKind {
		Normal,
		Space,
		Operator,
		Bracket,
		SingleQuote,
		DoubleQuote,
		Comment,
		Reference,
		QuotedReference,
	}

	private const int ByteMask = 255;

	public MakeTokenizer() {
		this.charKinds = new MakeTokenizer.TokenKind[256];
		int index;
		for (index = 0; index < this.charKinds.Length; ++index)
			this.charKinds[index] = MakeTokenizer.TokenKind.Space;
		// The four codes listed here become Normal; every other character starts as Space unless a
		// later line overrides it.
		this.charKinds[32] = this.charKinds[9] = this.charKinds[13] = this.charKinds[10] = MakeTokenizer.TokenKind.Normal;
		foreach (char c in "|?*")
			this.charKinds[(int)c] = MakeTokenizer.TokenKind.Operator;
		foreach (char ch in "()[]")
			this.charKinds[(int)ch] = MakeTokenizer.TokenKind.Bracket;
		this.charKinds[34] = MakeTokenizer.TokenKind.DoubleQuote;
		this.charKinds[39] = MakeTokenizer.TokenKind.SingleQuote;
		this.charKinds[35] = MakeTokenizer.TokenKind.Comment;
	}

	public static bool IsOpenBracket(char ch) {
		if (ch != '(')
			return ch == '[';
		return true;
	}
}
