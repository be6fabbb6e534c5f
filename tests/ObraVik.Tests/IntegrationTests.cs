/*
 * Builds Visual C++ project-engine objects with Moq and hands them to EngineHost to get the
 * IVCProject adapter. It then checks the configurations, files, exclusions and filter folders the
 * adapter reads from them. The second test wires a text view and buffer to the light bulb provider
 * and injects a warning-suppression smart tag through the backend the provider stores in the
 * buffer's properties. It then checks which suggestion sets come back for each line. Uninitialized
 * and reflection fill private fields of engine objects without running their constructors, and
 * WaitFor pumps the message loop while polling.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using Dravidor.LanguageServices.Interfaces;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.VCProjectEngine;
using Moq;
using VSVersionAdapter;
using Xunit;

namespace ObraVik.Tests
{
    /// <summary>
    /// The Visual Studio integrations that run without the IDE: the make-project model over a Visual C++ project
    /// (what Visual Studio's project engine hands in is mocked), and the light bulb's suggestion sets.
    /// </summary>
    [Collection("WinForms screens")]
    public class IntegrationTests
    {
        /// <summary>A project-engine collection: enumerable, indexed from 1 or by name.</summary>
        static IVCCollection Collection(params object[] items)
        {
            var collection = new Mock<IVCCollection>();
            collection.Setup(c => c.Count).Returns(items.Length);
            // A new enumerator is created on each call, so the collection can be walked more than
            // once.
            collection.Setup(c => c.GetEnumerator()).Returns(() => items.GetEnumerator());
            // Item takes either a 1-based int or a name, which is matched against files, file
            // configurations and filters. The string VCNMakeTool picks the NMake tool, and no
            // match gives null.
            collection.Setup(c => c.Item(It.IsAny<object>())).Returns<object>(index => index is int i ? items[i - 1]
                : items.FirstOrDefault(item => (item as VCFile)?.Name == (string)index || (item as VCFileConfiguration)?.Name == (string)index
                    || (item as VCFilter)?.Name == (string)index || (index as string == "VCNMakeTool" && item is VCNMakeTool)));
            return collection.Object;
        }

        static VCFile File(string path, params string[] excludedIn)
        {
            var file = new Mock<VCFile>();
            file.Setup(f => f.FullPath).Returns(path);
            file.Setup(f => f.Name).Returns(System.IO.Path.GetFileName(path));
            // Each file has a Debug|Linux and a Release|Linux configuration, and is excluded from
            // build only in those listed in excludedIn.
            var configurations = new[] { "Debug|Linux", "Release|Linux" }.Select(name =>
            {
                var cfg = new Mock<VCFileConfiguration>();
                cfg.Setup(c => c.Name).Returns(name);
                cfg.Setup(c => c.ExcludedFromBuild).Returns(excludedIn.Contains(name));
                return (object)cfg.Object;
            }).ToArray();
            file.Setup(f => f.FileConfigurations).Returns(Collection(configurations));
            return file.Object;
        }

        [Fact]
        public void TheMakeProjectModelReadsAProjectsFilesAndConfigurations()
        {
            var sources = new Mock<VCFilter>();
            sources.Setup(f => f.Name).Returns("Source Files");
            sources.Setup(f => f.Filter).Returns("cpp;c;cc");
            var headers = new Mock<VCFilter>();
            headers.Setup(f => f.Name).Returns("Header Files");
            headers.Setup(f => f.Filter).Returns("h;hpp");

            var nmake = new Mock<VCNMakeTool>();
            nmake.Setup(t => t.BuildCommandLine).Returns("make all");
            var debug = new Mock<VCConfiguration>();
            debug.Setup(c => c.Name).Returns("Debug|Linux");
            debug.Setup(c => c.ConfigurationName).Returns("Debug");
            // typeUnknown together with an NMake tool is what makes Debug a makefile
            // configuration; Release is an application with no tools.
            debug.Setup(c => c.ConfigurationType).Returns(ConfigurationTypes.typeUnknown);
            debug.Setup(c => c.Tools).Returns(Collection(nmake.Object));
            var release = new Mock<VCConfiguration>();
            release.Setup(c => c.Name).Returns("Release|Linux");
            release.Setup(c => c.ConfigurationName).Returns("Release");
            release.Setup(c => c.ConfigurationType).Returns(ConfigurationTypes.typeApplication);
            release.Setup(c => c.Tools).Returns(Collection());

            // Test.C and util.h are excluded in Release only.
            var files = new[] { File("/prj/main.c"), File("/prj/Test.C", "Release|Linux"), File("/prj/util.h", "Release|Linux") };
            var vcProject = new Mock<VCProject>();
            vcProject.Setup(p => p.Filters).Returns(Collection(headers.Object, sources.Object));
            vcProject.Setup(p => p.Configurations).Returns(Collection(debug.Object, release.Object));
            vcProject.Setup(p => p.Files).Returns(Collection(files.Cast<object>().ToArray()));
            var project = new Mock<EnvDTE.Project>();
            project.Setup(p => p.Object).Returns(vcProject.Object);
            project.Setup(p => p.FullName).Returns("/prj/prj.vcxproj");

            // As the C/C++ engine reaches the projects of the solution: through the package's VersionAdapterFactory.
            IVCProject adapter = new EngineHost().GetIVCProject(new Mock<EnvDTE.Solution>().Object, project.Object);

            Assert.Equal(new[] { "Debug|Linux", "Release|Linux" }, adapter.Configurations.Select(c => c.NameIncludingPlatform));
            var make = Assert.IsAssignableFrom<IMakeConfiguration>(adapter.Configurations[0]);
            Assert.True(make.IsMakefileConfiguration);
            Assert.Equal("make all", make.BuildCommand);
            Assert.IsAssignableFrom<IMSBuildConfiguration>(adapter.Configurations[1]);
            Assert.False(adapter.Configurations[1].IsMakefileConfiguration);

            Assert.Equal(new[] { "/prj/main.c", "/prj/Test.C", "/prj/util.h" }, adapter.AllFiles);
            // Per-file exclusion follows each file's excludedIn list: main.c is built in Release,
            // while the other two are not.
            Assert.Equal(new[] { false, true, true }, adapter.AllFileObjects.Select(f => f.IsExcludedFromBuild("Release|Linux")));
            // The filter sees the extension lowercased; only the files it takes are reported.
            Assert.Equal(new[] { "/prj/Test.C" }, adapter.GetExcludedFilesForConfiguration("Release|Linux", ext => ext == ".c"));
            // Debug excludes nothing, so even an accept-all filter yields no files.
            Assert.Empty(adapter.GetExcludedFilesForConfiguration("Debug|Linux", ext => true));
            // The source folder is the filter that takes .cpp files, wherever it stands.
            Assert.Equal("Source Files", adapter.SourceFilesFolder.Name);
            Assert.Equal("Header Files", adapter.HeaderFilesFolder.Name);
        }

        static T Uninitialized<T>(params (string field, object value)[] fields)
        {
            // Creates the object without running any constructor, then sets each named field by
            // reflection. A name that GetField cannot find with these flags makes the SetValue
            // call throw.
            var obj = (T)FormatterServices.GetUninitializedObject(typeof(T));
            foreach (var (field, value) in fields)
                typeof(T).GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).SetValue(obj, value);
            return obj;
        }

        static void WaitFor(Func<bool> condition)
        {
            // Polls at most 200 times with a 10 ms sleep, pumping the WinForms message loop each
            // round. It returns either way, so the caller asserts the condition afterwards.
            for (int i = 0; i < 200 && !condition(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void TheLightBulbOffersTheWarningSuppressionOfASourceLine()
        {
            // "int x;\nint unused;\n": the parse's warning on line 1 (from 0) becomes a -Wno- smart tag.
            string text = "int x;\nint unused;\n";
            var snapshot = new Mock<ITextSnapshot>();
            snapshot.Setup(s => s.Length).Returns(text.Length);
            // Each tracking span resolves to the same offsets on whatever snapshot it is asked
            // for.
            snapshot.Setup(s => s.CreateTrackingSpan(It.IsAny<Span>(), It.IsAny<SpanTrackingMode>())).Returns<Span, SpanTrackingMode>((span, mode) =>
            {
                var tracking = new Mock<ITrackingSpan>();
                tracking.Setup(t => t.GetSpan(It.IsAny<ITextSnapshot>())).Returns<ITextSnapshot>(s => new SnapshotSpan(s, span));
                return tracking.Object;
            });
            var contentType = new Mock<IContentType>();
            contentType.Setup(c => c.TypeName).Returns("C/C++ (ObraVik)");
            var buffer = new Mock<ITextBuffer>();
            buffer.Setup(b => b.ContentType).Returns(contentType.Object);
            // A real property collection, so the provider can store its smart-tag backend there to
            // be read back right after the source is created.
            buffer.Setup(b => b.Properties).Returns(new PropertyCollection());
            var view = new Mock<ITextView>();
            view.Setup(v => v.TextSnapshot).Returns(snapshot.Object);

            var source = new DalvaBex.DalvaBexProvider().CreateSuggestedActionsSource(view.Object, buffer.Object);
            // GetProperty throws if the provider did not store the backend.
            var backend = buffer.Object.Properties.GetProperty<IUniversalSmartTagBackend>(typeof(IUniversalSmartTagBackend));

            var lines = new Mock<IVsTextLines>();
            int start;
            lines.Setup(l => l.GetPositionOfLine(It.IsAny<int>(), out start)).Returns(new GetPosition((int line, out int position) => { position = line == 0 ? 0 : 7; return 0; }));
            var engine = FormsTests.NewEngine();
            // The engine's project manager becomes a SolutionTracker built without its
            // constructor, whose m_Projects holds a fresh empty instance of that field's own type.
            typeof(CppEngine2).GetField("projectManager", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(engine, Uninitialized<SolutionTracker>(("m_Projects", Activator.CreateInstance(typeof(SolutionTracker).GetField("m_Projects", BindingFlags.NonPublic | BindingFlags.Instance).FieldType))));
            // SourceFileManager gets only the engine and the project path; its other fields stay
            // unset.
            var manager = Uninitialized<SourceFileManager>(("_ManagerConfiguration", engine), ("_ProjectFile", "/prj/prj.vcxproj"));
            var span = new FileSpan { Span = new TextSpan { iStartLine = 1, iStartIndex = 4, iEndLine = 1, iEndIndex = 9 } };
            var tag = new WarningSuppressionSmartTag(span, new DiagnosticsFile.FixItEntry(), lines.Object, null, "unused-variable", manager);

            bool changed = false;
            source.SuggestedActionsChanged += (s, e) => changed = true;
            backend.SetStaticTags(new IStaticSmartTag[] { tag });
            // WaitFor pumps messages until the provider raises SuggestedActionsChanged for the new
            // tags.
            WaitFor(() => changed);
            Assert.True(changed);

            // Offsets 7 to 19 cover "int unused;\n" (12 characters), the line that carries the
            // tag.
            var secondLine = new SnapshotSpan(snapshot.Object, 7, 12);
            var sets = source.GetSuggestedActions(null, secondLine, CancellationToken.None).ToArray();
            var set = Assert.Single(sets);
            // The project's settings are not reachable here, so only the global suppression is offered.
            Assert.Equal(new[] { "Ignore this issue globally (-Wno-unused-variable)" }, set.Actions.Select(a => a.DisplayText));
            Assert.True(source.HasSuggestedActionsAsync(null, secondLine, CancellationToken.None).Result);
            Assert.Empty(source.GetSuggestedActions(null, new SnapshotSpan(snapshot.Object, 0, 6), CancellationToken.None));
        }

        /// <summary>
        /// Declared so Moq's Returns can take a callback that assigns the out parameter of
        /// GetPositionOfLine.
        /// </summary>
        delegate int GetPosition(int line, out int position);
    }
}
