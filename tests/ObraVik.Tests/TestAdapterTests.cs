/*
 * Exercises the test platform adapter end to end on a sample built with gcc. It covers discovery
 * from a .vgdbsettings or a .vgdbtestcontainer, running all or selected tests, taking results from
 * a debug session over a named pipe, and the container discoverer that Test Explorer composes
 * through MEF. The constructor copies the TestAdapterData tree that sits beside the test assembly
 * into a fresh temp directory and compiles SampleTests.c there, failing at once if gcc exits
 * nonzero; Dispose deletes that directory. Recorder plays both the discovery sink and the
 * framework handle, collecting discovered cases, results and messages for the assertions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using BSPEngine;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Logging;
using Microsoft.VisualStudio.TestWindow.Extensibility;
using Moq;
using ObraVik;
using ObraVik.TestEngine;
using ObraVikTestExtensionShared;
using Xunit;

namespace ObraVik.Tests
{
    /// <summary>
    /// The test platform adapter on a small C test program (TestAdapterData/SampleTests.c, built here
    /// with gcc) that a .vgdbsettings describes, its test framework in the project's TestFramework folder.
    /// </summary>
    [Collection("WinForms screens")]
    public class TestAdapterTests : IDisposable
    {
        /// <summary>
        /// A fresh directory per instance, so the compiled program and any settings a test rewrites
        /// do not carry over to another test.
        /// </summary>
        readonly string _Dir = Path.Combine(Path.GetTempPath(), "ObraVikTestAdapter-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The configuration's settings file copied from TestAdapterData. Discovery and RunTests
        /// both take it as their source.
        /// </summary>
        readonly string _Settings;

        public TestAdapterTests()
        {
            string data = Path.Combine(Path.GetDirectoryName(typeof(TestAdapterTests).Assembly.Location), "TestAdapterData");
            foreach (var file in Directory.GetFiles(data, "*", SearchOption.AllDirectories))
            {
                // Cutting off the data path and its separator leaves the relative path, so
                // subfolders such as the test framework folders keep their layout.
                string target = Path.Combine(_Dir, file.Substring(data.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }

            // The output is SampleTests, with no extension; the clean-build case later deletes it
            // under that name. UseShellExecute is false, so gcc starts directly in
            // WorkingDirectory.
            using (var gcc = Process.Start(new ProcessStartInfo("gcc", "-g -O0 -o SampleTests SampleTests.c") { WorkingDirectory = _Dir, UseShellExecute = false }))
            {
                gcc.WaitForExit();
                Assert.Equal(0, gcc.ExitCode);
            }
            _Settings = Path.Combine(_Dir, "SampleTests-Debug.vgdbsettings");
        }

        public void Dispose()
        {
            Directory.Delete(_Dir, true);
        }

        /// <summary>
        /// Implements both interfaces, so one object can serve as sink, logger and framework
        /// handle. Only discovered cases, results and messages are kept; start, end and attachment
        /// calls are ignored. Launching under a debugger throws, so any run that takes that path
        /// fails visibly.
        /// </summary>
        class Recorder : IFrameworkHandle, ITestCaseDiscoverySink
        {
            public readonly List<TestCase> Discovered = new List<TestCase>();
            public readonly List<TestResult> Results = new List<TestResult>();
            public readonly List<string> Messages = new List<string>();

            public void SendTestCase(TestCase discoveredTest) => Discovered.Add(discoveredTest);
            public void RecordResult(TestResult testResult) => Results.Add(testResult);
            public void RecordStart(TestCase testCase) { }
            public void RecordEnd(TestCase testCase, TestOutcome outcome) { }
            public void RecordAttachments(IList<AttachmentSet> attachmentSets) { }
            /// <summary>
            /// The level prefix lets assertions match messages such as "Error: ..." or "Warning:
            /// ...".
            /// </summary>
            public void SendMessage(TestMessageLevel testMessageLevel, string message) => Messages.Add($"{testMessageLevel}: {message}");
            public bool EnableShutdownAfterTestRun { get; set; }
            public int LaunchProcessWithDebuggerAttached(string filePath, string workingDirectory, string arguments, IDictionary<string, string> environmentVariables) => throw new NotSupportedException();
        }

        List<TestCase> Discover(string source)
        {
            var recorder = new Recorder();
            // Discovers a single source with a null discovery context, the recorder serving as
            // both logger and sink. Cases come back in the order they were sent, so callers sort
            // them.
            new TestTestDiscoverer.ObraVikTestDiscoverer().DiscoverTests(new[] { source }, null, recorder, recorder);
            return recorder.Discovered;
        }

        /// <summary>
        /// Test Explorer creates the package's container discoverer through MEF and lists the containers of the open
        /// solution: here one project, the sample's, whose settings name its test framework. Each container's file
        /// goes to the adapter above; after a build, Test Explorer is told to list them again.
        /// </summary>
        [Fact]
        public void TestExplorerListsTheTestContainersOfTheSolutionsProjects()
        {
            var dte = new Mock<EnvDTE.DTE>();
            var project = new Mock<EnvDTE.Project>();
            // The project's kind, paths and names are what the discoverer reads. UniqueName is
            // also the key of the solution context set up below.
            project.SetupGet(p => p.Kind).Returns("{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}");
            project.SetupGet(p => p.FullName).Returns(Path.Combine(_Dir, "SampleTests.vcxproj"));
            project.SetupGet(p => p.UniqueName).Returns("SampleTests.vcxproj");
            project.SetupGet(p => p.Name).Returns("SampleTests");
            project.SetupGet(p => p.DTE).Returns(dte.Object);
            var context = new Mock<EnvDTE.SolutionContext>();
            context.SetupGet(c => c.ConfigurationName).Returns("Debug");
            context.SetupGet(c => c.PlatformName).Returns("Win32");
            dte.Setup(d => d.Solution.Projects.Count).Returns(1);
            dte.Setup(d => d.Solution.Projects.Item(1)).Returns(project.Object);
            // The Debug configuration reached through this context selects
            // SampleTests-Debug.vgdbsettings and the obj/Debug folder expected for the container.
            dte.Setup(d => d.Solution.SolutionBuild.ActiveConfiguration.SolutionContexts.Item("SampleTests.vcxproj")).Returns(context.Object);
            var buildEvents = new Mock<EnvDTE.BuildEvents>();
            // Mocking BuildEvents lets the test raise OnBuildDone on whatever handler the
            // discoverer attaches.
            dte.Setup(d => d.Events.BuildEvents).Returns(buildEvents.Object);
            dte.Setup(d => d.Events.DebuggerEvents).Returns(new Mock<EnvDTE.DebuggerEvents>().Object);

            // The package and its add-in as Visual Studio's start-up leaves them (their constructors need WPF).
            var package = TestPackage.Create();
            TestPackage.SetLoaded(package);
            // The add-in is made without running its constructor. Reflection then supplies only
            // what the discoverer path needs: the AddInBase constructor with the DTE and the
            // package, the debugger events, the Backend host, and the package's reference to the
            // add-in.
            var addIn = (ObraVikAddIn)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(ObraVikAddIn));
            typeof(AddInBase).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(EnvDTE.DTE), typeof(ObraVik.VSPackage.ObraVikPackageCommon) }, null).Invoke(addIn, new object[] { dte.Object, package });
            typeof(ObraVikAddIn).GetField("_DebugEvents", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(addIn, dte.Object.Events.DebuggerEvents);
            typeof(ObraVikAddIn).GetField("Backend", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(addIn, new ObraVikAddIn.ProgramHost(addIn));
            typeof(ObraVik.VSPackage.ObraVikPackageCommon).GetField("_AddInInstance", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(package, addIn);
            try
            {
                var services = new Mock<Microsoft.VisualStudio.Shell.SVsServiceProvider>();
                services.As<IServiceProvider>().Setup(s => s.GetService(typeof(EnvDTE.DTE))).Returns(dte.Object);
                // The catalog holds only the discoverer type. ComposeExportedValue supplies the
                // service provider it imports, which answers DTE requests with the mock.
                var mef = new CompositionContainer(new TypeCatalog(typeof(global::ObraVikTestDiscoverer)));
                mef.ComposeExportedValue(services.Object);
                var discoverer = mef.GetExportedValue<ITestContainerDiscoverer>();

                var container = discoverer.TestContainers.Single();
                // With the program built, the container sits at
                // obj/<configuration>/<project>.vgdbtestcontainer. Its two lines are the settings
                // path and an identifier string.
                Assert.Equal(Path.Combine(_Dir, "obj", "Debug", "SampleTests.vgdbtestcontainer"), container.Source);
                Assert.Equal(new[] { _Settings, "6f1c2b7a-3d4e-4a5b-8c9d-0e1f2a3b4c5d" }, File.ReadAllLines(container.Source));
                Assert.Equal(new[] { GDBDebugEngine.engineId }, container.DebugEngines);
                Assert.Equal(new Uri("executor://ObraVik/TestRunner"), discoverer.ExecutorUri);
                // Handing the container file to the adapter yields the sample's four tests, the
                // same as the settings file does.
                Assert.Equal(new[] { "Addition", "Crash", "Subtraction", "Warning" }, Discover(container.Source).Select(t => t.FullyQualifiedName).OrderBy(n => n));

                bool updated = false;
                discoverer.TestContainersUpdated += (s, e) => updated = true;
                // Raising a finished clean build for the solution is expected to fire
                // TestContainersUpdated.
                buildEvents.Raise(b => b.OnBuildDone += null, EnvDTE.vsBuildScope.vsBuildScopeSolution, EnvDTE.vsBuildAction.vsBuildActionClean);
                Assert.True(updated);
                // Cleaned: the program is gone, and the container is the settings file itself until the next build.
                File.Delete(Path.Combine(_Dir, "SampleTests"));
                // With the program deleted, the discoverer falls back to the settings file as the
                // container's source.
                Assert.Equal(_Settings, discoverer.TestContainers.Single().Source);
            }
            finally
            {
                TestPackage.SetLoaded(null);
            }
        }

        [Theory]
        [InlineData("TestFramework")]
        [InlineData("OutputTestFramework")]
        public void DiscoversTestsFromSymbolsOrOutput(string framework)
        {
            // Writes project-wide settings that name the sample framework and the subfolder to
            // take it from. The theory runs once per folder, and both runs must give the same
            // tests at the same source positions.
            XmlTools.SaveObject(new ObraVikCommonSettings { TestFrameworkID = "com.obravik.tests.sample", TestFrameworkSubdirectory = framework }, Path.Combine(_Dir, "SampleTests.vgdbsettings"));

            // Sorting by line number gives source order: Addition, Subtraction, Warning, Crash.
            var tests = Discover(_Settings).OrderBy(t => t.LineNumber).ToList();

            Assert.Equal(new[] { "Addition", "Subtraction", "Warning", "Crash" }, tests.Select(t => t.FullyQualifiedName));
            // DisplayName carries a "Sample." prefix, while FullyQualifiedName is the bare name.
            Assert.Equal("Sample.Subtraction", tests[1].DisplayName);
            Assert.Equal(Path.Combine(_Dir, "SampleTests.c"), tests[1].CodeFilePath);
            // LineNumber is 1-based: the 0-based index of the function's declaration line plus
            // one.
            Assert.Equal(File.ReadAllLines(Path.Combine(_Dir, "SampleTests.c")).ToList().IndexOf("void test_Subtraction(void)") + 1, tests[1].LineNumber);
            Assert.Equal(new Uri("executor://ObraVik/TestRunner"), tests[1].ExecutorUri);
            // A .vgdbtestcontainer points at the same settings, and its tests keep their IDs.
            File.WriteAllText(Path.Combine(_Dir, "p.vgdbtestcontainer"), _Settings + "\n{00000000-0000-0000-0000-000000000000}");
            // Compared as sorted lists: discovery through the container file must give exactly the
            // IDs that discovery through the settings file gave.
            Assert.Equal(tests.Select(t => t.Id).OrderBy(i => i), Discover(Path.Combine(_Dir, "p.vgdbtestcontainer")).Select(t => t.Id).OrderBy(i => i));
        }

        [Fact]
        public void RunsAllTestsAndReportsOutcomesWithMessages()
        {
            var recorder = new Recorder();
            // With a source path instead of test cases, the executor discovers and runs every test
            // in it.
            new ObraVikTestExecutor().RunTests(new[] { _Settings }, null, recorder);

            // ToDictionary throws on a repeated name, so each test must report exactly one result.
            var results = recorder.Results.ToDictionary(r => r.TestCase.FullyQualifiedName);
            Assert.Equal(new[] { "Addition", "Crash", "Subtraction", "Warning" }, results.Keys.OrderBy(k => k));
            Assert.Equal(TestOutcome.Passed, results["Addition"].Outcome);
            Assert.Equal(TestOutcome.Passed, results["Warning"].Outcome);
            Assert.Equal(TestOutcome.Failed, results["Subtraction"].Outcome);
            Assert.Equal("expected 1, got 2", results["Subtraction"].ErrorMessage.Trim());
            // Only the prefix is checked, because the line number depends on the sample's source.
            Assert.StartsWith("at test_Subtraction in SampleTests.c:line ", results["Subtraction"].ErrorStackTrace);
            // The program exits in the middle of Crash: the engine's message fails it.
            Assert.Equal(TestOutcome.Failed, results["Crash"].Outcome);
            // The exit with code 3 reaches the log as an error message that begins with this text.
            Assert.Contains(recorder.Messages, m => m.StartsWith("Error: SampleTests exited with code 3"));
            // The warning is logged while the Warning test still passes.
            Assert.Contains(recorder.Messages, m => m.StartsWith("Warning: only a warning"));
        }

        [Fact]
        public void RunsOnlySelectedTests()
        {
            // These cases come from discovery, so RunTests receives TestCase objects and runs only
            // the two of them.
            var selected = Discover(_Settings).Where(t => t.FullyQualifiedName == "Subtraction" || t.FullyQualifiedName == "Warning").ToList();
            var recorder = new Recorder();
            new ObraVikTestExecutor().RunTests(selected, null, recorder);

            Assert.Equal(new[] { "Subtraction", "Warning" }, recorder.Results.Select(r => r.TestCase.FullyQualifiedName).OrderBy(n => n));
            // The result carries the very TestCase instance passed in, not a copy rediscovered by
            // the executor.
            Assert.Same(selected[0], recorder.Results.Single(r => r.TestCase.FullyQualifiedName == selected[0].FullyQualifiedName).TestCase);
        }

        [Fact]
        public void TakesResultsFromTheDebugSessionPipe()
        {
            // A unique pipe name keeps concurrent runs apart.
            string pipeID = Guid.NewGuid().ToString();
            using (var server = new NamedPipeServerStream(pipeID, PipeDirection.InOut))
            {
                // Plays the debug session: reads the request up to its zero byte, answers with the packets.
                var session = Task.Run(() =>
                {
                    server.WaitForConnection();
                    var request = new List<byte>();
                    // The loop stops at the zero terminator, or at −1 when the stream ends; the
                    // bytes read are returned as the request text.
                    for (int b; (b = server.ReadByte()) > 0;)
                        request.Add((byte)b);
                    // Each packet is written as a one-byte length followed by its body. This body
                    // and the final two-byte packet are laid out as TestReportingProtocolReader
                    // reads them.
                    var start = new byte[] { 2 }.Concat(Encoding.UTF8.GetBytes("Addition")).ToArray();
                    server.Write(new[] { (byte)start.Length }.Concat(start).ToArray(), 0, start.Length + 1);
                    // Synthesize builds a complete failure packet around the given error summary.
                    var failure = new TestReportingProtocolReader.TestFailedPacket(new[] { new TestReportingProtocolReader.TestFailedPacket.TestObject.ErrorSummary("failed under the debugger") }).Synthesize();
                    server.Write(failure, 0, failure.Length);
                    server.Write(new byte[] { 1, 3 }, 0, 2);
                    server.Flush();
                    // Disconnecting ends the stream, so the executor's read of packets comes to an
                    // end.
                    server.Disconnect();
                    return Encoding.UTF8.GetString(request.ToArray());
                });

                ObraVikTestExecutor executor;
                // The executor reads the pipe ID when it is constructed. The variable is set only
                // around construction and cleared in finally, even if the constructor throws, so
                // other executors in the process run normally.
                Environment.SetEnvironmentVariable("OBRAVIK_TEST_REPORTING_PIPE_ID", pipeID);
                try
                {
                    executor = new ObraVikTestExecutor();
                }
                finally
                {
                    Environment.SetEnvironmentVariable("OBRAVIK_TEST_REPORTING_PIPE_ID", null);
                }

                var recorder = new Recorder();
                executor.RunTests(new[] { _Settings }, null, recorder);

                // The request holds the settings path and "*" on separate lines. The only result
                // is the one the pipe's packets describe: Addition, failed with the summary text.
                Assert.Equal(_Settings + Environment.NewLine + "*", session.Result);
                var result = recorder.Results.Single();
                Assert.Equal("Addition", result.TestCase.FullyQualifiedName);
                Assert.Equal(TestOutcome.Failed, result.Outcome);
                Assert.Equal("failed under the debugger", result.ErrorMessage.Trim());
            }
        }
    }
}
