/*
 * Parses CMake text in a single pass over MakeTokenizer tokens and can build three results:
 * bracket pairs, collapsible regions for runs of comments, and a flat token list. Quoted and Space
 * tokens go through SplitReferences so that variable references become separate tokens; every
 * other token is kept whole. The text, the tokens and the caret's line are passed to a
 * CMakeCompletionSource, which is returned inside the ParseResult. Every offset is converted to a
 * line and column through the request's view.
 */
using Microsoft.VisualStudio.TextManager.Interop;
using System.Collections.Generic;
internal class CMakeParser : IParseService {
        public ParseResult ParseSource(ParseRequest request, bool matchBraces, bool collectRegions) {
            string p = request.Text;
            
            // Each list stays null when its flag is false. The null checks further down then skip
            // that work, and the result carries null for it.
            List<SourceSpan[]> braces = matchBraces ? new List<SourceSpan[]>() : null;
            List<ParseResult.OutlineRegion> regions = collectRegions ? new List<ParseResult.OutlineRegion>() : null;
            // Starts at Normal because the whole text is tokenized at once, so no state carries
            // over from another call.
            MakeTokenizer.TokenKind state = MakeTokenizer.TokenKind.Normal;
            List<MakeTokenizer.Token> tokens = new List<MakeTokenizer.Token>();
            Stack<int> stack = new Stack<int>();
            // A commentStart of -1 means no run of comments is open; commentCount counts the
            // comment tokens in the current run.
            int commentStart = -1;
            int commentCount = 0;
            int commentEnd = 0;
            
            foreach (MakeTokenizer.Token token in this.tokenizer.Tokenize(p, ref state))
            {
                if (token.Kind == MakeTokenizer.TokenKind.Comment)
                {
                    if (commentStart == -1)
                        commentStart = token.Start;
                    commentEnd = token.End;
                    ++commentCount;
                }
                else
                {
                    // A run needs three or more comment tokens with no other token between them.
                    // For example, three consecutive '#' lines fold into one region that runs from
                    // the first comment's start to the last comment's end. The check runs only
                    // when a non-comment token arrives, so a run that ends the text yields no
                    // region.
                    if (commentCount >= 3 && regions != null)
                    {
                        ParseResult.OutlineRegion region = new ParseResult.OutlineRegion()
                        {
                            Span = new TextSpan(),
                            Banner = "# ..."
                        };
                        request.View.GetLineAndColumn(commentStart, out region.Span.iStartLine, out region.Span.iStartIndex);
                        request.View.GetLineAndColumn(commentEnd, out region.Span.iEndLine, out region.Span.iEndIndex);
                        regions.Add(region);
                    }
                    // Any non-comment token ends the run, including a short one that never became
                    // a region.
                    commentCount = 0;
                    commentStart = -1;
                }
                
                // Quoted and Space tokens may contain variable references, so SplitReferences adds
                // their pieces in place of the whole token.
                if (token.Kind == MakeTokenizer.TokenKind.DoubleQuote || token.Kind == MakeTokenizer.TokenKind.SingleQuote || token.Kind == MakeTokenizer.TokenKind.Space)
                    this.tokenizer.SplitReferences(p, token, tokens);
                else
                {
                    tokens.Add(token);
                    if (braces != null && token.Kind == MakeTokenizer.TokenKind.Bracket)
                    {
                        // An opening bracket pushes its offset. A closing bracket is paired only
                        // with the innermost opener of the same shape. A closer that does not
                        // match is dropped and leaves the stack unchanged, and any openers still
                        // on the stack at the end stay unmatched.
                        if (MakeTokenizer.IsOpenBracket(p[token.Start]))
                            stack.Push(token.Start);
                        else if (stack.Count > 0)
                        {
                            char ch1 = p[token.Start];
                            char ch2 = p[stack.Peek()];

                            if ((ch2 == '(' && ch1 == ')') || (ch2 == '[' && ch1 == ']'))
                            {
                                SourceSpan token_start = new SourceSpan();
                                SourceSpan token_end = new SourceSpan();
                                request.View.GetLineAndColumn(stack.Peek(), out token_start.StartLine, out token_start.StartIndex);
                                // Each side of a pair is a one-character span at the bracket's
                                // line and column.
                                token_start.SetEnd(1);
                                request.View.GetLineAndColumn(token.Start, out token_end.StartLine, out token_end.StartIndex);
                                token_end.SetEnd(1);
                                // Popping happens only after a match, so a stray closer cannot
                                // consume the opener of an enclosing pair.
                                stack.Pop();
                                braces.Add(new SourceSpan[2]
                                {
                                    token_start,
                                    token_end
                                });
                            }
                        }
                    }
                }
            }
            int line;
            int charIndex;
            // Maps the request's caret position to the nearest valid buffer position; only the
            // line is passed on to the completion source.
            request.View.GetNearestPosition(request.Line, request.Column, out line, out charIndex);
            return new ParseResult(new CMakeCompletionSource(p, tokens.ToArray(), line, request.FileName))
            {
                BraceMatches = braces,
                CollapsibleRegions = regions
            };
        }
        private MakeTokenizer tokenizer = new MakeTokenizer();

        public class OutlineRegion
        {
            public string Text;
            public int Line;
            public int StartOffset;
            public int EndOffset;

            public override string ToString()
            {
                return this.Text;
            }

            public OutlineRegion()
            {
                // Both offsets start at -1, meaning not yet set.
                this.StartOffset = this.EndOffset = -1;
            }
        }
}
