/*
 * Supplies makefile variable completion and per-line colouring. IncludeCompletionSource holds the
 * include tree, prefix and flag that MakefileParser.ParseSource fills in, and it flattens that
 * tree into completion items. MakefileScanner sorts a line into one MakefileDocument line kind,
 * finds the token that starts at a given column, and maps the token to a colour, a type number and
 * flags. EnumerateSpans repeats this from column 0, with each span starting just after the
 * previous span's inclusive end.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;

public class IncludeCompletionSource : ParseResult.ICompletionSource
{
    /// <summary>
    /// Left null by ParseSource when no prefix was found; GetCompletions then returns an empty
    /// list.
    /// </summary>
    public IncludeCompletionSource.IncludeNode Root;
    public string Prefix;
    public bool UseDollarPrefix;



    /// <summary>
    /// Walks the tree depth first and keeps names that start with prefix, ignoring case; a null or
    /// empty prefix keeps every name. The shared dictionary merges names defined in several files.
    /// </summary>
    private static void CollectNames(IncludeCompletionSource.IncludeNode node, string prefix, ref Dictionary<string, bool> names)
    {
        if (node.Names != null)
            foreach (var name in node.Names)
            {
                if (string.IsNullOrEmpty(prefix) || name.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
                    names[name] = true;
            }
        if (node.Children != null)
            foreach (var child in node.Children)
                IncludeCompletionSource.CollectNames(child, prefix, ref names);
    }

    public ICompletionProvider GetCompletions(IVsTextView view, int line, int column, CompletionContext context)
    {
        if (this.Root == null || this.Prefix == null)
            return new CompletionResult(new List<CompletionItem>());
        Dictionary<string, bool> names = new Dictionary<string, bool>();
        IncludeCompletionSource.CollectNames(this.Root, this.Prefix, ref names);
        List<CompletionItem> items = new List<CompletionItem>();
        // With UseDollarPrefix set, name CC shows as "CC)"; otherwise it shows as "$(CC)" when
        // LanguageVersion is 11 or more, and as "(CC)" when it is below 11. FilterText stays the
        // bare name.
        foreach (string name in names.Keys)
            items.Add(new CompletionItem
            {
                DisplayText = string.Format("{0}{1}{2})", 
                    this.UseDollarPrefix || MakefileLanguage.LanguageVersion < 11 ? "" : "$", 
                    this.UseDollarPrefix ? "" : "(", 
                    name),
                FilterText = name,
                Description = "",
                ImageIndex = 42
            });
        return new CompletionResult(items);
    }

    /// <summary>
    /// One file of the include tree; CollectIncludes fills only Names, its assigned variables, and
    /// Children, its included files in directive order.
    /// </summary>
    public class IncludeNode
    {
        public MakefileDocument.MakefileLine Token;
        public string FilePath;
        public IList<string> Names;
        public IList<IncludeCompletionSource.IncludeNode> Children;
    }
}

public class MakefileScanner : IScanner
{
	/// <summary>
	/// The last classified logical line and the physical line range it covers; -1 means no range.
	/// </summary>
	private string cachedText;
	private MakefileDocument.MakefileLine cachedLine;
	private int cachedStartLine = -1;
	private int cachedEndLine = -1;

	/// <summary>
	/// With line &gt;= 0, the cached object is returned if line is in its range and the text still
	/// matches. Otherwise ReadContinuedLine reads the logical line from the buffer, may replace
	/// text, and records the range. A negative line leaves the buffer alone. Kinds are tested in
	/// order: comment, directive, tab recipe, assignment, rule, then plain text.
	/// </summary>
	protected MakefileDocument.MakefileLine GetToken(IVsTextLines buffer, string text, int line)
	{
		if (line >= 0)
		{
			if (this.cachedStartLine >= 0 && cachedEndLine >= 0 && this.cachedText != null && cachedLine != null && line >= this.cachedStartLine && line <= cachedEndLine && text == cachedLine.GetLineText(line))
				return cachedLine;
			cachedEndLine = MakefileDocument.MakefileLine.ReadContinuedLine(line, buffer, ref text, out this.cachedStartLine);
			this.cachedText = text;
		}
		if (MakefileDocument.CommentLine.IsCommentLine(text))
			return cachedLine = new MakefileDocument.CommentLine(text, line >= 0 ? this.cachedStartLine : -1, line >= 0 ? cachedEndLine : -1);
		if (MakefileDocument.DirectiveLine.IsDirectiveLine(text))
			return cachedLine = new MakefileDocument.DirectiveLine(text, line >= 0 ? this.cachedStartLine : -1, line >= 0 ? cachedEndLine : -1);
		if (MakefileDocument.RecipeLine.IsRecipeLine(text, "\t"))
			return cachedLine = new MakefileDocument.RecipeLine(text, line >= 0 ? this.cachedStartLine : -1, line >= 0 ? cachedEndLine : -1);
		if (MakefileDocument.VariableAssignment.IsAssignmentLine(text))
			return cachedLine = new MakefileDocument.VariableAssignment(text, line >= 0 ? this.cachedStartLine : -1, line >= 0 ? cachedEndLine : -1);
		if (MakefileDocument.RuleLine.IsRuleLine(text))
			return cachedLine = new MakefileDocument.RuleLine(text, line >= 0 ? this.cachedStartLine : -1, line >= 0 ? cachedEndLine : -1);
		return cachedLine = new MakefileDocument.TextLine(text, line >= 0 ? this.cachedStartLine : -1, line >= 0 ? cachedEndLine : -1);
	}

    /// <summary>
    /// StartIndex and EndIndex are inclusive columns in the line text.
    /// </summary>
    protected class TokenInfo
    {
		public int StartIndex;
		public int EndIndex;
        public MakefileScanner.TokenKind Kind;
    }

	protected enum TokenKind
	{
		Plain,
        VariableReference,
        Comment,
        RuleName,
        AssignmentName,
		DollarSign,
		OpenBracket,
		CloseBracket,
		OpenParen,
        CloseParen,
		OpenBrace,
        CloseBrace
	}

    /// <summary>
    /// The token starts at column and, by default, runs to the line end before being narrowed.
    /// isFirstLine turns false only on a later physical line of a multi-line logical line, where
    /// indent, target and name are not marked.
    /// </summary>
    protected static MakefileScanner.TokenInfo CreateTokenInfo(MakefileDocument.MakefileLine line, int lineNumber, int column)
	{
		MakefileScanner.TokenInfo info = new MakefileScanner.TokenInfo();
		info.StartIndex = column;
		info.EndIndex = line.Text.Length - 1;
		bool isFirstLine = true;
		if (lineNumber >= 0 && line.StartLine != line.EndLine)
			isFirstLine = line.StartLine == lineNumber;
		if (isFirstLine && !string.IsNullOrEmpty(line.Indent) && column < line.Indent.Length)
		{
			info.Kind = MakefileScanner.TokenKind.Plain;
			info.EndIndex = line.Indent.Length - 1;
			return info;
		}
		if (line is MakefileDocument.CommentLine)
		{
			info.Kind = MakefileScanner.TokenKind.Comment;
			return info;
		}
		if (line is MakefileDocument.DirectiveLine)
		{
			var directive = line as MakefileDocument.DirectiveLine;
			// The directive word is marked VariableReference, which GetSpan colours as a keyword;
			// columns after it fall to the plain-text scan.
			var directiveEnd = (line.Indent != null ? line.Indent.Length : 0) + MakefileDocument.ToDirectiveText(directive.GetDirective()).Length - 1;
			if (directiveEnd >= column)
			{
				info.Kind = MakefileScanner.TokenKind.VariableReference;
				info.EndIndex = directiveEnd;
				return info;
			}
			info.Kind = MakefileScanner.TokenKind.Plain;
		}
		else if (isFirstLine && line is MakefileDocument.RuleLine)
		{
			var rule = line as MakefileDocument.RuleLine;
			// For "all: x" with no indent, targetEnd is 2, so column 0 gives RuleName over columns
			// 0 to 2.
			var targetEnd = (line.Indent != null ? line.Indent.Length : 0) + (rule != null && rule.Target != null ? rule.Target.Length : 0) - 1;
			if (targetEnd >= column)
			{
				info.Kind = MakefileScanner.TokenKind.RuleName;
				info.EndIndex = targetEnd;
				return info;
			}
			info.Kind = MakefileScanner.TokenKind.Plain;
		}
		else if (isFirstLine && line is MakefileDocument.VariableAssignment)
		{
			var assignment = line as MakefileDocument.VariableAssignment;
            var nameEnd = (line.Indent != null ? line.Indent.Length : 0) + (assignment != null && assignment.Name != null ? assignment.Name.Length : 0) - 1;
			if (nameEnd >= column)
			{
				info.Kind = MakefileScanner.TokenKind.AssignmentName;
				info.EndIndex = nameEnd;
				return info;
			}
			info.Kind = MakefileScanner.TokenKind.Plain;
		}
		else
			info.Kind = MakefileScanner.TokenKind.Plain;
		// Plain text stops before the next "$" or bracket, and each of these is a one-column
		// token. In "x: $(A)" from column 1: plain runs 1 to 2, "$" is 3, "(" is 4, "A" is 5 and
		// ")" is 6.
		if (info.Kind == MakefileScanner.TokenKind.Plain)
		{
			char[] specialChars = new char[] { '$', '[', ']', '(', ')', '{', '}' };
			int specialIndex = line.Text.IndexOfAny(specialChars, column);
			if (specialIndex == column)
			{
				info.EndIndex = specialIndex;
				switch (line.Text[specialIndex])
				{
					case '$':
						info.Kind = MakefileScanner.TokenKind.DollarSign;
						break;
					case '[':
						info.Kind = MakefileScanner.TokenKind.OpenBracket;
						break;
					case ']':
						info.Kind = MakefileScanner.TokenKind.CloseBracket;
						break;
					case '(':
						info.Kind = MakefileScanner.TokenKind.OpenParen;
						break;
					case ')':
						info.Kind = MakefileScanner.TokenKind.CloseParen;
						break;
					case '{':
						info.Kind = MakefileScanner.TokenKind.OpenBrace;
						break;
					case '}':
						info.Kind = MakefileScanner.TokenKind.CloseBrace;
						break;
				}
			}
			else if (specialIndex > 0)
				info.EndIndex = specialIndex - 1;
        }
		return info;
	}

	protected MakefileScanner.TokenInfo GetTokenInfo(IVsTextLines buffer, string text, int line, int column)
	{
		// A column at or past the end gives null, which GetSpan turns into a zero-width span.
		if (text.Length - 1 < column)
			return null;
        return MakefileScanner.CreateTokenInfo(this.GetToken(buffer, text, line), line, column);
	}

    private TokenSpan GetSpan(IVsTextLines buffer, string text, int column)
	{
		// Line -1 keeps GetToken from reading the buffer or using its cached range, so only this
		// text is classified.
		MakefileScanner.TokenInfo info = GetTokenInfo(buffer, text, -1, column);
		if (info == null)
		{
			return new TokenSpan
            {
				Start = column,
				End = column
			};
		}
		TokenSpan span;
		span = default(TokenSpan);
		span.Start = info.StartIndex;
		span.End = info.EndIndex;
		span.State = (int)info.Kind;
		span.Flags = ColorCategory.None;
		span.Color = ColorType.Text;
		// TokenType values 1 to 5 line up, in order, with the names of the five colour items
		// MakefileLanguage builds.
		span.TokenType = 1u;
		switch (info.Kind)
		{
            case TokenKind.Comment:
				span.Color = ColorType.Comment;
				span.TokenType = 3u;
				break;
            case TokenKind.VariableReference:
                span.Color = ColorType.Keyword;
				span.TokenType = 2u;
				break;
            case TokenKind.RuleName:
                span.Color = ColorType.String;
				span.TokenType = 4u;
				break;
            case TokenKind.Plain:
                span.Color = ColorType.Text;
				span.TokenType = 1u;
				break;
            case TokenKind.AssignmentName:
                span.Color = ColorType.Text;
				span.TokenType = 5u;
				break;
			case MakefileScanner.TokenKind.DollarSign:
				span.Color = ColorType.Operator;
				span.TokenType = 1u;
				span.Flags = ColorCategory.TriggerCompletion;
				break;
			case MakefileScanner.TokenKind.OpenBracket:
			case MakefileScanner.TokenKind.CloseBracket:
			case MakefileScanner.TokenKind.OpenParen:
			case MakefileScanner.TokenKind.CloseParen:
			case MakefileScanner.TokenKind.OpenBrace:
			case MakefileScanner.TokenKind.CloseBrace:
				span.Color = ColorType.Text;
				span.TokenType = 1u;
				span.Flags = ColorCategory.Brace;
				break;
		}
		// The last span is given the ColorCategory.TriggerCompletion category when the line ends inside an open
		// "$" or "$(" name, for example "a $(FO".
		bool isVariableStart = (text.EndsWith("$") || text.EndsWith("$(")) && span.End == text.Length - 1;
		// Otherwise, if only letters follow the last "$(" up to the line end, the final span also
		// triggers completion; "$(A B" does not.
		if (!isVariableStart && span.End == text.Length - 1)
		{
			int referenceStart = text.LastIndexOf("$(");
			if (referenceStart >= 0)
			{
				bool hasNonLetter = false;
				for (int i = referenceStart + "$(".Length; i < text.Length; ++i)
					if (!char.IsLetter(text[i]))
					{
						hasNonLetter = true;
						break;
					}
				isVariableStart = !hasNonLetter;
			}
		}
		span.Flags = isVariableStart ? ColorCategory.TriggerCompletion : span.Flags;
		return span;
	}

    /// <summary>
    /// state and filter are neither read nor changed, so each line is classified on its own.
    /// </summary>
    public IEnumerable<TokenSpan> ClassifySpans(IVsTextLines buffer, string text, ref int state, ITextViewFilter filter)
    {
        return this.EnumerateSpans(buffer, text);
    }

    public IEnumerable<TokenSpan> EnumerateSpans(IVsTextLines buffer, string text)
    {
        for (int position = 0; position < text.Length; )
        {
            TokenSpan span = this.GetSpan(buffer, text, position);
            // Each step advances at least one column, so the loop always ends.
            if (span.End < position)
                span.End = position;
            position = span.End + 1;
            yield return span;
        }
    }
}
