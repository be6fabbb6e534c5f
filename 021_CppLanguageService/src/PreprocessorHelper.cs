using System;
using System.Collections.Generic;

internal static class PreprocessorHelper
{
    /// <summary>
    /// Return the start (or end) position of a preprocessor token
    /// </summary>
    /// <param name="token"></param>
    /// <param name="atEnd"></param>
    /// <returns></returns>
    private static TextPoint GetTokenPosition(SourceTokens.SourceToken token, bool atEnd = false)
    {
        // A token with no position data yields the default point, so callers can't tell it apart
        // from a real point at the start.
        if (token.e == null)
            return default(TextPoint);

        return new TextPoint(token.e.a, atEnd ? token.c.End : token.c.Start);
    }

    /// <summary>
    /// Return the source span covered by a preprocessor token
    /// </summary>
    /// <param name="token"></param>
    /// <returns></returns>
    private static SourceSpan GetTokenSpan(SourceTokens.SourceToken token)
    {
        if (token.e == null)
            return null;

        // The span starts and ends on the token's single line; columns are taken from the token's
        // start and end fields.
        return new SourceSpan { StartLine = token.e.a, EndLine = token.e.a, StartIndex = token.c.Start, EndIndex = token.c.End };
    }

    /// <summary>
    /// Classify a conditional preprocessor directive
    /// </summary>
    /// <param name="str"></param>
    /// <returns></returns>
    public static DirectiveKind ClassifyDirective(string str)
    {
        if (str == null)
            return DirectiveKind.None;
        // Leading '#' and whitespace are trimmed so "#ifdef", " ifdef" and "ifdef\r" all classify
        // the same way.
        str = str.Trim(new char[] { ' ', '\t', '\r', '\n', '#' });
        switch (str)
        {
            case "if":
            case "ifdef":
            case "ifndef":
                return DirectiveKind.If;
            case "endif":
                return DirectiveKind.EndIf;
            // elif counts as Else because it closes the previous branch and opens a new one.
            case "else":
            case "elif":
                return DirectiveKind.Else;
        }

        return DirectiveKind.None;
    }

    public enum DirectiveKind
    {
        None = 0,
        If = 1,
        EndIf = 2,
        Else = 3
    }

    public class LineTokenizer : IDisposable
    {
        private readonly bool preprocessor_;
        private readonly CppCompletionSource tokenizer_;
        private readonly CompletionMode.LexToken[] tokens_;
        private readonly int pos_;
        private readonly int line_;
        private readonly int line_count_;
        private readonly CompletionMode.TokenKind startingState_;
        private string line_str_;
        private int line_str_index_ = -1;
        private readonly string[] buffer_lines_;

        /// <summary>
        /// Construct the support class with the context of a parse request
        /// </summary>
        /// <param name="request"></param>
        /// <param name="context"></param>
        public LineTokenizer(ParseRequest request, ParseContext context)
            : this(context, request.Text, request.Line, request.Column, request.TextBuffer)
        {
        }

        /// <summary>
        /// Construct the support class with context parameters
        /// </summary>
        /// <param name="context"></param>
        /// <param name="text"></param>
        /// <param name="line"></param>
        /// <param name="column"></param>
        /// <param name="iDoc"></param>
        public LineTokenizer(ParseContext context, string text, int line, int column, CompletionContext iDoc)
        {
            string[] lines;
            string lineText;

            if (text != null)
            {
                // Only '\n' splits the lines, so a '\r' stays at the end of each line and is part
                // of the tokenized text.
                lines = text.Split(new char[] { '\n' });

                // A line past the end is an error here, while a column past the end is clamped
                // just below.
                if (line >= lines.Length)
                    throw new Exception("Invalid line index: " + line);

                lineText = lines[line];

                buffer_lines_ = lines;
                line_count_ = lines.Length;
            }
            else
            {
                lineText = iDoc.GetLine(line);
                line_count_ = iDoc.GetLineCount();
            }

            if (column > lineText.Length)
                column = lineText.Length;

            var preprocessor = context.IsCpp;
            var tk = (CppCompletionSource)context.Engine.CreateScanner();

            // If the stored lexer state for the line can't be read, tokenizing starts as plain
            // code, which can misread a line inside a block comment.
            try
            {
                startingState_ = CppCompletionSource.GetTokenKind(iDoc.GetTokenAt(line, 0).State);
            }
            catch
            {
                startingState_ = CompletionMode.TokenKind.Normal;
            }

            var state = startingState_;

            tokens_ = tk.TokenizeWithState(lineText, ref state, preprocessor);
            
            // Without tokens for the caret line every later query would fail, so construction
            // stops here.
            if (tokens_ == null)
                throw new Exception("Cannot tokenize line" + line);

            line_ = line;
            pos_ = column;
            tokenizer_ = tk;

            preprocessor_ = preprocessor;

            doc_ = iDoc;
        }

        /// <summary>
        /// Return the token containing the caret, or else the tokens that start or end at the caret
        /// </summary>
        /// <returns></returns>
        public TokenLocation[] GetTokensAtCaret()
        {
            List<TokenLocation> ret = new List<TokenLocation>();

            for (int i = 0; i < tokens_.Length; i++)
            {
                // A token that strictly contains the caret wins outright. Otherwise tokens
                // touching the caret are collected, up to two (one ending and one starting there).
                if (tokens_[i].Start < pos_ && tokens_[i].End > pos_)
                    return new TokenLocation[] { new TokenLocation { Line = line_, Token = tokens_[i] } };

                if (tokens_[i].End == pos_ || tokens_[i].Start == pos_)
                    ret.Add(new TokenLocation { Line = line_, Token = tokens_[i] });
            }

            return ret.ToArray();
        }

        /// <summary>
        /// Get the text of a token
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public string GetTokenText(TokenLocation t)
        {
            // Substring takes a length, so b() is the token's length in chars, not its end column.
            return GetLineText(t.Line).Substring(t.Token.Start, t.Token.GetLength());
        }

        private readonly CompletionContext doc_;

        /// <summary>
        /// Get the string at a specific line
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public string GetLineText(int line)
        {
            // When built from text, every line is already split; otherwise only the last fetched
            // line is cached.
            if (buffer_lines_ != null)
                return buffer_lines_[line];

            if (line_str_index_ == line && line_str_ != null)
                return line_str_;

            line_str_ = doc_.GetLine(line);
            line_str_index_ = line;

            return line_str_;
        }

        /// <summary>
        /// Iterate over tokens line by line, starting at a given line and column
        /// </summary>
        /// <param name="forward">whether to iterate forward or backward</param>
        /// <param name="startColumn">column where to start iteration</param>
        /// <param name="startLine">line where to start. Optional, -1 (the current line) by default</param>
        /// <param name="skip_non_essential">skip lines that start with a preprocessor token</param>
        /// <returns></returns>
        public IEnumerable<TokenLocation> EnumerateTokens(bool forward, int startColumn, int startLine = -1, bool skip_non_essential = false)
        {
            int dir = forward ? 1 : -1;

            var tokens = this.tokens_;
            var state = CompletionMode.TokenKind.Normal;

            // -1 means the caret line, whose state is already known from the constructor.
            if (startLine == -1)
            {
                startLine = this.line_;
                state = this.startingState_;
            }
            else
            {
                try
                {
                    state = CppCompletionSource.GetTokenKind(this.doc_.GetTokenAt(startLine, 0).State);
                }
                catch
                {
                }
            }

            for (int line = startLine; line >= 0 && line < this.line_count_; line += dir)
            {
                if (line == this.line_)
                    tokens = this.tokens_;
                else
                {
                    // Going backward, the lexer state carried over from the next line is wrong, so
                    // each line's own stored state is reloaded. Going forward, the state carries
                    // over from the line before.
                    if (!forward)
                    {
                        try
                        {
                            state = CppCompletionSource.GetTokenKind(this.doc_.GetTokenAt(line, 0).State);
                        }
                        catch { }
                    }

                    tokens = this.tokenizer_.TokenizeWithState(this.GetLineText(line), ref state, this.preprocessor_);
                }

                // Whole preprocessor lines are skipped, so a search doesn't step into directives.
                if (skip_non_essential)
                {
                    if (tokens != null && tokens.Length > 0 && tokens[0].Kind == CompletionMode.TokenKind.Preprocessor)
                        continue;
                }

                for (int i = forward ? 0 : tokens.Length - 1; i >= 0 && i < tokens.Length; i += dir)
                {
                    // Only the start line is cut at startColumn; every later line is returned
                    // whole.
                    if (line == startLine)
                    {
                        if (forward)
                        {
                            if (tokens[i].Start < startColumn)
                                continue;
                        }
                        else
                        {
                            if (tokens[i].Start > startColumn)
                                continue;
                        }
                    }

                    yield return new TokenLocation { Line = line, Token = tokens[i] };
                }
            }
        }

        /// <summary>
        /// Dispose our support class
        /// </summary>
        public void Dispose()
        {
        }

        internal IEnumerable<KeyValuePair<SourceTokens.LineEntry, CompletionMode.LexToken[]>> EnumerateLineTokens(int iLine, int columnOffset, List<SourceTokens.LineEntry> macro_lines = null)
        {
            // Always iterate from start to end

            var state = CompletionMode.TokenKind.Normal;

            if (iLine == -1)
            {
                iLine = this.line_;
                state = this.startingState_;
            }
            else
            {
                try
                {
                    state = CppCompletionSource.GetTokenKind(doc_.GetTokenAt(iLine, 0).State);
                }
                catch
                {
                }
            }

            for (int line = iLine; line < this.line_count_; line++)
            {
                string str;
                // Columns before columnOffset are blanked with spaces rather than cut off, so
                // token columns still match the real line.
                if (line == iLine && columnOffset != -1)
                    str = new string(' ', columnOffset) + GetLineText(line).Substring(columnOffset);
                else
                    str = GetLineText(line);

                var v = new SourceTokens.LineEntry { a = line, d = str };

                var arr = this.tokenizer_.TokenizeWithState(str, ref state, this.preprocessor_);

                if (arr != null && arr.Length > 0)
                {
                    if (macro_lines != null)
                        if (arr[0].Kind == CompletionMode.TokenKind.Preprocessor)
                        {
                            macro_lines.Add(v);
                        }

                    // A one-char last token that is a backslash marks a line continuation.
                    var lt = arr[arr.Length - 1];
                    if (lt.GetLength() == 1 && lt.Start < str.Length && str[lt.Start] == '\\')
                        v.b = true;

                    if (lt.Kind == CompletionMode.TokenKind.Comment && lt.GetLength() >= 2 && lt.End <= str.Length && str[lt.Start+1] != '/')
                    {
                        if (str[lt.End-2] != '*' || str[lt.End-1] != '/')
                            v.b = true;
                    }
                }

                yield return new KeyValuePair<SourceTokens.LineEntry, CompletionMode.LexToken[]>(v,  arr);
            }
        }
    }

    /// <summary>
    /// Finds the statement that starts with the keyword (for, while, do, switch, if, else) at the
    /// given position. SpanStart..SpanEnd is the statement; its regions are its own keywords (open:
    /// the keyword, the while of a do-while, the else branches of an if) and the jump keywords that
    /// belong to it (closed: break and continue of a loop; case, default and break of a switch).
    /// Returns null when there is no such keyword there.
    /// </summary>
    internal static RegionTracker e(LineTokenizer tokenizer, int line, int column)
    {
        var scanner = new StatementScanner(tokenizer, tokenizer.EnumerateTokens(true, column, line));
        if (!scanner.Next() || scanner.Current.Token.Kind != CompletionMode.TokenKind.Keyword)
            return null;

        string keyword = scanner.Text;
        bool isLoop = keyword == "for" || keyword == "while" || keyword == "do";
        bool isSwitch = keyword == "switch";
        if (!isLoop && !isSwitch && keyword != "if" && keyword != "else")
            return null;

        scanner.Tracker.SpanStart = scanner.Current.Start;
        scanner.Statement(isLoop || isSwitch, isLoop, isSwitch, true);
        scanner.Tracker.SpanEnd = scanner.End;
        return scanner.Tracker;
    }

    /// <summary>
    /// Reads C/C++ statements token by token, recording into Tracker the keywords that belong to the
    /// statement being followed.
    /// </summary>
    private class StatementScanner
    {
        private readonly LineTokenizer tokenizer_;
        private readonly IEnumerator<TokenLocation> tokens_;
        private bool done_;
        private int steps_;
        public TokenLocation Current;
        public TextPoint End;
        public readonly RegionTracker Tracker = new RegionTracker();

        public StatementScanner(LineTokenizer tokenizer, IEnumerable<TokenLocation> tokens)
        {
            tokenizer_ = tokenizer;
            tokens_ = tokens.GetEnumerator();
        }

        public string Text
        {
            get { return done_ ? null : tokenizer_.GetTokenText(Current); }
        }

        public bool Next()
        {
            steps_++;
            if (!done_ && Current.Token.GetLength() > 0)
                End = Current.End;
            done_ = !tokens_.MoveNext();
            if (!done_)
                Current = tokens_.Current;
            return !done_;
        }

        private void Record(bool isOpen)
        {
            Tracker.AddRegion(new SourceTokens.SourceToken { b = Text, c = Current.Token, e = new SourceTokens.LineEntry { a = Current.Line } }, isOpen);
        }

        /// <summary>
        /// Skips a bracketed group that starts at the current token, if there is one.
        /// </summary>
        private void SkipGroup()
        {
            if (Text != "(")
                return;

            int depth = 0;
            do
            {
                if (Text == "(")
                    depth++;
                else if (Text == ")")
                    depth--;
                Next();
            } while (!done_ && depth > 0);
        }

        /// <summary>
        /// Reads one statement from the current token. The flags tell whether the innermost loop or
        /// switch around it is the statement being followed (so that its break, continue, case and
        /// default belong to it); own marks the followed statement's own keywords.
        /// </summary>
        public void Statement(bool breakIsOurs, bool continueIsOurs, bool caseIsOurs, bool own = false)
        {
            if (done_)
                return;

            string text = Text;
            if (text == "{")
            {
                Next();
                while (!done_ && Text != "}")
                {
                    // A stray closing bracket ends no statement; it is stepped over.
                    int before = steps_;
                    Statement(breakIsOurs, continueIsOurs, caseIsOurs);
                    if (steps_ == before)
                        Next();
                }
                Next();
                return;
            }

            if (Current.Token.Kind == CompletionMode.TokenKind.Keyword)
            {
                switch (text)
                {
                    case "for":
                    case "while":
                        if (own)
                            Record(true);
                        Next();
                        SkipGroup();
                        if (Text == ";")
                            Next();
                        else
                            Statement(own, own, own ? false : caseIsOurs);
                        return;
                    case "do":
                        if (own)
                            Record(true);
                        Next();
                        Statement(own, own, own ? false : caseIsOurs);
                        if (Text == "while")
                        {
                            if (own)
                                Record(true);
                            Next();
                            SkipGroup();
                        }
                        if (Text == ";")
                            Next();
                        return;
                    case "switch":
                        if (own)
                            Record(true);
                        Next();
                        SkipGroup();
                        Statement(own, own ? false : continueIsOurs, own);
                        return;
                    case "if":
                    case "else":
                        if (own)
                            Record(true);
                        Next();
                        if (text == "if")
                        {
                            SkipGroup();
                            Statement(breakIsOurs, continueIsOurs, caseIsOurs);
                        }
                        else
                        {
                            // "else if" continues the chain: its if belongs to it as well.
                            Statement(breakIsOurs, continueIsOurs, caseIsOurs, own && Text == "if");
                            return;
                        }
                        if (Text == "else")
                            Statement(breakIsOurs, continueIsOurs, caseIsOurs, own);
                        return;
                    case "break":
                    case "continue":
                        if (text == "break" ? breakIsOurs : continueIsOurs)
                            Record(false);
                        Next();
                        if (Text == ";")
                            Next();
                        return;
                    case "case":
                    case "default":
                        if (caseIsOurs)
                            Record(false);
                        while (!done_ && Text != ":" && Text != "}")
                            Next();
                        if (Text == ":")
                            Next();
                        return;
                }
            }

            // Any other statement runs to its ';' outside brackets; a '}' that closes the block
            // around it ends it as well and is left for the block.
            int depth = 0;
            while (!done_)
            {
                text = Text;
                if (text == "(" || text == "[" || text == "{")
                    depth++;
                else if (text == ")" || text == "]" || text == "}")
                {
                    if (depth == 0)
                        return;
                    depth--;
                }
                else if (text == ";" && depth == 0)
                {
                    Next();
                    return;
                }
                Next();
            }
        }
    }

    public class RegionTracker
    {
        public TextPoint SpanStart, SpanEnd;

        /// <summary>
        /// Return the spans of all open regions and of the closed regions that lie within the given token
        /// </summary>
        /// <param name="g"></param>
        /// <returns></returns>
        internal SourceSpan[] GetRegionsAt(TokenLocation g)
        {
            List<SourceSpan> expanded_spans = new List<SourceSpan>();

            for (int i = 0; i < regions.Count; i++)
            {
                // Open regions are always returned; closed ones only when their span lies on the
                // token's line and within its columns.
                if (!regions[i].IsOpen)
                {
                    var entry = regions[i];
                    if (entry.Span == null || entry.Span.StartLine != g.Line || entry.Span.EndIndex < g.Token.Start || entry.Span.StartIndex >= g.Token.End)
                        continue;
                }

                expanded_spans.Add(regions[i].Span);
            }

            return expanded_spans.ToArray();
        }

        internal void AddRegion(SourceTokens.SourceToken iPPI, bool isOpen)
        {
            // Tokens without position data are dropped, so every stored entry has a span.
            if (iPPI.b == null || iPPI.e == null)
                return;
            regions.Add(new RegionEntry(iPPI, isOpen));
        }

        internal SourceSpan[] GetSpans()
        {
            List<SourceSpan> ret = new List<SourceSpan>();

            for (int i = 0; i < regions.Count; i++)
            {
                if (regions[i].Span == null)
                    continue;

                ret.Add(regions[i].Span);
            }

            return ret.ToArray();
        }

        public struct RegionEntry
        {
            public bool IsOpen;

            public SourceSpan Span;

            public RegionEntry(SourceTokens.SourceToken token, bool isOpen)
            {
                IsOpen = isOpen;
                Span = PreprocessorHelper.GetTokenSpan(token);
            }
        }

        public List<RegionEntry> regions = new List<RegionEntry>();
    }

    /// <summary>
    /// A token together with the line it belongs to
    /// </summary>
    public struct TokenLocation
    {
        public int Line;
        public CompletionMode.LexToken Token;

        public SourceSpan ToSpan()
        {
            return new SourceSpan { StartLine = Line, EndLine = Line, StartIndex = Token.Start, EndIndex = Token.End };
        }

        public TextPoint Start
        {
            get { return new TextPoint(Line, Token.Start); }
        }

        public TextPoint End
        {
            get { return new TextPoint(Line, Token.End); }
        }
    }    
}
