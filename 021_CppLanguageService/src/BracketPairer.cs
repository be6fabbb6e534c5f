/*
 * Automatically inserts the matching closer when an opening bracket or quote is typed, remembers
 * each inserted pair, and removes a duplicate closer when the user types over one. HandleTypedChar
 * first drops orphaned entries, then handles a typed closer, then decides from the lexer token at
 * the caret whether to call CloseQuote. CloseQuote adds entries to the shared insertedParens_
 * list. UpdatePairs moves, orphans or drops those entries after text is moved elsewhere. The code
 * treats the typed character as already in the buffer, just left of the caret.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;


/// <summary>
/// Tracks pairs of chars (quotes, parens etc...)
/// </summary>
internal class BracketPairer
{
    /// <summary>
    /// The two strings are aligned by index: the character at position i in ch_left closes with the
    /// character at position i in ch_right, and quotes close with themselves.
    /// </summary>
    private readonly string ch_left = "([<\"'{";      // Left characters for quotes/parens etc...
    private readonly string ch_right = ")]>\"'}";     // Right counterparts

    private class PairEntry
    {
        public TextPoint OpenAt, CloseAt;       // Positions of the inserted pair
        public int PairIndex;                   // Index in ch_left/ch_right
        /// <summary>
        /// Set by UpdatePairs when an empty pair's closer lands on its opener's position; the next
        /// HandleTypedChar call removes the entry.
        /// </summary>
        public bool Orphaned;
    }

    List<PairEntry> insertedParens_ = new List<PairEntry>();

    /// <summary>
    /// Read only through IsEnabled, and only when non-blank text follows the caret, so closers are
    /// still added at the end of a line while this is false.
    /// </summary>
    bool enabled_ = false;

    /// <summary>
    /// Handle replacements in the editor
    /// </summary>
    /// <param name="iView"></param>
    /// <param name="ch"></param>
    /// <param name="iDoc"></param>
    public void HandleTypedChar(IVsTextView iView, char ch, CompletionContext iDoc)
    {
        if (ch_left == null || ch_right == null)
            return;

        int i;

        // Drops every orphaned entry. A backspace at the column just left of the orphan's recorded
        // closer also deletes one character there: CloseAt (3,5) with the caret at (3,4) removes
        // the character at (3,4).
        for (i = 0; i < insertedParens_.Count; i++)
        {
            var range = new TextPoint(-1, -1);
            if (insertedParens_[i].Orphaned)
            {
                // range.IsValid is read as "the position is already known", so the caret is asked for
                // once at most.
                if (!range.IsValid)
                    ErrorHandler.ThrowOnFailure(iView.GetCaretPos(out range.Line, out range.Column));

                var parenPos = insertedParens_[i].CloseAt;

                parenPos.Column--;

                // Decrementing after RemoveAt keeps the next entry from being skipped.
                insertedParens_.RemoveAt(i--);

                if (ch == '\b' && TextPoint.AreEqual(range, parenPos))
                    iView.ReplaceTextOnLine(range.Line, range.Column, 1, "", 0);
            }
        }

        int l, c;
        TextPoint iPos;
        int j;

        // A typed closer that sits in front of a closer this class inserted is collapsed into one.
        if (ch_right.IndexOf(ch) != -1)
        {
            ErrorHandler.ThrowOnFailure(iView.GetCaretPos(out l, out c));

            iPos = new TextPoint(l, c);

            for (j = 0; j < insertedParens_.Count; j++)
            {
                // c > 0 guards the c - 1 read below.
                if (TextPoint.AreEqual(insertedParens_[j].CloseAt, iPos) && c > 0)
                {
                    var s = iDoc.GetText(l, c - 1, l, c + 1);
                    // Only two identical characters ch on both sides of the caret count as a
                    // duplicate; the first mismatch ends the whole search.
                    if (s == null || s.Length != 2 || s[0] != ch || s[1] != ch)
                        break;

                    insertedParens_.RemoveAt(j);

                    iView.ReplaceTextOnLine(l, c - 1, 1, "", 0);
                    // After the character at c - 1 is deleted, the remaining closer shifts to c -
                    // 1, so caret column c lands just past it.
                    iView.SetCaretPos(l, c);

                    j--;
                }
            }
        }



        int startIndex = ch_left.IndexOf(ch);
        // The bound check keeps ch_right[startIndex] in range inside CloseQuote.
        if (startIndex < 0 || startIndex >= ch_right.Length)
            // Not the kind of char we react to
            return;

        int CaretLine, CaretColumn;

        ErrorHandler.ThrowOnFailure(iView.GetCaretPos(out CaretLine, out CaretColumn));

        string line = iDoc.GetLine(CaretLine);

        bool validNextChar = false;

        // Finds the first non-blank character after the caret. A closer this class inserted does
        // not count as following text, so "(|)" still auto-closes.
        for (int stri = CaretColumn; stri < line.Length; stri++)
        {
            if (line[stri] != ' ' && line[stri] != '\t')
            {
                bool isParen = false;

                if (ch_right.IndexOf(line[stri]) != -1)
                {
                    var pos = new TextPoint(CaretLine, stri);
                    foreach (var p in insertedParens_)
                        if (TextPoint.AreEqual(p.CloseAt, pos))
                        {
                            isParen = true;
                            break;
                        }
                }

                if (isParen)
                    break;      

                validNextChar = true;
                break;
            }
        }

        if (validNextChar && !IsEnabled)
            return;

        // The lexer state at the caret decides which characters get closed.
        var tok = iDoc.GetTokenAt(CaretLine, CaretColumn);
        var tt = CppCompletionSource.GetTokenKind(tok.State);

        // Right at the start of an include token, only '<' and '"' are closed. Every other
        // character is ignored, even in string context.
        if (tt == CompletionMode.TokenKind.Include && tok.Start == CaretColumn - 1)
        {
            if (ch == '<' || ch == '\"')
                CloseQuote(iView, CaretLine, CaretColumn, startIndex);
            return;
        }

        if (tt == CompletionMode.TokenKind.String)
        {
            if (ch != '<')
                CloseQuote(iView, CaretLine, CaretColumn, startIndex);
        }
        else if (tt == CompletionMode.TokenKind.Operator || tt == CompletionMode.TokenKind.Identifier)
        {
            // For operator and identifier tokens, only a quote typed just after the token start is
            // closed.
            if (tok.Start == CaretColumn - 1 && (ch == '\'' || ch == '\"'))
                CloseQuote(iView, CaretLine, CaretColumn, startIndex);
        }
    }

    /// <summary>
    /// Automatically add a close quote
    /// </summary>
    /// <param name="iView"></param>
    /// <param name="CaretLine"></param>
    /// <param name="CaretColumn"></param>
    /// <param name="startIndex"></param>
    private void CloseQuote(IVsTextView iView, int CaretLine, int CaretColumn, int startIndex)
    {
        // OpenAt is recorded one column left of the caret, so column 0 has no opener to pair with.
        if (CaretColumn <= 0)
            return;

        iView.ReplaceTextOnLine(CaretLine, CaretColumn, 0, new String(ch_right[startIndex], 1), 1);
        // The closer goes in at the caret, and the caret is put back so it sits between the pair.
        iView.SetCaretPos(CaretLine, CaretColumn);

        insertedParens_.Add(new PairEntry()
        {
            OpenAt = new TextPoint(CaretLine, CaretColumn - 1),
            CloseAt = new TextPoint(CaretLine, CaretColumn),
            PairIndex = startIndex
        });
    }

    /// <summary>
    /// Handle drag and drop and clipboard pasting
    /// </summary>
    /// <param name="iDoc"></param>
    /// <param name="openingPos"></param>
    /// <param name="origClosingPos"></param>
    /// <param name="closingPos"></param>
    internal void UpdatePairs(CompletionContext iDoc, TextPoint openingPos, TextPoint origClosingPos, TextPoint closingPos)
    {
        for (int i = 0; i < insertedParens_.Count; i++)
        {
            // An empty pair (closer directly after opener) whose closer moved onto the opener's
            // own position becomes orphaned rather than being shifted.
            if (TextPoint.AreEqual(openingPos, insertedParens_[i].OpenAt) && 
                TextPoint.AreEqual(origClosingPos, insertedParens_[i].CloseAt) &&
                TextPoint.AreEqual(closingPos, openingPos) && 
                origClosingPos.Line == openingPos.Line && origClosingPos.Column == openingPos.Column + 1)
            {
                insertedParens_[i].Orphaned = true;
            }
            else if (insertedParens_[i].Orphaned || (TextPoint.IsAfter(openingPos, insertedParens_[i].OpenAt) && !TextPoint.IsAfter(origClosingPos, insertedParens_[i].CloseAt)))
            {
                // On the same line the closer keeps its offset: CloseAt (4,12), origClosingPos
                // (4,10) and closingPos (6,3) give (6,5).
                if (origClosingPos.Line == insertedParens_[i].CloseAt.Line)
                {
                    insertedParens_[i].CloseAt.Line = closingPos.Line;
                    insertedParens_[i].CloseAt.Column = closingPos.Column + (insertedParens_[i].CloseAt.Column - origClosingPos.Column);
                }
                else
                {
                    // On a later line only the line number shifts by the same delta; the column is
                    // unchanged.
                    insertedParens_[i].CloseAt.Line = closingPos.Line + (insertedParens_[i].CloseAt.Line - origClosingPos.Line);
                }
            }
            else
            {
                // Entries outside the moved range are forgotten.
                insertedParens_.RemoveAt(i--);
            }
        }
    }

    public bool IsEnabled { get { return enabled_; } set { enabled_ = value; } }
}
