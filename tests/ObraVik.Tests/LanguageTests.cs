/*
 * Exercises the makefile and CMake language objects directly, without the editor host. Scanners
 * are run line by line, with the classification state carried from one line into the next. Parsers
 * are fed a small request over a text and asked for completions, quick info, go-to, brace pairs
 * and outline regions. Helpers turn spans, completion lists and source spans into short strings,
 * so each test compares one formatted string or array. The nested Request answers only file name,
 * text, caret and view, and TextView only converts between offsets and line/column.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dravidor.LanguageServices.Interfaces;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Xunit;

namespace ObraVik.Tests
{
    /// <summary>
    /// The makefile and CMake editors, through the language objects the package registers.
    /// </summary>
    public class LanguageTests
    {
        /// <summary>
        /// Each span becomes "text:Color:TokenType", plus ":Flags" when it has any, and all spans
        /// are joined with '|'. Span.End is inclusive, hence the +1 in the substring length. The
        /// state is passed by ref across lines, so a construct left open on one line colours the
        /// next.
        /// </summary>
        static string Colour(LanguageBase language, params string[] lines)
        {
            var scanner = language.CreateScanner();
            int state = 0;
            var result = new List<string>();
            foreach (var line in lines)
                foreach (var s in scanner.ClassifySpans(null, line, ref state, null))
                    result.Add(string.Format("{0}:{1}:{2}{3}", line.Substring(s.Start, s.End - s.Start + 1), s.Color, s.TokenType, s.Flags == ColorCategory.None ? "" : ":" + s.Flags));
            return string.Join("|", result);
        }

        /// <summary>
        /// The braces and regions flags ask the parser for brace pairs and collapsible regions as
        /// well; both default to off.
        /// </summary>
        static ParseResult Parse(LanguageBase language, string text, int line, int column, string fileName = "CMakeLists.txt", bool braces = false, bool regions = false)
        {
            return language.Parser.ParseSource(new Request(fileName, text, line, column), braces, regions);
        }

        static string[] Complete(ParseResult result)
        {
            // Completions are read with null and zero arguments, and each item's text is then
            // taken by index.
            var list = result.Completions.GetCompletions(null, 0, 0, null);
            return Enumerable.Range(0, list.ItemCount).Select(list.GetItemText).ToArray();
        }

        static string Show(SourceSpan s)
        {
            // Formats a span as "startLine,startIndex-endLine,endIndex", the form the brace and
            // go-to assertions use.
            return string.Format("{0},{1}-{2},{3}", s.StartLine, s.StartIndex, s.EndLine, s.EndIndex);
        }

        [Fact]
        public void MakefileIsColouredTokenByToken()
        {
            // Each line is scanned on its own: "CFLAGS" before := is Text colour 5, every "$" is
            // an Operator that triggers completion, and parentheses carry the Brace flag. The rule
            // target "all" is String colour 4 and "include" is Keyword colour 2. In the recipe
            // line the unfinished "CF" after "$(" also triggers completion.
            Assert.Equal("# comment:Comment:3"
                + "|CFLAGS:Text:5| := -O2 :Text:1|$:Operator:1:TriggerCompletion|(:Text:1:Brace|X:Text:1|):Text:1:Brace"
                + "|all:String:4|: main.o:Text:1"
                + "|include:Keyword:2| common.mk:Text:1"
                + "|\t:Text:1|gcc :Text:1|$:Operator:1:TriggerCompletion|(:Text:1:Brace|CF:Text:1:TriggerCompletion",
                Colour(new MakefileLanguage(15), "# comment", "CFLAGS := -O2 $(X)", "all: main.o", "include common.mk", "\tgcc $(CF"));
        }

        [Fact]
        public void CMakeIsColouredTokenByToken()
        {
            // The second line leaves set( open, and the carried state colours the next line: its
            // "$" is Text 5 with TriggerCompletion and its ")" closes as a Brace. Inside quotes
            // "${X}" gets colour 6, while the unquoted "${Y}" gets 5. The paren after
            // target_link_libraries triggers completion as well as matching, unlike the paren
            // after add_executable.
            Assert.Equal("add_executable:Keyword:2:TriggerCompletion|(:Text:1:Brace|app:Text:1|main.c:Text:1|):Text:1:Brace|# c:Comment:3"
                + "|set:Keyword:2:TriggerCompletion|(:Text:1:Brace|SRC:Text:1|\":String:4|${X}:Text:6|/a\":String:4|${Y}:Text:5"
                + "|$:Text:5:TriggerCompletion|):Text:1:Brace"
                + "|target_link_libraries:Keyword:2:TriggerCompletion|(:Text:1:TriggerCompletion, Brace|app:Text:1|):Text:1:Brace",
                Colour(new CMakeLanguage(15), "add_executable(app main.c) # c", "set(SRC \"${X}/a\" ${Y}", "  $)", "target_link_libraries(app)"));
        }

        [Fact]
        public void ColouredTokensReachTheEditorAsItsOwnTokens()
        {
            int state = 0;
            // "target_link_libraries" is 21 characters, so its span ends at index 20, the paren is
            // at 21 and the "$" at 22.
            var spans = new CMakeLanguage(15).CreateScanner().ClassifySpans(null, "target_link_libraries($", ref state, null).ToArray();
            var tokens = spans.Select(TokenConverters.ToTokenInfo).Select(t => string.Format("{0}-{1}:{2}:{3}:{4}", t.StartIndex, t.EndIndex, t.Type, (int)t.Color, t.Trigger));
            // TriggerCompletion arrives as MemberSelect and Brace as MatchBraces, and each colour
            // keeps the number the scanner gave it.
            Assert.Equal(new[] { "0-20:Keyword:2:MemberSelect", "21-21:Text:1:MemberSelect, MatchBraces", "22-22:Text:5:MemberSelect" }, tokens);
        }

        [Fact]
        public void MakefileCompletionOffersVariablesOfTheFileAndItsIncludes()
        {
            var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                // The included file includes itself, and the expected list still holds each name
                // once.
                File.WriteAllText(Path.Combine(dir, "common.mk"), "CROSS = arm-none-eabi-\nLDFLAGS = -lm\ninclude common.mk\n");
                var text = "include common.mk\nCFLAGS = -O2\nall:\n\t$(CROSS)gcc $(C";
                var result = Parse(new MakefileLanguage(15), text, 3, 16, Path.Combine(dir, "Makefile"));
                Assert.Equal(new[] { "CFLAGS)", "CROSS)" }, Complete(result).OrderBy(s => s));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// The cases give a prefix "AB" inside an open "$(" with the flag set, and an empty prefix
        /// with no flag right after a bare "$" or after a closed "$(A) ". A bare "$X", a line
        /// without "$" and a column past the line's end all give null.
        /// </summary>
        [Theory]
        [InlineData("x $(AB", 6, "AB", true)]
        [InlineData("x $", 3, "", false)]
        [InlineData("x $(A) ", 7, "", false)]
        [InlineData("x $X", 4, null, false)]
        [InlineData("x y", 3, null, false)]
        [InlineData("x $(", 9, null, false)]
        public void MakefileCompletionStartsOnlyAtAVariableReference(string line, int column, string prefix, bool dollarPrefix)
        {
            bool hasDollarPrefix;
            Assert.Equal(prefix, new MakefileParser().ExtractDollarPrefix(line, column, out hasDollarPrefix));
            Assert.Equal(dollarPrefix, hasDollarPrefix);
        }

        /// <summary>
        /// The cases cover a "$" in a command, which offers "${...}" forms of set variables and
        /// CMake variables. A reference inside a quoted "${M}" offers bare names, a command-name
        /// prefix offers commands, and an argument of target_link_libraries offers targets from
        /// add_library and add_executable.
        /// </summary>
        [Theory]
        [InlineData("set(MY_VAR 1)\nmessage($", 1, 9, "${MY_VAR}", "${CMAKE_SOURCE_DIR}")]
        [InlineData("set(MY_VAR 1)\nmessage(\"${M}\")", 1, 11, "MY_VAR", "PROJECT_NAME")]
        [InlineData("set(MY_VAR 1)\nadd_", 1, 4, "add_executable", "target_link_libraries")]
        [InlineData("add_library(lib a.c)\nadd_executable(app b.c)\ntarget_link_libraries(ap", 2, 24, "lib", "app")]
        public void CMakeCompletionOffersWhatTheFileAndCMakeDataDefine(string text, int line, int column, string first, string second)
        {
            var items = Complete(Parse(new CMakeLanguage(15), text, line, column));
            Assert.Contains(first, items);
            Assert.Contains(second, items);
        }

        [Fact]
        public void CMakeQuickInfoAndGoToFindTheSetCall()
        {
            var result = Parse(new CMakeLanguage(15), "set(MY_VAR 1)\nmessage(${MY_VAR})", 1, 12);
            var info = result.QuickInfo.GetVariableSpan(new TextView("set(MY_VAR 1)\nmessage(${MY_VAR})"), 1, 12);
            Assert.Equal("set(MY_VAR 1)", info.Key);
            Assert.Equal("1,8-1,17", Show(info.Value));
            var target = result.NavigationTarget.GetVariableValueLocation(ParseResult.NavigationKind.Definition, new TextView("set(MY_VAR 1)\nmessage(${MY_VAR})"), 1, 12);
            Assert.Equal("CMakeLists.txt", target.Key);
            Assert.Equal("0,4-0,10", Show(target.Value));
        }

        [Fact]
        public void MakefileBracesAndOutlineRegions()
        {
            // Lines are 0 and 1 comments, 2 blank, 3 "all: $(OBJ)", 4 and 5 a recipe continued
            // with a backslash, 6 "\techo {done}", 7 "clean:" and 8 its recipe.
            var text = "# Build rules\n# for the demo\n\nall: $(OBJ)\n\tgcc -o all \\\n\t  $(OBJ)\n\techo {done}\nclean:\n\trm -f *.o\n";
            var result = Parse(new MakefileLanguage(15), text, 0, 0, "Makefile", true, true);
            Assert.Equal(new[] { "3,6-3,7 3,10-3,11", "5,4-5,5 5,8-5,9", "6,6-6,7 6,11-6,12" }, result.BraceMatches.Select(p => Show(p[0]) + " " + Show(p[1])));
            // The two comment lines fold under the first line's text plus " ...", ending at 1,14,
            // the length of "# for the demo". Each rule folds from just after its colon to the end
            // of its last recipe line, so "all:" spans 3,4 to 6,12 across the continued line.
            Assert.Equal(new[] { "# Build rules ...:0,0-1,14", "...:3,4-6,12", "...:7,6-8,10" },
                result.CollapsibleRegions.Select(r => string.Format("{0}:{1},{2}-{3},{4}", r.Banner, r.Span.iStartLine, r.Span.iStartIndex, r.Span.iEndLine, r.Span.iEndIndex)));
        }

        [Fact]
        public void CMakeBracesAndOutlineRegions()
        {
            var text = "# one\n# two\n# three\nif(A)\n  list(APPEND L [x)\nendif()\n";
            var result = Parse(new CMakeLanguage(15), text, 0, 0, "CMakeLists.txt", true, true);
            Assert.Equal(new[] { "3,2-3,3 3,4-3,5", "5,5-5,6 5,6-5,7" }, result.BraceMatches.Select(p => Show(p[0]) + " " + Show(p[1])));
            // The three comment lines fold with the banner "# ..." and end at 2,7, the length of
            // "# three"; the if/endif block yields no region.
            Assert.Equal(new[] { "# ...:0,0-2,7" },
                result.CollapsibleRegions.Select(r => string.Format("{0}:{1},{2}-{3},{4}", r.Banner, r.Span.iStartLine, r.Span.iStartIndex, r.Span.iEndLine, r.Span.iEndIndex)));
        }

        /// <summary>
        /// A request with fixed answers: reason Check, null or default for the members these tests
        /// do not set, and false for both flags. SetColumn is the only way to move the caret after
        /// construction.
        /// </summary>
        class Request : ParseRequest
        {
            public Request(string fileName, string text, int line, int column)
            {
                FileName = fileName;
                Text = text;
                Line = line;
                Column = column;
                View = new TextView(text);
            }

            public string FileName { get; private set; }
            public string Text { get; private set; }
            public int Line { get; private set; }
            public int Column { get; private set; }
            public IVsTextView View { get; private set; }
            public ParseReasonWrapper Reason { get { return ParseReasonWrapper.Check; } }
            public ITextViewFilter ParseSource { get { return null; } }
            public CompletionContext TextBuffer { get { return null; } }
            public TokenSpan TokenInfo { get { return default(TokenSpan); } }
            public SourceSpan SourceFile { get { return null; } }
            public bool HasName { get { return false; } }
            public bool IsBackground { get { return false; } }
            public ParseResult.NavigationKind ScanState { get { return ParseResult.NavigationKind.None; } }
            public void SetColumn(int column) { Column = column; }
        }

        /// <summary>
        /// A view of a text: only the conversions between offsets and line/column are answered (it has
        /// no buffer).
        /// </summary>
        internal class TextView : IVsTextView
        {
            readonly string[] lines;

            public TextView(string text)
            {
                // Splitting on '\n' alone leaves any '\r' at the end of its line, counted in that
                // line's length.
                lines = text.Split('\n');
            }

            public int GetLineAndColumn(int iPos, out int piLine, out int piIndex)
            {
                piLine = 0;
                while (piLine < lines.Length - 1 && iPos > lines[piLine].Length)
                    iPos -= lines[piLine++].Length + 1;
                piIndex = iPos;
                return 0;
            }

            public int GetNearestPosition(int iLine, int iCol, out int piPos, out int piVirtualSpaces)
            {
                piPos = lines.Take(iLine).Sum(l => l.Length + 1) + iCol;
                piVirtualSpaces = 0;
                return 0;
            }

            public int AddCommandFilter(IOleCommandTarget pNewCmdTarg, out IOleCommandTarget ppNextCmdTarg) { throw new NotImplementedException(); }
            public int CenterColumns(int iLine, int iLeftCol, int iColCount) { throw new NotImplementedException(); }
            public int CenterLines(int iTopLine, int iCount) { throw new NotImplementedException(); }
            public int ClearSelection(int fMoveToAnchor) { throw new NotImplementedException(); }
            public int CloseView() { throw new NotImplementedException(); }
            public int EnsureSpanVisible(TextSpan span) { throw new NotImplementedException(); }
            /// <summary>
            /// Reports success with no buffer; every other member besides the two conversions
            /// throws.
            /// </summary>
            public int GetBuffer(out IVsTextLines ppBuffer) { ppBuffer = null; return 0; }
            public int GetCaretPos(out int piLine, out int piColumn) { throw new NotImplementedException(); }
            public int GetLineHeight(out int piLineHeight) { throw new NotImplementedException(); }
            public int GetPointOfLineColumn(int iLine, int iCol, POINT[] ppt) { throw new NotImplementedException(); }
            public int GetScrollInfo(int iBar, out int piMinUnit, out int piMaxUnit, out int piVisibleUnits, out int piFirstVisibleUnit) { throw new NotImplementedException(); }
            public int GetSelectedText(out string pbstrText) { throw new NotImplementedException(); }
            public int GetSelection(out int piAnchorLine, out int piAnchorCol, out int piEndLine, out int piEndCol) { throw new NotImplementedException(); }
            public int GetSelectionDataObject(out IDataObject ppIDataObject) { throw new NotImplementedException(); }
            public TextSelMode GetSelectionMode() { throw new NotImplementedException(); }
            public int GetSelectionSpan(TextSpan[] pSpan) { throw new NotImplementedException(); }
            public int GetTextStream(int iTopLine, int iTopCol, int iBottomLine, int iBottomCol, out string pbstrText) { throw new NotImplementedException(); }
            public IntPtr GetWindowHandle() { throw new NotImplementedException(); }
            public int GetWordExtent(int iLine, int iCol, uint dwFlags, TextSpan[] pSpan) { throw new NotImplementedException(); }
            public int HighlightMatchingBrace(uint dwFlags, uint cSpans, TextSpan[] rgBaseSpans) { throw new NotImplementedException(); }
            public int Initialize(IVsTextLines pBuffer, IntPtr hwndParent, uint InitFlags, INITVIEW[] pInitView) { throw new NotImplementedException(); }
            public int PositionCaretForEditing(int iLine, int cIndentLevels) { throw new NotImplementedException(); }
            public int RemoveCommandFilter(IOleCommandTarget pCmdTarg) { throw new NotImplementedException(); }
            public int ReplaceTextOnLine(int iLine, int iStartCol, int iCharsToReplace, string pszNewText, int iNewLen) { throw new NotImplementedException(); }
            public int RestrictViewRange(int iMinLine, int iMaxLine, IVsViewRangeClient pClient) { throw new NotImplementedException(); }
            public int SendExplicitFocus() { throw new NotImplementedException(); }
            public int SetBuffer(IVsTextLines pBuffer) { throw new NotImplementedException(); }
            public int SetCaretPos(int iLine, int iColumn) { throw new NotImplementedException(); }
            public int SetScrollPosition(int iBar, int iFirstVisibleUnit) { throw new NotImplementedException(); }
            public int SetSelection(int iAnchorLine, int iAnchorCol, int iEndLine, int iEndCol) { throw new NotImplementedException(); }
            public int SetSelectionMode(TextSelMode iSelMode) { throw new NotImplementedException(); }
            public int SetTopLine(int iBaseLine) { throw new NotImplementedException(); }
            public int UpdateCompletionStatus(IVsCompletionSet pCompSet, uint dwFlags) { throw new NotImplementedException(); }
            public int UpdateTipWindow(IVsTipWindow pTipWindow, uint dwFlags) { throw new NotImplementedException(); }
            public int UpdateViewFrameCaption() { throw new NotImplementedException(); }
        }
    }
}
