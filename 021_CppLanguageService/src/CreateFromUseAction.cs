/*
 * Base of the create-from-use quick actions offered for unresolved C++ symbols. Create chooses a
 * concrete action from the diagnostic kind and a token scan done by Analyze: a use followed by a
 * closed parenthesis list yields a constructor or function stub, an assignment ended by ';' yields
 * a field stub. When the user runs an action, Execute re-locates the use after any edits, repeats
 * Analyze on the current text, turns each recorded line/column point into a file offset through
 * OffsetMapper and OffsetTranslator, and hands the result to the subclass's ExecuteAction.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;

internal abstract class CreateFromUseAction
{
    protected readonly UseAnalysis analysis;
    protected readonly EditContext editState;

    protected CreateFromUseAction(UseAnalysis analysis, EditContext editState)
    {
        this.analysis = analysis;
        this.editState = editState;
    }

    /// <summary>
    /// Result of scanning a use site; each point stays TextPoint.Undefined when the scan did not
    /// find it, and IsValid needs a start point and a non-empty name.
    /// </summary>
    public struct UseAnalysis
    {
        public TextPoint StartPosition;
        public string Name;
        public TextPoint InitializerStart;
        public ReferenceQuery ExpressionSpan;
        public TextPoint InsertPosition;
        public ReferenceQuery InitializerSpan;

        public bool HasInsertPosition { get { return InsertPosition.IsValid; } }
        public bool HasInitializerStart { get { return InitializerStart.IsValid; } }
        public bool HasInitializerSpan { get { return InitializerSpan.IsFound(); } }
        public bool IsValid { get { return StartPosition.IsValid && !string.IsNullOrEmpty(Name); } }
    }

    /// <summary>
    /// Lets OffsetTranslator read and write the seven positions by index: 0 start, 1 initializer
    /// start, 2 and 3 expression start and end, 4 insert position, 5 and 6 initializer span start
    /// and end.
    /// </summary>
    private class OffsetMapper : OffsetTranslator.IMapper<ResolvedOffsets>
    {
        private IVsTextLines m_snapshot;

        public OffsetMapper(IVsTextLines snapshot) { m_snapshot = snapshot; }
        public int MemberCount { get { return 7; } }

        public int GetOffset(ref ResolvedOffsets context, int pos)
        {
            TextPoint point;
            switch (pos)
            {
                case 0: point = context.Analysis.StartPosition; break;
                case 1: point = context.Analysis.InitializerStart; break;
                case 2: point = context.Analysis.ExpressionSpan.Start; break;
                case 3: point = context.Analysis.ExpressionSpan.End; break;
                case 4: point = context.Analysis.InsertPosition; break;
                case 5: point = context.Analysis.InitializerSpan.Start; break;
                case 6: point = context.Analysis.InitializerSpan.End; break;
                default:
                    return 0;
            }

            // Undefined points read as 0 here; SetOffset then stores -1 for them, so consumers see
            // -1 instead of a real offset.
            if (!point.IsValid) return 0;
            int result;
            // Converts line and column to a character position in the text buffer; a failing
            // HRESULT throws.
            ErrorHandler.ThrowOnFailure(m_snapshot.GetPositionOfLineIndex(point.Line, point.Column, out result));
            return result;
        }

        public void SetOffset(ref ResolvedOffsets context, int pos, int offset)
        {
            switch (pos)
            {
                case 0: if (context.Analysis.StartPosition.IsValid) context.StartOffset = offset; else context.StartOffset = -1; break;
                case 1: if (context.Analysis.InitializerStart.IsValid) context.InitializerStartOffset = offset; else context.InitializerStartOffset = -1; break;
                case 2: if (context.Analysis.ExpressionSpan.Start.IsValid) context.ExpressionStart = offset; else context.ExpressionStart = -1; break;
                case 3: if (context.Analysis.ExpressionSpan.End.IsValid) context.ExpressionEnd = offset; else context.ExpressionEnd = -1; break;
                case 4: if (context.Analysis.InsertPosition.IsValid) context.InsertOffset = offset; else context.InsertOffset = -1; break;
                case 5: if (context.Analysis.InitializerSpan.Start.IsValid) context.InitializerSpanStart = offset; else context.InitializerSpanStart = -1; break;
                case 6: if (context.Analysis.InitializerSpan.End.IsValid) context.InitializerSpanEnd = offset; else context.InitializerSpanEnd = -1; break;
            }
        }
    }

    public struct EditContext
    {
        public ParseContext Editor;
        public CompletionContext TextBuffer;
    }

    /// <summary>
    /// Offsets of the analysis points in the file content, each -1 when its point was undefined.
    /// </summary>
    protected struct ResolvedOffsets
    {
        public UseAnalysis Analysis;
        public int StartOffset, InitializerStartOffset, ExpressionStart, ExpressionEnd, InsertOffset, InitializerSpanStart, InitializerSpanEnd;
    }

    public static CreateFromUseAction Create(FileSpan span, ParseContext context, CompletionContext completion, string text)
    {
        try
        {
            // Only the four unrecognized-symbol kinds can lead to an action; every other kind
            // returns null.
            switch ((UnresolvedSymbolKind)span.UnresolvedKind)
            {
                case UnresolvedSymbolKind.UnrecognizedCall:
                case UnresolvedSymbolKind.UnrecognizedIdentifier:
                case UnresolvedSymbolKind.UnrecognizedReference:
                case UnresolvedSymbolKind.UnrecognizedStructure:
                    {
                        var ctx = Analyze(span.Span.iStartLine, span.Span.iStartIndex, context, completion, text);
                        if (!ctx.IsValid) return null;

                        var newctx = new EditContext { Editor = context, TextBuffer = completion };
                        // An insert position exists only when Analyze found '(' after the name and
                        // reached its matching ')'.
                        if (ctx.HasInsertPosition)
                        {
                            // Unrecognized structures get the constructor action, which carries
                            // its with-fields follow-up; other kinds get a function stub.
                            if (span.UnresolvedKind == (int)UnresolvedSymbolKind.UnrecognizedStructure) return new CreateConstructorStubAction(ctx, newctx, true);
                            return new CreateFunctionStubAction(ctx, newctx, string.Format("Create function/method stub for '{0}'", ctx.Name));
                        }
                        else if (ctx.HasInitializerSpan) return new CreateFieldStubAction(ctx, newctx);
                        return null;
                    }
                default: return null;
            }
        }
        catch (Exception ex)
        {
            // Failures during analysis are logged and mean no action, so a scan problem does not
            // escape from Create.
            context.Logger.LogException(ex, "while trying to build a create-from-use action");
            return null;
        }
    }

    /// <summary>
    /// Scans forward from the use at (line, column). The first token must be the identifier; then
    /// '(' enters parameter mode, '=' enters assignment mode, anything else ends the scan. For
    /// 'foo(a, b)' depth drops below zero at the closing ')' and InsertPosition becomes that ')';
    /// for 'foo()' nothing lies between the parentheses, so InsertPosition becomes the '(' instead.
    /// </summary>
    internal static UseAnalysis Analyze(int line, int column, ParseContext context, CompletionContext completion, string text)
    {
        UseAnalysis ret = new UseAnalysis() { StartPosition = TextPoint.Undefined, InitializerStart = TextPoint.Undefined, ExpressionSpan = new ReferenceQuery(TextPoint.Undefined, TextPoint.Undefined), InsertPosition = TextPoint.Undefined, InitializerSpan = new ReferenceQuery(TextPoint.Undefined, TextPoint.Undefined), };

        using (var helper = new PreprocessorHelper.LineTokenizer(context, text, line, column, completion))
        {
            bool firstToken = true;
            bool insideParamteres = false, inFieldAssignment = false;
            int parameterCount = 0;
            TextPoint assignPos = TextPoint.Undefined;
            TextPoint parenthesisLocation = TextPoint.Undefined;
            int depth = 0;

            foreach (var tok in helper.EnumerateTokens(true, column, -1, false))
            {
                if (firstToken)
                {
                    // A non-identifier start returns the all-undefined result, which IsValid
                    // rejects.
                    if (tok.Token.Kind != CompletionMode.TokenKind.Identifier) return ret;
                    // The diagnostic must point exactly at the token start; the exception is then
                    // logged by Create or propagates from Execute.
                    if (tok.Line != line || tok.Token.Start != column) throw new Exception("Error location is not pointing at start of token");
                    ret.StartPosition = new TextPoint(tok.Line, tok.Token.Start);
                    ret.Name = helper.GetTokenText(tok);
                    firstToken = false;
                }
                else if (!insideParamteres && !inFieldAssignment)
                {
                    string tokstr = helper.GetTokenText(tok);
                    if (tokstr == "(") { parenthesisLocation = new TextPoint(tok.Line, tok.Token.Start); insideParamteres = true; }
                    else if (tokstr == "=") inFieldAssignment = true;
                    else break;
                }
                else if (insideParamteres)
                {
                    string tokstr = helper.GetTokenText(tok);
                    if (tokstr == "(") depth++;
                    else if (tokstr == ")") { if (--depth < 0) { if (parameterCount == 0) { ret.InsertPosition = parenthesisLocation; break; } ret.InsertPosition = new TextPoint(tok.Line, tok.Token.Start); break; } }
                    // Counts every inner token, commas and nested parentheses included, so the
                    // count only tells an empty list from a non-empty one.
                    ++parameterCount;
                }
                else if (inFieldAssignment)
                {
                    // The first token after '=' opens the initializer span and the ';' token
                    // closes it; with no ';' the span stays undefined and no field action is
                    // offered.
                    if (!assignPos.IsValid) assignPos = new TextPoint(tok.Line, tok.Token.Start);
                    if (helper.GetTokenText(tok) == ";") { ret.InitializerSpan = new ReferenceQuery(assignPos, new TextPoint(tok.Line, tok.Token.Start)); break; }
                }
            }

            // A separate pass reads the whole expression around the column; failing to find its
            // span throws.
            var expanded = CppParseController.ExpressionScanner.ReadExpression(helper, helper.EnumerateTokens(false, column, -1, false));
            if (expanded == null) throw new Exception(string.Format("Cannot determine the span of the expression at ({0},{1})", line, column));
            ret.ExpressionSpan = expanded.GetSpan();
            if (!ret.ExpressionSpan.IsFound()) throw new Exception(string.Format("Cannot determine the span of the expression at ({0},{1})", line, column));

            bool eq = false;
            // If the first token seen is '=', the token after it becomes InitializerStart; any
            // other first token ends the loop with InitializerStart undefined.
            foreach (var word in helper.EnumerateTokens(false, ret.ExpressionSpan.Start.Column, ret.ExpressionSpan.Start.Line, false))
            {
                if (helper.GetTokenText(word) == "=") eq = true;
                else if (eq) { ret.InitializerStart = new TextPoint(word.Line, word.Token.Start); break; }
                else break;
            }
        }

        return ret;
    }

    /// <summary>
    /// The stored start position is mapped through the file's change tracking, then the site is
    /// analyzed again on the buffer's current text so the offsets match what is there now.
    /// </summary>
    public bool Execute(DiagnosticsFile file)
    {
        TextPoint start = file.ResolvePosition(analysis.StartPosition, TextChangeTracker.MatchMode.Any);
        if (!start.IsValid) throw new Exception("The code modifications since last check interfere with create-from-usage logic");
        string text = editState.TextBuffer.GetText();
        var updctx = Analyze(start.Line, start.Column, editState.Editor, editState.TextBuffer, text);

        if (!updctx.IsValid) throw new Exception("The code modifications since last check interfere with create-from-usage logic");
        IVsTextLines lines = editState.TextBuffer.GetTextLines();
        // A one-element array because OffsetTranslator works on arrays of records and the mapper
        // fills them through ref parameters.
        var pos = new ResolvedOffsets[1];

        var src = editState.Editor.FileManager.GetFileContent(editState.Editor.FileName);
        if (src == null) throw new Exception("Cannot get the contents of " + editState.Editor.FileName);
        pos[0].Analysis = updctx;
        // The subclass receives positions from the fresh analysis, not the ones captured when
        // Create ran.
        OffsetTranslator.Translate<ResolvedOffsets>(src.Utf8Bytes, pos, new OffsetMapper(lines));
        return ExecuteAction(file, start, pos[0]);
    }

    protected abstract bool ExecuteAction(DiagnosticsFile file, TextPoint position, ResolvedOffsets offsets);
    /// <summary>
    /// Null by default; among the actions here only the constructor action overrides it.
    /// </summary>
    public virtual CreateFromUseAction FollowUpAction { get { return null; } }
}
