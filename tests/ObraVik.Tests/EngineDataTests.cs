/*
 * Tests engine data helpers and a project backend made from a MemoryMonitor. The helpers are a
 * hint formatter that cuts a symbol's comments and declaration to size, and an outline tree built
 * from flat entries. The backend tests check file trackers that go stale when their unit's file
 * changes, and a global symbol search over a two-file project. In those tests the calls run in one
 * order: CreateBackend, then AddSourceFile, then RequestTranslationUnit or FindGlobal. Each test
 * that makes a MemoryMonitor disposes it at its end.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ObraVik.Tests
{
    public class EngineDataRulesTests
    {
        /// <summary>
        /// Packs the three texts into the shape HintFormatter.Format reads, with the comments
        /// before and after the declaration held in a CommentSource.
        /// </summary>
        static CompletionEntryDetails Details(string preceding, string declaration, string following)
        {
            return new CompletionEntryDetails { Declaration = declaration, Comment = new CommentSource { Preceding = preceding, Following = following } };
        }

        /// <summary>
        /// Arguments are the formatter limits (-1 where a limit is off, as in the first row), the
        /// compact flag, the three input texts and the expected hint. Input lines are split on \n,
        /// and output lines are joined with \r\n.
        /// </summary>
        [Theory]
        // No limits: preceding comment, declaration, following comment, blank edge lines dropped.
        [InlineData(-1, -1, -1, -1, false, "// a\n// b\n\n", "int f(int x);", "// c\n// d", "// a\r\n// b\r\nint f(int x);\r\n// c\r\n// d")]
        // The last preceding lines and the first following lines are kept.
        [InlineData(-1, 1, 1, -1, false, "// a\n// b", "int f(int x);", "// c\n// d", "// b\r\nint f(int x);\r\n// c")]
        // A long declaration is cut after the allowed lines; long lines end in "...".
        [InlineData(10, 0, 0, 1, false, "// a", "template <class T>\nint f(T x);", "", "templat...\r\n...")]
        // Compact: the declaration alone on one line.
        [InlineData(-1, -1, -1, -1, true, "// a", "int\n  f(int x);", "// c", "int f(int x);")]
        public void HintFormatterCutsCommentsAndDeclaration(int maxLine, int preceding, int following, int declarationLines, bool compact, string before, string declaration, string after, string expected)
        {
            HintFormatter formatter = new HintFormatter(maxLine, preceding, following, declarationLines);
            // In the third row the 18-character line "template <class T>" is cut to 7 characters
            // plus "..." to fit the limit of 10. Its second line lies past the one allowed line
            // and becomes a lone "...".
            Assert.Equal(expected, formatter.Format(Details(before, declaration, after), 0, compact));
            // Null details give a null hint, not an empty string.
            Assert.Null(formatter.Format(null, 0, compact));
        }

        [Fact]
        public void OutlineTreeNestsSymbolsUnderTheirHoldersInFileOrder()
        {
            // The entries are listed out of file order. main names a parent id, 99, that no entry
            // has, and uint.MaxValue marks a top-level entry.
            EntityInfo info = new EntityInfo
            {
                Outline = new[]
                {
                    new EntityInfo.OutlineEntry { Id = 3, ParentId = 1, Kind = SymbolKind.Method, Name = "run", Signature = "()", Line = 5 },
                    new EntityInfo.OutlineEntry { Id = 1, ParentId = uint.MaxValue, Kind = SymbolKind.Class, Name = "Job", Line = 2 },
                    new EntityInfo.OutlineEntry { Id = 2, ParentId = 1, Kind = SymbolKind.Field, Name = "count", Line = 3 },
                    new EntityInfo.OutlineEntry { Id = 4, ParentId = 99, Kind = SymbolKind.Function, Name = "main", Signature = "(int argc)", Line = 9 },
                }
            };
            OutlineTree tree = new OutlineTree(info);

            // main, whose parent is unknown, still shows at the top level, after Job.
            Assert.Equal(new[] { "Job", "main" }, tree.Roots.Select(n => n.Name));
            Assert.Equal(new[] { "count", "run" }, tree.Roots[0].Children.Select(n => n.Name));
            // A node with no children has a null Children list rather than an empty one.
            Assert.Null(tree.Roots[1].Children);
            // With true, the label appends the Signature directly to the Name.
            Assert.Equal("main(int argc)", tree.GetLabel(tree.Roots[1], true));
            Assert.Equal("main", tree.GetLabel(tree.Roots[1], false));
            // An EntityInfo with no outline gives null Roots.
            Assert.Null(new OutlineTree(new EntityInfo()).Roots);
        }

        [Fact]
        public void FileTrackerFollowsTheUnitItWasMadeFrom()
        {
            // The test never writes this file; the path only names the unit.
            string file = Path.Combine(Path.GetTempPath(), "tracker.cpp");
            MemoryMonitor engine = new MemoryMonitor();
            SymbolUtilities project = engine.CreateBackend("gcc", new string[0], new string[0], "project", false);
            project.AddSourceFile(file, null);
            SourceFile unit;
            bool dirty;
            // The return value of TryGetResult is not checked, so the test goes on with whatever
            // unit it filled in.
            project.RequestTranslationUnit(file, true, false, false, default(SourceFile), true).TryGetResult(0, out unit, out dirty);

            // A freshly parsed tracker is current and already holds a diagnostics list.
            FileTracker tracker = project.ParseFile(unit, file, true, RdbKind.Full);
            Assert.True(tracker.IsUpToDate());
            Assert.NotNull(tracker.GetDiagnostics());

            // The file changed: the results are stale until the unit is parsed again.
            project.UpdateFileState(unit, file, true);
            Assert.False(tracker.IsUpToDate());
            // Parsing again gives a new tracker that is current, while the first one stays stale,
            // so trackers are not refreshed in place.
            FileTracker fresh = project.ParseFile(unit, file, true, RdbKind.Full);
            Assert.True(fresh.IsUpToDate());
            Assert.False(tracker.IsUpToDate());

            // A disposed tracker reports itself out of date.
            fresh.Dispose();
            Assert.False(fresh.IsUpToDate());
            // A handle that is no unit of the engine gives no tracker.
            Assert.Null(project.ParseFile(default(SourceFile), file, true, RdbKind.Full));
            engine.Dispose();
        }

        [Fact]
        public void SymbolSearchRunsOverTheProjectAndEnds()
        {
            MemoryMonitor engine = new MemoryMonitor();
            SymbolUtilities project = engine.CreateBackend("gcc", new string[0], new string[0], "project", false);
            project.AddSourceFile("a.cpp", null);
            project.AddSourceFile("b.cpp", null);

            // The using block disposes the search before the engine is disposed at the end.
            using (SymbolUtilities.SymbolSearchOperation search = project.FindGlobal(new SymbolUtilities.SearchOptions { Id = "c:@F@main", Name = "main" }, LanguageKind.References))
            {
                Assert.True(search.g(10000));
                SymbolUtilities.SymbolSearchOperation.SearchStatus status = search.c();
                // The search is expected to have reached its final phase, sspDone.
                Assert.Equal(CppEngine.SymbolSearchPhase.sspDone, status.b);
                Assert.Equal(2, status.d);
                // The front-end stand-in's index knows no symbol.
                Assert.Null(search.j());
                Assert.Empty(search.a());
            }
            engine.Dispose();
        }
    }
}
