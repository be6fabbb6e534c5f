/*
 * Lets a WinForms control show many lines of text on a grid of equal-sized character cells.
 * LineDocument holds the lines behind a lock. The browser's scroll bar Value is the first line
 * shown, and CharacterSize converts lines and columns to pixels by multiplication. The caret is a
 * TextLocation, and an optional anchor at the other end of the selection pairs with it. Keys,
 * mouse and Search move them through MoveCaret or EnsureVisible and then report through
 * OnEditingAction. OnPaint draws the background, the selection highlight, the coloured chunks, the
 * caret and then the side bar.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace ObraVik.GUI.WinForms
{
    /// <summary>
    /// A place in a ColoredTextBrowser's document: a line and a column in it.
    /// </summary>
    public struct TextLocation : IComparable<TextLocation>
    {
        /// <summary>
        /// Zero-based. A column equal to the line's length means the place after its last
        /// character.
        /// </summary>
        public int Line, Column;

        public TextLocation(int line, int column)
        {
            Line = line;
            Column = column;
        }

        public int CompareTo(TextLocation other)
        {
            // Line decides first, then column: (2,10) sorts before (3,0). GetSelection uses this
            // order to find which of anchor and caret comes first.
            return Line != other.Line ? Line.CompareTo(other.Line) : Column.CompareTo(other.Column);
        }
    }

    /// <summary>
    /// Columns First (inclusive) to Last (exclusive) of a line drawn with Brush; a chunk with a
    /// TextColorBrush is drawn over that colour, as search matches are.
    /// </summary>
    public class ColoredChunk
    {
        /// <summary>
        /// Only the colour of a SolidBrush is used for the text. A null or non-solid brush draws in
        /// ForeColor.
        /// </summary>
        public Brush Brush;
        /// <summary>
        /// Filled as a rectangle behind the chunk's cells before its text is drawn.
        /// </summary>
        public Brush TextColorBrush;
        /// <summary>
        /// OnPaint clips these to the line: a First below 0 counts as 0, a Last beyond the text
        /// counts as its length, and empty chunks are skipped.
        /// </summary>
        public int First, Last;
    }

    /// <summary>
    /// What moved the caret: keys and searches navigate; a click or a drag puts it elsewhere.
    /// </summary>
    public enum EditingAction
    {
        Navigation,
        MouseClick,
        Selection,
    }

    /// <summary>
    /// A strip drawn at the left of a ColoredTextBrowser beside its lines (the GDB console's command
    /// timings).
    /// </summary>
    public interface VerticalSideBar
    {
        /// <summary>
        /// Called last in OnPaint with a rectangle as wide as GetSideBarWidth and as tall as the
        /// client area.
        /// </summary>
        void Paint(Graphics graphics, Rectangle rectangle, SizeF singleCharacterSize, int totalLines, int firstVisibleLine, int visibleLineCount, ColoredTextBrowser editor);
        /// <summary>
        /// The text columns start at this width.
        /// </summary>
        int GetSideBarWidth(ColoredTextBrowser editor, Graphics graphics, int totalLines);
        /// <summary>
        /// relatedVisibleLine is the row counted from the top of the view, not a document line. The
        /// return value is not used here.
        /// </summary>
        bool RequestToolTip(Point relativePoint, ColoredTextBrowser browser, int firstVisibleLine, int visibleLineCount, SizeF singleCharacterSize, int relatedVisibleLine);
    }

    /// <summary>
    /// A read-only view of many lines of text in a fixed-width font, each line coloured by the
    /// chunks a derived class gives (RetrieveChunks), with a caret, a selection, search, copy and
    /// an optional side bar. Lines may be appended from any thread; the view follows them when
    /// RefreshAvailableLines is called on the UI thread.
    /// </summary>
    public class ColoredTextBrowser : UserControl
    {
        /// <summary>
        /// The lines of a ColoredTextBrowser; safe to change from any thread.
        /// </summary>
        public class LineDocument
        {
            /// <summary>
            /// Every access locks the list itself, so appends from a worker thread cannot
            /// interleave with painting.
            /// </summary>
            readonly List<string> _Lines = new List<string>();

            public void Clear()
            {
                lock (_Lines)
                    _Lines.Clear();
            }

            public void Append(string line)
            {
                lock (_Lines)
                    _Lines.Add(line ?? "");
            }

            public int LineCount
            {
                get { lock (_Lines) return _Lines.Count; }
            }

            public string this[int line]
            {
                get
                {
                    // A line outside the range reads as "". Painting or hit testing a line that
                    // another thread has just cleared therefore gets empty text instead of an
                    // exception.
                    lock (_Lines)
                        return line >= 0 && line < _Lines.Count ? _Lines[line] : "";
                }
            }
        }

        /// <summary>
        /// Its Value is the first visible line. RefreshAvailableLines sets Maximum and LargeChange
        /// from the document size.
        /// </summary>
        readonly VScrollBar _ScrollBar = new VScrollBar { Dock = DockStyle.Right, Minimum = 0, Maximum = 0 };
        VerticalSideBar _SideBar;
        bool _SideBarHidden;
        /// <summary>
        /// Empty means not yet measured. Changing the font resets it.
        /// </summary>
        SizeF _CharSize;

        protected TextLocation _CurrentLocation;
        /// <summary>
        /// The fixed end of the selection; null when nothing is selected.
        /// </summary>
        TextLocation? _SelectionAnchor;
        /// <summary>
        /// True from a left-button press until release, so mouse moves in between extend the
        /// selection.
        /// </summary>
        bool _Selecting;

        public ColoredTextBrowser()
        {
            Font = new Font(FontFamily.GenericMonospace, 9);
            BackColor = SystemColors.Window;
            ForeColor = SystemColors.WindowText;
            Cursor = Cursors.IBeam;
            // UserPaint with AllPaintingInWmPaint puts all drawing, background included, in
            // OnPaint. Selectable lets the control take focus and so receive keys.
            SetStyle(ControlStyles.Selectable | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            // Scrolling by any means repaints, since the first visible line changed.
            _ScrollBar.ValueChanged += (s, e) => Invalidate();
            Controls.Add(_ScrollBar);
        }

        /// <summary>
        /// Lines may be appended from any thread, but the scroll range only follows after
        /// RefreshAvailableLines.
        /// </summary>
        public LineDocument Document { get; } = new LineDocument();

        public bool ReadOnlyMode { get; set; }

        public bool DoubleBufferedRendering
        {
            get { return DoubleBuffered; }
            set { DoubleBuffered = value; }
        }

        public TextLocation CurrentLocation => _CurrentLocation;

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            _CharSize = SizeF.Empty;
            Invalidate();
        }

        public SizeF CharacterSize
        {
            get
            {
                if (_CharSize.IsEmpty)
                {
                    // Ten wide characters are measured and divided by 10 to get one cell's width
                    // with less rounding error: 70 px for the ten gives 7.0. The height is at
                    // least Font.Height.
                    var size = TextRenderer.MeasureText("MMMMMMMMMM", Font, Size.Empty, TextFormatFlags.NoPadding);
                    _CharSize = new SizeF(size.Width / 10f, Math.Max(size.Height, Font.Height));
                }
                return _CharSize;
            }
        }

        public int FirstVisibleLine => _ScrollBar.Value;

        /// <summary>
        /// Only whole rows count, and never fewer than 1: a client height of 100 with 13 px rows
        /// gives 7.
        /// </summary>
        public int VisibleLineCount => Math.Max(1, (int)(ClientSize.Height / CharacterSize.Height));

        /// <summary>
        /// Chunks to draw a line with; null draws it whole in ForeColor.
        /// </summary>
        protected virtual ColoredChunk[] RetrieveChunks(int line)
        {
            // The base class colours nothing; derived classes return chunks per line.
            return null;
        }

        protected void SetSideBar(VerticalSideBar sideBar)
        {
            _SideBar = sideBar;
            Invalidate();
        }

        protected bool SideBarHidden
        {
            get { return _SideBarHidden; }
            set { _SideBarHidden = value; Invalidate(); }
        }

        int SideBarWidth(Graphics graphics)
        {
            // A missing or hidden side bar takes no width, so text and hit tests start at x = 0.
            if (_SideBar == null || _SideBarHidden)
                return 0;
            return _SideBar.GetSideBarWidth(this, graphics, Document.LineCount);
        }

        /// <summary>
        /// Follows the lines appended since the last call: the scroll range grows and the view is
        /// repainted.
        /// </summary>
        protected void RefreshAvailableLines()
        {
            // From another thread the call is queued on the UI thread and returns at once, so the
            // scroll bar is only touched on the UI thread.
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(RefreshAvailableLines));
                return;
            }
            int visible = VisibleLineCount;
            int maxFirst = Math.Max(0, Document.LineCount - visible);
            _ScrollBar.LargeChange = visible;
            _ScrollBar.Maximum = maxFirst + visible - 1;
            // After the document shrinks or is cleared, the view is pulled back into the new
            // range.
            if (_ScrollBar.Value > maxFirst)
                _ScrollBar.Value = maxFirst;
            Invalidate();
        }

        public void ScrollToLastLine(bool repaint)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() => ScrollToLastLine(repaint)));
                return;
            }
            // The range is refreshed first so the new Value is within Maximum.
            RefreshAvailableLines();
            // This puts the last line on the bottom row: 100 lines with 20 visible gives a first
            // line of 80.
            _ScrollBar.Value = Math.Max(0, Document.LineCount - VisibleLineCount);
            if (repaint)
                Invalidate();
        }

        public void RepaintVisibleLines()
        {
            Invalidate();
        }

        void EnsureVisible(int line)
        {
            RefreshAvailableLines();
            if (line < _ScrollBar.Value)
                _ScrollBar.Value = Math.Max(0, line);
            else if (line >= _ScrollBar.Value + VisibleLineCount)
                _ScrollBar.Value = Math.Max(0, Math.Min(line - VisibleLineCount + 1, Document.LineCount - 1));
        }

        /// <summary>
        /// A search found a snippet at location (active), or the found snippet is gone (inactive,
        /// which also drops the selection).
        /// </summary>
        protected virtual void OnHighlightedSnippetChanged(bool active, TextLocation location)
        {
            // The caret stays where it is; only the anchor goes.
            if (!active)
                _SelectionAnchor = null;
            Invalidate();
        }

        /// <summary>
        /// The base only repaints. selectionActive tells overriders whether an anchor exists.
        /// </summary>
        protected virtual void OnEditingAction(TextLocation oldLocation, TextLocation newLocation, bool selectionActive, EditingAction actionType)
        {
            Invalidate();
        }

        void MoveCaret(TextLocation location, bool select, EditingAction action)
        {
            var old = _CurrentLocation;
            // A Shift move keeps an existing anchor or starts one at the old caret; a plain move
            // clears it. Two Shift+Right presses from (0,3) leave the anchor at (0,3) and the
            // caret at (0,5).
            if (select && _SelectionAnchor == null)
                _SelectionAnchor = old;
            else if (!select)
                _SelectionAnchor = null;
            _CurrentLocation = location;
            // The view is scrolled before OnEditingAction runs, so overriders see the caret on
            // screen.
            EnsureVisible(location.Line);
            OnEditingAction(old, location, _SelectionAnchor.HasValue, action);
        }

        /// <summary>
        /// The caret's place one character after (forward) or before it, crossing line ends.
        /// </summary>
        protected TextLocation MoveLocation(bool forward)
        {
            var loc = _CurrentLocation;
            if (forward)
            {
                if (loc.Column < Document[loc.Line].Length)
                    return new TextLocation(loc.Line, loc.Column + 1);
                // Past a line's end, forward goes to column 0 of the next line. At the document's
                // end it stays put.
                if (loc.Line + 1 < Document.LineCount)
                    return new TextLocation(loc.Line + 1, 0);
                return loc;
            }
            if (loc.Column > 0)
                return new TextLocation(loc.Line, loc.Column - 1);
            // At column 0, backward goes to the end of the previous line.
            if (loc.Line > 0)
                return new TextLocation(loc.Line - 1, Document[loc.Line - 1].Length);
            return loc;
        }

        /// <summary>
        /// Finds text from start (downwards, or upwards before start), wrapping around the document
        /// when asked; a match becomes the selection with the caret at its start.
        /// </summary>
        public bool Search(TextLocation start, string text, bool searchUp, bool caseInsensitive, bool wrapAround, bool selectResult)
        {
            int count = Document.LineCount;
            if (string.IsNullOrEmpty(text) || count == 0)
                return false;

            var comparison = caseInsensitive ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture;
            int startLine = Math.Min(Math.Max(start.Line, 0), count - 1);
            // There are count + 1 steps. With wrapAround the last step comes back to the start
            // line to search the part of it that step 0 skipped.
            for (int step = 0; step <= count; step++)
            {
                int line = searchUp ? startLine - step : startLine + step;
                if (wrapAround)
                    line = ((line % count) + count) % count;
                else if (line < 0 || line >= count)
                    break;

                string lineText = Document[line];
                int column;
                if (!searchUp)
                {
                    // Downward, step 0 starts at the start column itself, so a match beginning
                    // there is found. Later lines are searched from column 0.
                    int from = step == 0 ? Math.Min(start.Column, lineText.Length) : 0;
                    // On the wrapped final step, only the first start.Column characters of the
                    // start line are searched, so a match must end by the start column.
                    column = step == count ? lineText.IndexOf(text, 0, Math.Min(lineText.Length, Math.Max(start.Column, 0)), comparison) : lineText.IndexOf(text, from, comparison);
                }
                else
                {
                    int before = step == 0 ? Math.Min(start.Column, lineText.Length) : lineText.Length;
                    // Upward, step 0 searches backward from just before the start column, and
                    // later lines from their end. With nothing before the column (before 0), step
                    // 0 has no match.
                    column = before == 0 ? -1 : lineText.LastIndexOf(text, before - 1, comparison);
                    if (column >= 0 && step == 0 && column >= start.Column)
                        column = -1;
                }

                if (column >= 0)
                {
                    var found = new TextLocation(line, column);
                    if (selectResult)
                    {
                        var old = _CurrentLocation;
                        _CurrentLocation = found;
                        // The anchor goes at the match's end and the caret at its start, so
                        // SelectedText gives the match. A following upward search from the caret
                        // then looks before it.
                        _SelectionAnchor = new TextLocation(line, column + text.Length);
                        EnsureVisible(line);
                        OnEditingAction(old, found, true, EditingAction.Navigation);
                    }
                    // Reported whether or not the match was selected.
                    OnHighlightedSnippetChanged(true, found);
                    return true;
                }
            }
            return false;
        }

        bool GetSelection(out TextLocation start, out TextLocation end)
        {
            start = end = _CurrentLocation;
            // An anchor equal to the caret counts as no selection. Both outputs are then the
            // caret.
            if (!_SelectionAnchor.HasValue || _SelectionAnchor.Value.CompareTo(_CurrentLocation) == 0)
                return false;
            if (_SelectionAnchor.Value.CompareTo(_CurrentLocation) < 0)
                start = _SelectionAnchor.Value;
            else
                end = _SelectionAnchor.Value;
            return true;
        }

        public string SelectedText
        {
            get
            {
                TextLocation start, end;
                if (!GetSelection(out start, out end))
                    return "";
                var sb = new StringBuilder();
                for (int line = start.Line; line <= end.Line; line++)
                {
                    string text = Document[line];
                    // Columns are clamped to the line's length. Lines inside the selection are
                    // taken whole, with a newline between lines but none after the last. From
                    // (1,2) to (2,3) over "abcdef" and "xyz12" this gives "cdef", a newline, then
                    // "xyz".
                    int from = line == start.Line ? Math.Min(start.Column, text.Length) : 0;
                    int to = line == end.Line ? Math.Min(end.Column, text.Length) : text.Length;
                    sb.Append(text, from, Math.Max(0, to - from));
                    if (line != end.Line)
                        sb.Append(Environment.NewLine);
                }
                return sb.ToString();
            }
        }

        public void SelectAll()
        {
            // For an empty document, last is 0 and Document[0] is "", so anchor and caret are both
            // (0,0) and nothing is selected.
            int last = Math.Max(0, Document.LineCount - 1);
            _SelectionAnchor = new TextLocation(0, 0);
            _CurrentLocation = new TextLocation(last, Document[last].Length);
            Invalidate();
        }

        public void CopySelection()
        {
            string text = SelectedText;
            // Clipboard.SetText rejects an empty string, so an empty selection leaves the
            // clipboard as it was.
            if (text.Length > 0)
                Clipboard.SetText(text);
        }

        TextLocation HitTest(Point point)
        {
            int sideBar;
            using (var g = CreateGraphics())
                sideBar = SideBarWidth(g);
            var size = CharacterSize;
            // The row under the point, offset by the first visible line and clamped to the
            // document.
            int line = FirstVisibleLine + (int)(point.Y / size.Height);
            line = Math.Max(0, Math.Min(line, Document.LineCount - 1));
            // Rounded to the nearest cell boundary, so a click on the right half of a character
            // puts the caret after it. With 7 px cells and a 20 px side bar, x = 45 gives 25/7 =
            // 3.57, which is column 4.
            int column = (int)Math.Round((point.X - sideBar) / size.Width);
            return new TextLocation(line, Math.Max(0, Math.Min(column, Document[line].Length)));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Focus lets keys reach OnKeyDown, and OnPaint draws the caret only while the control
            // is focused.
            Focus();
            if (e.Button != MouseButtons.Left || Document.LineCount == 0)
                return;
            _Selecting = true;
            // Shift+click extends the selection from the current caret; a plain click drops it.
            MoveCaret(HitTest(e.Location), (ModifierKeys & Keys.Shift) != 0, EditingAction.MouseClick);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_Selecting && e.Button == MouseButtons.Left && Document.LineCount > 0)
            {
                var loc = HitTest(e.Location);
                // The caret moves only when the cell under the mouse changes, not on every pixel.
                if (loc.CompareTo(_CurrentLocation) != 0)
                    MoveCaret(loc, true, EditingAction.Selection);
                return;
            }

            // When no drag is under way, hovering over the side bar asks it for a tooltip for that
            // row.
            if (_SideBar != null && !_SideBarHidden)
            {
                using (var g = CreateGraphics())
                {
                    var size = CharacterSize;
                    if (e.X < SideBarWidth(g))
                        _SideBar.RequestToolTip(e.Location, this, FirstVisibleLine, VisibleLineCount, size, (int)(e.Y / size.Height));
                }
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _Selecting = false;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            int max = Math.Max(0, Document.LineCount - VisibleLineCount);
            // A wheel notch of 120 scrolls 3 lines; a positive delta scrolls up. The value is
            // clamped so the last page never scrolls past the end.
            _ScrollBar.Value = Math.Max(0, Math.Min(max, _ScrollBar.Value - e.Delta / 40));
        }

        /// <summary>
        /// WinForms otherwise uses these keys to move focus, so they would never reach OnKeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Up:
                case Keys.Down:
                case Keys.Left:
                case Keys.Right:
                case Keys.PageUp:
                case Keys.PageDown:
                case Keys.Home:
                case Keys.End:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Keys already handled by an event handler are ignored, as is every key on an empty
            // document.
            if (e.Handled || Document.LineCount == 0)
                return;

            if (e.Control && e.KeyCode == Keys.C)
            {
                CopySelection();
                e.Handled = true;
                return;
            }
            if (e.Control && e.KeyCode == Keys.A)
            {
                SelectAll();
                e.Handled = true;
                return;
            }

            var loc = _CurrentLocation;
            int last = Document.LineCount - 1;
            switch (e.KeyCode)
            {
                case Keys.Left: loc = MoveLocation(false); break;
                case Keys.Right: loc = MoveLocation(true); break;
                // Up, Down and the page keys keep the column; it is clamped to the new line's
                // length below. The column is not remembered, so (4,30) moved down to a
                // 10-character line becomes (5,10) and stays there.
                case Keys.Up: loc.Line = Math.Max(0, loc.Line - 1); break;
                case Keys.Down: loc.Line = Math.Min(last, loc.Line + 1); break;
                case Keys.PageUp: loc.Line = Math.Max(0, loc.Line - VisibleLineCount); break;
                case Keys.PageDown: loc.Line = Math.Min(last, loc.Line + VisibleLineCount); break;
                // With Ctrl, Home and End go to the document's start and end instead of the
                // line's.
                case Keys.Home: loc = e.Control ? new TextLocation(0, 0) : new TextLocation(loc.Line, 0); break;
                case Keys.End: loc = e.Control ? new TextLocation(last, Document[last].Length) : new TextLocation(loc.Line, Document[loc.Line].Length); break;
                // Any other key returns without setting Handled.
                default: return;
            }
            loc.Column = Math.Min(loc.Column, Document[loc.Line].Length);
            MoveCaret(loc, e.Shift, EditingAction.Navigation);
            e.Handled = true;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            RefreshAvailableLines();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // With AllPaintingInWmPaint and UserPaint nothing else erases the control, so the
            // whole background is filled here.
            using (var back = new SolidBrush(BackColor))
                g.FillRectangle(back, ClientRectangle);

            var size = CharacterSize;
            int sideBar = SideBarWidth(g);
            int first = FirstVisibleLine;
            // One extra row, so a partly visible line at the bottom is drawn too.
            int visible = VisibleLineCount + 1;
            int count = Document.LineCount;
            TextLocation selStart, selEnd;
            bool hasSelection = GetSelection(out selStart, out selEnd);

            using (var fore = new SolidBrush(ForeColor))
            {
                for (int line = first; line < count && line < first + visible; line++)
                {
                    string text = Document[line];
                    float y = (line - first) * size.Height;
                    if (hasSelection && line >= selStart.Line && line <= selEnd.Line)
                    {
                        int from = line == selStart.Line ? selStart.Column : 0;
                        // Lines the selection passes through are highlighted one cell past their
                        // text, showing the line break as selected.
                        int to = line == selEnd.Line ? selEnd.Column : text.Length + 1;
                        g.FillRectangle(SystemBrushes.Highlight, sideBar + from * size.Width, y, Math.Max(0, to - from) * size.Width, size.Height);
                    }

                    // Without chunks, one chunk covers the whole line in ForeColor; Last is
                    // clipped to the text length below.
                    var chunks = RetrieveChunks(line) ?? new[] { new ColoredChunk { Brush = fore, First = 0, Last = int.MaxValue } };
                    foreach (var chunk in chunks)
                    {
                        int from = Math.Max(0, chunk.First);
                        int to = Math.Min(text.Length, chunk.Last);
                        if (to <= from)
                            continue;
                        float x = sideBar + from * size.Width;
                        if (chunk.TextColorBrush != null)
                            g.FillRectangle(chunk.TextColorBrush, x, y, (to - from) * size.Width, size.Height);
                        // Each chunk is drawn at its own cell column, so character spacing comes
                        // from the grid and not from the renderer.
                        TextRenderer.DrawText(g, text.Substring(from, to - from), Font, new Point((int)x, (int)y), ((chunk.Brush ?? fore) as SolidBrush)?.Color ?? ForeColor, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
                    }
                }
            }

            // The caret is a vertical line at the left edge of its cell, drawn only when focused
            // and within the drawn rows.
            if (Focused && _CurrentLocation.Line >= first && _CurrentLocation.Line < first + visible)
            {
                float x = sideBar + _CurrentLocation.Column * size.Width;
                float y = (_CurrentLocation.Line - first) * size.Height;
                g.DrawLine(SystemPens.WindowText, x, y, x, y + size.Height);
            }

            // The side bar is drawn last, in its own strip left of the text, over the background
            // fill.
            if (sideBar > 0)
                _SideBar.Paint(g, new Rectangle(0, 0, sideBar, ClientSize.Height), size, count, first, VisibleLineCount, this);

            base.OnPaint(e);
        }
    }
}
