/*
 * Colors one line of a CMake-style script. It restores the tokenizer's carry-over kind and the
 * bracket depth from a packed integer, then tokenizes the line. If the line contains '$', quoted
 * and bare-word tokens are split again so that each reference gets its own span. Each token is
 * then mapped to a color, a token type and flags. The updated kind and depth are packed back into
 * the state so the next line continues from them. Bare words at depth zero are colored as keywords
 * and can trigger completion.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;

class CMakeClassifier : IScanner
{
    private MakeTokenizer _tokenizer = new MakeTokenizer();

    public IEnumerable<TokenSpan> ClassifySpans(IVsTextLines buffer, string line, ref int state, ITextViewFilter filter)
    {
        // The top 8 bits of state hold the tokenizer kind and the low 24 bits hold the bracket
        // depth. For example, 0x02000003 gives kind 2 and level 3.
        var kind = (MakeTokenizer.TokenKind)(state >> 24);
        int level = state & 0xFFFFFF;
        MakeTokenizer.Token[] tokens = _tokenizer.Tokenize(line, ref kind);
        // Lines without '$' skip the re-split, so the tokens stay as the tokenizer produced them.
        if (line.IndexOf('$') != -1)
        {
            var splitTokens = new List<MakeTokenizer.Token>();
            foreach (var tok in tokens)
            {
                if (tok.Kind == MakeTokenizer.TokenKind.DoubleQuote || tok.Kind == MakeTokenizer.TokenKind.SingleQuote || tok.Kind == MakeTokenizer.TokenKind.Space)
                    _tokenizer.SplitReferences(line, tok, splitTokens);
                else
                    splitTokens.Add(tok);
            }
            tokens = splitTokens.ToArray();
        }

        var spans = new TokenSpan[tokens.Length];
        for (int i = 0; i < tokens.Length; i++)
        {
            if (tokens[i].Kind == MakeTokenizer.TokenKind.Bracket)
            {
                int start = tokens[i].Start;
                // The bracket character is read only when the token starts inside the line. A
                // closing bracket never drives the level below zero.
                if (start < line.Length)
                {
                    if (MakeTokenizer.IsOpenBracket(line[start]))
                        level++;
                    else if (level > 0)
                        level--;
                }
            }

            spans[i].Start = tokens[i].Start;
            // Span ends are inclusive, so they are one less than the tokenizer's exclusive end.
            spans[i].End = tokens[i].End - 1;
            // Every span records the state the line started with, not the running level at that
            // token.
            spans[i].State = state;

            switch (tokens[i].Kind)
            {
                case MakeTokenizer.TokenKind.Comment:
                    spans[i].Color = ColorType.Comment;
                    spans[i].TokenType = 3;
                    continue;
                case MakeTokenizer.TokenKind.SingleQuote:
                case MakeTokenizer.TokenKind.DoubleQuote:
                    spans[i].Color = ColorType.String;
                    spans[i].TokenType = 4;
                    continue;
                case MakeTokenizer.TokenKind.Space:
                    // A bare word at depth zero is taken as a command name. Inside brackets it
                    // breaks out and is colored as plain text.
                    if (level == 0)
                    {
                        spans[i].Color = ColorType.Keyword;
                        spans[i].TokenType = 2;
                        spans[i].Flags = ColorCategory.TriggerCompletion;
                        continue;
                    }
                    break;
                case MakeTokenizer.TokenKind.Bracket:
                    // An opening '(' directly after target_link_libraries triggers completion.
                    // Every bracket also gets the Brace flag, which is OR-ed after the assignment.
                    if (line[tokens[i].Start] == '(' && i > 0 && CMakeCompletionSource.IsTargetLinkCommand(line.Substring(tokens[i - 1].Start, tokens[i - 1].Length)))
                        spans[i].Flags = ColorCategory.TriggerCompletion;
                    spans[i].Flags |= ColorCategory.Brace;
                    break;
                case MakeTokenizer.TokenKind.Reference:
                    spans[i].Color = ColorType.Text;
                    spans[i].TokenType = 5;
                    // A one-character reference token triggers completion.
                    if (tokens[i].Length == 1)
                        spans[i].Flags = ColorCategory.TriggerCompletion;
                    continue;
                case MakeTokenizer.TokenKind.QuotedReference:
                    if (tokens[i].Length == 1)
                        spans[i].Flags = ColorCategory.TriggerCompletion;
                    spans[i].Color = ColorType.Text;
                    spans[i].TokenType = 6;
                    continue;
            }

            // Brackets, bare words inside brackets, and any other kind end up here as plain text
            // with token type 1.
            spans[i].Color = ColorType.Text;
            spans[i].TokenType = 1;
        }

        state = level | (int)kind << 24;
        return spans;
    }
}
