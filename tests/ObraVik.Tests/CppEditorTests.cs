using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.TextManager.Interop;
using Moq;
using Xunit;

namespace ObraVik.Tests
{
    /// <summary>
    /// The C/C++ editor model of 021: position tracking across edits, signature re-rendering,
    /// typing aids.
    /// </summary>
    public class CppEditorTests
    {
        static readonly Lazy<CppEngine2> s_Engine = new Lazy<CppEngine2>(() => FormsTests.NewEngine());

        CppEngine2 m_Engine => s_Engine.Value;

        [Fact]
        public void TheScannerColoursALineOfCpp()
        {
            int state = 0;
            string line = "if (x) return \"a\"; // done";
            var spans = m_Engine.CreateScanner().ClassifySpans(null, line, ref state, null).Where(s => s.End >= s.Start && s.Color != ColorType.Unknown)
                .Select(s => line.Substring(s.Start, s.End - s.Start + 1) + "=" + s.Color).ToArray();
            Assert.Equal(new[] { "if=Keyword", "(=Identifier", "x=Identifier", ")=Identifier", "return=Keyword", "\"a\"=String", ";=Identifier", "// done=Comment" }, spans);
        }

        [Fact]
        public void ImplementRendersADeclarationAsAnOutOfClassDefinition()
        {
            // As ImplementationSmartTag: the member's declaration, its name qualified, rendered without modifiers.
            var signature = SignatureTemplate.Parse("virtual std::string Area(int scale = 2, const char *label) const", new TextPoint(3, 4), "Area", true, true);
            signature.ReplaceName("Shape::Area");
            Assert.Equal(new[] { "", "std::string Shape::Area(int scale /* = 2 */, const char *label) const" },
                signature.Render(m_Engine, false, 4, false, SignatureTemplate.RenderMode.Minimal).Finish());
            // Only the type names that the smart tag may qualify further are references: not one after "::".
            Assert.Equal(new[] { "std" }, signature.Elements.OfType<SignatureTemplate.TypeToken>().Where(t => t.IsReference).Select(t => t.Text));
            Assert.Null(SignatureTemplate.Parse("virtual int Area() = 0", new TextPoint(0, 0), "Area", true, true));
        }

        [Fact]
        public void CreateFunctionStubWritesTheDeclarationAndTheDefinition()
        {
            // As CreateFunctionStubAction: the stub's text from FunctionWriter, split into the class's declaration and the
            // out-of-class definition by CodeFormatter. Each type is tagged by its first character (1: as written).
            var arguments = new[] { new StubDescription.Argument { a = new[] { "1int" }, b = "count" }, new StubDescription.Argument { a = new[] { "1const char *" }, b = "" } };
            SourceText stub = new FunctionWriter("Resize", m_Engine).BuildFunction(StubModifiers.Const, new[] { "1bool" }, arguments, true, "    ", "");
            string[] lines = stub.Text.Select(l => string.Concat(l.b.Select(p => p.e))).ToArray();
            var split = CodeFormatter.FormatDefinition(lines, "Resize", "Widget", "", m_Engine, true);
            Assert.Equal(new[] { "bool Resize(int count,", "            const char *arg2) const;" }, split.Key);
            Assert.Equal(new[] { "bool Widget::Resize(int count,", "                    const char *arg2) const", "{", "}" }, split.Value);
        }

        delegate int CaretHandler(out int line, out int column);

        [Fact]
        public void BracketPairerClosesWhatIsTypedAndSkipsTheClosingCharTypedOverIt()
        {
            string text = "printf(\"(";
            int caret = text.Length;
            var view = new Mock<IVsTextView>();
            view.Setup(v => v.GetCaretPos(out It.Ref<int>.IsAny, out It.Ref<int>.IsAny)).Returns(new CaretHandler((out int line, out int column) => { line = 0; column = caret; return 0; }));
            view.Setup(v => v.SetCaretPos(0, It.IsAny<int>())).Callback<int, int>((line, column) => caret = column);
            view.Setup(v => v.ReplaceTextOnLine(0, It.IsAny<int>(), It.IsAny<int>(), It.IsAny<string>(), It.IsAny<int>()))
                .Callback<int, int, int, string, int>((line, column, length, newText, newLength) => text = text.Remove(column, length).Insert(column, newText));
            // The document as the editor shows it; its token at a column is the colourizer's token before the caret.
            var document = new Mock<CompletionContext>();
            document.Setup(d => d.GetLine(0)).Returns(() => text);
            document.Setup(d => d.GetText(0, It.IsAny<int>(), 0, It.IsAny<int>())).Returns<int, int, int, int>((l, start, l2, end) => text.Substring(start, Math.Min(end, text.Length) - start));
            document.Setup(d => d.GetTokenAt(0, It.IsAny<int>())).Returns<int, int>((l, column) =>
            {
                int state = 0;
                return m_Engine.CreateScanner().ClassifySpans(null, text, ref state, null).Last(t => t.Start <= column - 1 && t.End >= t.Start);
            });
            var pairer = new BracketPairer { IsEnabled = true };

            // '(' typed inside a string literal: its ')' is added after the caret.
            pairer.HandleTypedChar(view.Object, '(', document.Object);
            Assert.Equal("printf(\"(|)", text.Insert(caret, "|"));

            // ')' typed before the added one: the editor inserts it, the pair moves along, and the pairer keeps one.
            text = text.Insert(caret, ")");
            caret++;
            pairer.UpdatePairs(document.Object, new TextPoint(0, 9), new TextPoint(0, 9), new TextPoint(0, 10));
            pairer.HandleTypedChar(view.Object, ')', document.Object);
            Assert.Equal("printf(\"()|", text.Insert(caret, "|"));
        }

        static string Map(TextChangeTracker tracker, int line, int column)
        {
            var point = new TextPoint(line, column);
            return tracker.TryTrackPosition(ref point) ? point.Line + ":" + point.Column : "inserted";
        }

        [Fact]
        public void TextChangeTrackerMapsPositionsBackAcrossEdits()
        {
            var tracker = new TextChangeTracker();
            // "abc" typed at the start of line 2, then a line break inserted in line 1 at column 5.
            tracker.TrackEdit(new TextPoint(2, 0), new TextPoint(2, 0), new TextPoint(2, 3));
            tracker.TrackEdit(new TextPoint(1, 5), new TextPoint(1, 5), new TextPoint(2, 0));
            Assert.Equal(new[] { "0:7", "1:2", "1:5", "inserted", "2:1", "5:2" },
                new[] { Map(tracker, 0, 7), Map(tracker, 1, 2), Map(tracker, 2, 0), Map(tracker, 3, 1), Map(tracker, 3, 4), Map(tracker, 6, 2) });
        }

        [Fact]
        public void TextChangeTrackerMapsPositionsAfterADeletionToTheTextThatFollowedIt()
        {
            var tracker = new TextChangeTracker();
            // Line 1 from column 2 through line 3 column 1 is deleted.
            tracker.TrackEdit(new TextPoint(1, 2), new TextPoint(3, 1), new TextPoint(1, 2));
            Assert.Equal(new[] { "1:1", "3:3", "4:0" }, new[] { Map(tracker, 1, 1), Map(tracker, 1, 4), Map(tracker, 2, 0) });
        }

        [Fact]
        public void TextChangeTrackerRejectsAReversedEditAndAnswersNothingAfterwards()
        {
            var tracker = new TextChangeTracker();
            Assert.Throws<InvalidOperationException>(() => tracker.TrackEdit(new TextPoint(2, 5), new TextPoint(2, 1), new TextPoint(2, 6)));
            var point = new TextPoint(0, 0);
            Assert.False(tracker.TryTrackPosition(ref point, false));
            Assert.Throws<Exception>(() => tracker.TryTrackPosition(ref point));
        }
    }
}
