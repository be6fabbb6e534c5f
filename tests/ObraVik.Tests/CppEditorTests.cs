using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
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
        /// <summary>
        /// CppEngine2 with the settings it starts with, its host a mock editor. Its constructor is not
        /// run: it asks Visual Studio's ServiceProvider for the solution, which needs WPF (not on Mono).
        /// </summary>
        static readonly Lazy<CppEngine2> s_Engine = new Lazy<CppEngine2>(() =>
        {
            var engine = (CppEngine2)FormatterServices.GetUninitializedObject(typeof(CppEngine2));
            typeof(CppEngine2).GetField("Settings").SetValue(engine, new CppLanguageService.CppLanguageServiceSettings());
            var host = new Mock<ColorizerSink>();
            host.Setup(h => h.GetFilePath(It.IsAny<IVsTextLines>())).Returns("main.cpp");
            engine.SetSource(host.Object);
            return engine;
        });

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
