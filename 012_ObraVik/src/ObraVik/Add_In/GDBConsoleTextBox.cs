/*
 * Renders a GDB session log in a read-only colored text browser, with view-mode filtering, search
 * highlighting and a side bar that shows how long each command took. Every logged line is kept in
 * AllLines. The subset that passes the current filters is appended to the editor document and
 * mirrored in EffectiveLines, so a document line number indexes EffectiveLines when a line is
 * colored or timed. Changing the view mode, importing a log or changing the show-only-matching
 * search option rebuilds the document from AllLines. Both lists and the document are shared with
 * the side bar and guarded by _SyncContext.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ObraVik.GUI.WinForms;

namespace ObraVik.Add_In
{
    public class GDBConsoleTextBox : GDBConsoleTextBoxImplementation
    {
        /// <summary>
        /// One logged GDB line; the view mode decides whether RawLine or UnescapedLine is
        /// displayed, and Timestamp feeds the timing side bar.
        /// </summary>
        public class GDBLine
        {
            public string UnescapedLine, RawLine;
            public LogType Type;
            public LogDirection Direction;
            public bool IsInternalCommand;
            public DateTime Timestamp;
        }

        public delegate bool CtrlFHandler();
        public event CtrlFHandler HandleCtrlF;

        public bool AutoScrollToEnd
        {
            get { return _AutoScrollToEnd; }
            set { _AutoScrollToEnd = value; }
        }

        /// <summary>
        /// Filled in OnBackColorChanged; a LogType without an entry gets no line brush from
        /// GetLineBrush.
        /// </summary>
        Dictionary<LogType, Brush> _LineColoring = new Dictionary<LogType, Brush>();
        Brush _OutgoingLineColor = Brushes.DarkOliveGreen;
        bool _AutoScrollToEnd = true;
        /// <summary>
        /// Guards AllLines, EffectiveLines and the document; the timing side bar takes the same
        /// lock while painting.
        /// </summary>
        object _SyncContext = new object();
        /// <summary>
        /// Every line ever appended or imported, unfiltered; each rebuild starts from here.
        /// </summary>
        List<GDBLine> AllLines = new List<GDBLine>();
        /// <summary>
        /// Lines currently in the document, in document order, added in step with the document text
        /// in AppendLineToDocument.
        /// </summary>
        List<GDBLine> EffectiveLines = new List<GDBLine>();
        Brush _SearchHighlightBrush = Brushes.Yellow;
        /// <summary>
        /// Null means no search is active (see SearchModeActive); an empty string keeps search mode
        /// on but matches nothing, because GetMatches returns null for an empty pattern.
        /// </summary>
        string _HighlightedText;
        bool _CaseInsensitiveSearch;
        bool _ShowOnlyMatchingCommands;
        System.ComponentModel.IContainer components;

        public GDBConsoleTextBox()
        {
            InitializeComponent();
            RegisterValueSources();
            SetSideBar(new TimingSideBar(this));
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);

            var c = BackColor;
            // GetBrightness returns 0 to 1, so a black background (0) selects the light-on-dark
            // palette and a white one (1) selects the darker colors.
            bool darkTheme = c.GetBrightness() < 0.5;

            _LineColoring[LogType.StdErr] = _LineColoring[LogType.Error] = _LineColoring[LogType.Exit] = darkTheme ? Brushes.OrangeRed : Brushes.Red;
            _LineColoring[LogType.LogOutput] = darkTheme ? Brushes.LightGoldenrodYellow : Brushes.DarkGoldenrod;
            _LineColoring[LogType.TargetOutput] = darkTheme ? Brushes.Cyan : Brushes.DarkCyan;
            _LineColoring[LogType.Done] = darkTheme ? Brushes.LightGreen : Brushes.DarkGreen;
        }

        GDBConsoleViewFilter _ViewMode;

        public GDBConsoleViewFilter ViewMode
        {
            get
            {
                return _ViewMode;
            }
            set
            {
                // Assigning the current mode returns early and skips a full rebuild.
                if (_ViewMode == value)
                    return;

                _ViewMode = value;
                lock (_SyncContext)
                {
                    RebuildUnderlyingDocument();
                }
            }
        }

        private bool ShowUnescapedLines
        {
            get
            {
                // Every mode except RawGDBOutput displays the unescaped text.
                return _ViewMode != GDBConsoleViewFilter.RawGDBOutput;
            }
        }

        void RebuildUnderlyingDocument()
        {
            // The document and EffectiveLines are cleared together so they stay index-aligned.
            Editor.Document.Clear();
            EffectiveLines.Clear();
            OnHighlightedSnippetChanged(false, new TextLocation());

            // With a search active and show-only-matching on, only command blocks containing a
            // match are shown; otherwise every line that passes the view filter is appended.
            if (!string.IsNullOrEmpty(_HighlightedText) && _ShowOnlyMatchingCommands)
            {
                GDBConsoleViewFilter savedFilter = _ViewMode;

                // At most two passes: the first uses the current view mode; if it shows nothing
                // and the mode is not RawGDBOutput, the second retries with AllCommands, and the
                // saved mode is restored afterwards.
                for (int i = 0; i < 2; i++)
                {
                    bool[] matchingLines = new bool[AllLines.Count];
                    int lineCount = 0;
                    int lastOutgoingCommand = -1;

                    // The first pass marks each matching line and the most recent Tx line before
                    // it. A line hidden by the view filter breaks that link, so a match is tied
                    // only to a command in the same visible run.
                    for (int k = 0; k < AllLines.Count; k++)
                    {
                        string text = TranslateLineToDocumentLine(AllLines[k]);
                        if (text == null)
                        {
                            lastOutgoingCommand = -1;
                            continue;
                        }
                        else if (AllLines[k].Direction == LogDirection.Tx)
                            lastOutgoingCommand = k;

                        if (GetMatches(text, _HighlightedText, _CaseInsensitiveSearch) != null)
                        {
                            matchingLines[k] = true;
                            if (lastOutgoingCommand != -1)
                                matchingLines[lastOutgoingCommand] = true;
                        }
                    }

                    lastOutgoingCommand = -1;

                    for (int k = 0; k < AllLines.Count; k++)
                    {
                        if (TranslateLineToDocumentLine(AllLines[k]) == null)
                        {
                            lastOutgoingCommand = -1;
                            continue;
                        }

                        if (AllLines[k].Direction == LogDirection.Tx)
                            lastOutgoingCommand = k;

                        if (k >= matchingLines.Length || matchingLines[k] ||
                            (lastOutgoingCommand != -1 && matchingLines[lastOutgoingCommand]))
                        {
                            AppendLineToDocument(AllLines[k]);
                            lineCount++;
                        }
                    }

                    // RawGDBOutput gets no retry because this method's view filter hides no lines
                    // in that mode, and AllCommands would switch to unescaped text.
                    if (lineCount != 0 || _ViewMode == GDBConsoleViewFilter.RawGDBOutput)
                        break;

                    _ViewMode = GDBConsoleViewFilter.AllCommands;
                }

                _ViewMode = savedFilter;
            }
            else
                foreach (var line in AllLines)
                    AppendLineToDocument(line);

            // A rebuild always scrolls to the end, whatever AutoScrollToEnd is set to.
            HandleDocumentChanges(true);
        }

        public List<GDBLine> ExportContents()
        {
            // Returns a copy made under the lock, so the caller can enumerate it while new lines
            // arrive; the GDBLine objects themselves are shared, not copied.
            lock (_SyncContext)
                return new List<GDBLine>(AllLines);
        }

        string TranslateLineToDocumentLine(GDBLine line)
        {
            // A line whose chosen text form is null is hidden in every mode.
            string lineStr = ShowUnescapedLines ? line.UnescapedLine : line.RawLine;
            if (lineStr == null)
                return null;

            switch (_ViewMode)
            {
                // Internal-command lines are hidden; all others pass.
                case GDBConsoleViewFilter.UserCommandsOnly:
                    if (line.IsInternalCommand)
                        return null;
                    break;

                // Internal-command lines stay visible only if they are target output, errors or
                // log output.
                case GDBConsoleViewFilter.UserCommandsAndErrors:
                    if (line.IsInternalCommand)
                        if (line.Type != LogType.TargetOutput && line.Type != LogType.Error && line.Type != LogType.LogOutput)
                            return null;
                    break;
            }

            // Other view modes, such as AllCommands and RawGDBOutput, hide nothing here.
            return lineStr;

        }

        void AppendLineToDocument(GDBLine line)
        {
            string documentLine = TranslateLineToDocumentLine(line);
            if (documentLine == null)
                return;

            // Adding to EffectiveLines and appending to the document happen together, so document
            // line i maps to EffectiveLines[i].
            EffectiveLines.Add(line);
            Editor.Document.Append(documentLine);
        }

        /// <summary>
        /// Calls RefreshAvailableLines after appends and scrolls when forced or when
        /// AutoScrollToEnd is on; AppendLine itself neither refreshes nor scrolls.
        /// </summary>
        public void HandleDocumentChanges(bool forceScrollToEnd)
        {
            lock (_SyncContext)
            {
                RefreshAvailableLines();
                if (forceScrollToEnd || _AutoScrollToEnd)
                    ((ColoredTextBrowser)this).ScrollToLastLine(true);
            }
        }

        /// <summary>
        /// Drops all lines from both lists and the document; the view mode and search settings are
        /// left as they are.
        /// </summary>
        public void ResetContent()
        {
            lock (_SyncContext)
            {
                Editor.Document.Clear();
                OnHighlightedSnippetChanged(false, new TextLocation());
                AllLines.Clear();
                EffectiveLines.Clear();
            }
        }

        //Thread safe wrapper
        public void AppendLine(LogType type, LogDirection direction, string rawLine, string parsedLine, bool isInternalCommand, DateTime timestamp)
        {
            // New lines pass through the view filter only; show-only-matching filtering is not
            // applied here and takes effect on the next rebuild.
            lock (_SyncContext)
            {
                GDBLine gdbLine = new GDBLine() { Type = type, Direction = direction, RawLine = rawLine, UnescapedLine = parsedLine, IsInternalCommand = isInternalCommand, Timestamp = timestamp };
                AllLines.Add(gdbLine);
                AppendLineToDocument(gdbLine);
            }
        }

        /// <summary>
        /// Looks up the GDBLine behind a document line under the lock and picks its brush. Tx lines
        /// always get the outgoing color and other lines get the brush for their LogType. The
        /// result is null when there is no such brush or the index is past EffectiveLines.
        /// </summary>
        Brush GetLineBrush(int line, out GDBLine lineObj)
        {
            lock (_SyncContext)
            {
                if (line < EffectiveLines.Count)
                    lineObj = EffectiveLines[line];
                else
                    lineObj = null;
            }

            if (lineObj == null)
                return null;

            if (lineObj.Direction == LogDirection.Tx)
                return _OutgoingLineColor;

            Brush ret;
            if (_LineColoring.TryGetValue(lineObj.Type, out ret))
                return ret;
            else
                return null;
        }

        struct SearchMatch
        {
            public int Offset;
            public int Length;
        };

        /// <summary>
        /// Finds non-overlapping occurrences from left to right, resuming after each match; for
        /// example, "aaaa" searched for "aa" gives offsets 0 and 2. Returns null rather than an
        /// empty list when nothing matches or the line or pattern is null or empty.
        /// </summary>
        static List<SearchMatch> GetMatches(string line, string pattern, bool caseInsensitive)
        {
            List<SearchMatch> ret = new List<SearchMatch>();
            if (line != null && !string.IsNullOrEmpty(pattern))
            {
                int pos = 0, prevPos = 0;
                for (; pos < line.Length; pos = prevPos)
                {
                    prevPos = line.IndexOf(pattern, pos, caseInsensitive ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture);
                    if (prevPos == -1)
                        break;
                    ret.Add(new SearchMatch() { Offset = prevPos, Length = pattern.Length });
                    prevPos += pattern.Length;
                }
            }

            if (ret.Count == 0)
                return null;
            else
                return ret;
        }

        /// <summary>
        /// Splits a document line into brush chunks. With no match there is one chunk in the line's
        /// brush up to int.MaxValue; otherwise plain and highlighted chunks alternate. Example: "x
        /// foo y foo" with "foo" yields chunks starting at 0, 2, 5, 8 and 11, and those at 2 and 8
        /// get the search text color.
        /// </summary>
        protected override ColoredChunk[] RetrieveChunks(int line)
        {
            try
            {
                GDBLine lineObj = null;
                Brush normalBrush = GetLineBrush(line, out lineObj);
                List<SearchMatch> matches = null;
                // The match runs on the same text form the view mode displays, so the offsets line
                // up with what is drawn.
                if (lineObj != null && _HighlightedText != null)
                    matches = GetMatches(ShowUnescapedLines ? lineObj.UnescapedLine : lineObj.RawLine, _HighlightedText, _CaseInsensitiveSearch);

                if (matches == null)
                {
                    if (normalBrush != null)
                        return new ColoredChunk[] { new ColoredChunk() { Brush = normalBrush, First = 0, Last = int.MaxValue } };
                    else
                        return null;
                }

                int pos = 0;
                List<ColoredChunk> chunks = new List<ColoredChunk>();
                foreach (var m in matches)
                {
                    if (m.Offset > pos)
                        chunks.Add(new ColoredChunk() { Brush = normalBrush, First = pos, Last = m.Offset });

                    chunks.Add(new ColoredChunk() { Brush = normalBrush, First = m.Offset, Last = m.Offset + m.Length, TextColorBrush = _SearchHighlightBrush });
                    pos = m.Offset + m.Length;
                }

                // A trailing chunk always runs to the end of the line, even when the last match
                // ends there.
                chunks.Add(new ColoredChunk() { Brush = normalBrush, First = pos, Last = int.MaxValue });
                return chunks.ToArray();
            }
            catch
            {
                // Any exception while building chunks leaves the line uncolored instead of
                // propagating into rendering.
                return null;
            }
        }

        /// <summary>
        /// Replaces all lines with the given log (null leaves it empty) and rebuilds with the
        /// current filters.
        /// </summary>
        public void ImportContents(List<GDBLine> gdbLog)
        {
            lock (_SyncContext)
            {
                AllLines.Clear();
                if (gdbLog != null)
                    AllLines.AddRange(gdbLog);
                RebuildUnderlyingDocument();
            }
        }

        TextLocation _SearchStartLocation;

        bool SearchModeActive
        {
            get { return _HighlightedText != null; }
        }

        public void SetTextToHighlight(string searchedText, bool caseInsensitive, bool showOnlyMatchingCommands)
        {
            // The start location is captured only when search mode is entered, so each edit of the
            // search text searches again from the same place rather than from the last match.
            if (!SearchModeActive)
                _SearchStartLocation = _CurrentLocation;

            _HighlightedText = searchedText;
            _CaseInsensitiveSearch = caseInsensitive;
            bool curShowOnlyMatchingCommands = _ShowOnlyMatchingCommands;
            _ShowOnlyMatchingCommands = showOnlyMatchingCommands;
            // Rebuilds if show-only-matching is on now or was on before, so turning it off
            // restores the full document.
            if (showOnlyMatchingCommands || curShowOnlyMatchingCommands)
                RebuildUnderlyingDocument();

            Search(_SearchStartLocation, searchedText, false, _CaseInsensitiveSearch, true, true);
            RepaintVisibleLines();
        }

        public void FindNext(bool searchUp)
        {
            if (string.IsNullOrEmpty(_HighlightedText))
                return;

            // Continues with the stored search text and case option; it is a no-op until a
            // non-empty search text has been set.
            Search(MoveLocation(!searchUp), _HighlightedText, searchUp, _CaseInsensitiveSearch, true, true);
        }

        protected override void OnEditingAction(TextLocation oldLocation, TextLocation newLocation, bool selectionActive, EditingAction actionType)
        {
            base.OnEditingAction(oldLocation, newLocation, selectionActive, actionType);
            // Edits and other non-navigation actions move the search start to the new location;
            // plain navigation leaves it where it was.
            if (actionType != EditingAction.Navigation)
                _SearchStartLocation = newLocation;
        }

        protected override void OnPreviewKeyDown(PreviewKeyDownEventArgs e)
        {
            // Ctrl+F is treated as an input key only if a HandleCtrlF handler returns true; with
            // several handlers, the last one's result counts.
            if (e.Control && e.KeyCode == Keys.F)
                e.IsInputKey = HandleCtrlF != null ? HandleCtrlF() : false;
            base.OnPreviewKeyDown(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Puts the control in read-only mode with double-buffered rendering.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(10F, 18F);
            this.ReadOnlyMode = true;
            this.Name = "FastConsoleTextBox";
            DoubleBufferedRendering = true;
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Draws a bar and a duration label beside each command, spanning from its Command line to
        /// the next Running, Done or Error line.
        /// </summary>
        private class TimingSideBar : VerticalSideBar
        {
            GDBConsoleTextBox _Console;
            const int VerticalLineWidth = 3;
            const int LineSpacingLeft = 3;
            const int LineSpacingRight = 2;
            Pen _FastCommandPen, _MediumCommandPen, _SlowCommandPen;
            StringFormat _Format;
            /// <summary>
            /// Durations below 300 ms are drawn green, below 5000 ms goldenrod, and anything longer
            /// dark red.
            /// </summary>
            const int FastCommandThreshold = 300;
            const int MediumCommandThreshold = 5000;
            public TimingSideBar(GDBConsoleTextBox console)
            {
                _Console = console;
                _FastCommandPen = new Pen(Color.DarkGreen, VerticalLineWidth);
                _MediumCommandPen = new Pen(Color.DarkGoldenrod, VerticalLineWidth);
                _SlowCommandPen = new Pen(Color.DarkRed, VerticalLineWidth);
                // Labels are right-aligned and vertically centered within the span of their bar.
                _Format = new StringFormat(StringFormat.GenericTypographic) { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
            }

            public void Paint(Graphics graphics, Rectangle rectangle, SizeF singleCharacterSize, int totalLines, int firstVisibleLine, int visibleLineCount, ColoredTextBrowser editor)
            {
                lock (_Console._SyncContext)
                {
                    int commandStartLine = -1;
                    DateTime commandStartTime = DateTime.MinValue;
                    int lastLine = firstVisibleLine + visibleLineCount;
                    // The scan starts at the first line, not the first visible one, so a command
                    // that began above the view still pairs with its end line.
                    for (int i = 0; i < _Console.EffectiveLines.Count; i++)
                    {
                        var line = _Console.EffectiveLines[i];
                        // Lines without a timestamp neither start nor end an interval.
                        if (line.Timestamp == DateTime.MinValue)
                            continue;
                        if (commandStartLine == -1)
                        {
                            if (line.Type == LogType.Command)
                            {
                                commandStartLine = i;
                                commandStartTime = line.Timestamp;
                            }
                        }
                        else if (line.Type == LogType.Running || line.Type == LogType.Done || line.Type == LogType.Error)
                        {
                            // Intervals that end above the view are dropped without drawing.
                            if (i < firstVisibleLine)
                                commandStartLine = -1;
                            else
                            {
                                // Edges sit at the vertical middle of the start and end lines,
                                // relative to the first visible line, and are then clamped to the
                                // side bar. For example, with 18 px lines, a start line two lines
                                // above the view gives -36 + 9 = -27 px, which is clamped to the
                                // top.
                                int upperEdge = (int)(rectangle.Top + (commandStartLine - firstVisibleLine) * singleCharacterSize.Height + singleCharacterSize.Height / 2);
                                int lowerEdge = (int)(rectangle.Top + (i - firstVisibleLine) * singleCharacterSize.Height + singleCharacterSize.Height / 2);

                                commandStartLine = -1;

                                upperEdge = Math.Max(upperEdge, rectangle.Top);
                                lowerEdge = Math.Min(lowerEdge, rectangle.Bottom);

                                int verticalLineStart = rectangle.Right - LineSpacingRight - VerticalLineWidth;

                                var diff = line.Timestamp - commandStartTime;
                                int ms = (int)diff.TotalMilliseconds;
                                string text;
                                // Examples: 7500 ms shows "7500 ms", 45000 ms shows "45 sec", and
                                // 1200000 ms shows "20 min" (integer division).
                                if (ms < 10000)
                                    text = string.Format("{0} ms", ms);
                                else if (ms < 999000)
                                    text = string.Format("{0} sec", ms / 1000);
                                else
                                    text = string.Format("{0} min", ms / 60000);

                                Pen p;
                                if (ms < FastCommandThreshold)
                                    p = _FastCommandPen;
                                else if (ms < MediumCommandThreshold)
                                    p = _MediumCommandPen;
                                else
                                    p = _SlowCommandPen;

                                graphics.DrawLine(p, verticalLineStart, upperEdge, verticalLineStart, lowerEdge);
                                graphics.DrawString(text, editor.Font, Brushes.Black,
                                    Rectangle.FromLTRB(rectangle.Left, upperEdge, rectangle.Right - VerticalLineWidth - LineSpacingRight - LineSpacingLeft, lowerEdge), _Format);

                                // Stops after the first interval that ends at or past the last
                                // visible line, since any later interval starts below the view.
                                if (i >= lastLine)
                                    break;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Sizes the bar to the widest of the three longest expected labels plus bar width,
            /// spacing and one pixel; for example, a 50.2 px label gives 3 + 3 + 2 + 51 + 1 = 60.
            /// </summary>
            public int GetSideBarWidth(ColoredTextBrowser editor, Graphics graphics, int totalLines)
            {
                float maxHeight = 0;

                foreach (string s in new string[] { "9999 ms", "999 sec", "99 min" })
                    maxHeight = Math.Max(maxHeight, graphics.MeasureString(s, editor.Font).Width);

                return LineSpacingLeft + VerticalLineWidth + LineSpacingRight + (int)Math.Ceiling(maxHeight) + 1;
            }

            public bool RequestToolTip(Point relativePoint, ColoredTextBrowser browser, int firstVisibleLine, int visibleLineCount, SizeF singleCharacterSize, int relatedVisibleLine)
            {
                return true;
            }
        }
    }
}
