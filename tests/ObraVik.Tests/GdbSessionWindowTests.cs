/*
 * Compiles a small C program with the machine's gcc, starts a gdb DebugSession over it, and checks
 * pieces of the GDB Session window against that live session. The constructor leaves each test
 * with a session stopped at a line breakpoint. Stops are signalled through the shared _Stopped
 * event, which the controller's stop handler sets. Each test drives the session through
 * SessionWrapper, the console control or one of the dialogs, and reads the effect back from gdb or
 * from the control. Dispose ends the session and deletes the temporary directory that holds the
 * source and the executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ObraVik.Add_In;
using ObraVik.Add_In.Tool_Windows.WPF;
using ObraVik.Backend.Subsystems.Build;
using ObraVik.Backend.Subsystems.Project;
using ObraVikProjectHelpers;
using Xunit;

namespace ObraVik.Tests
{
    // The GDB Session window (GDBSessionToolControl, WPF: it does not run here) over a session of the machine's gdb,
    // through its SessionWrapper: its console (the WinForms GDBConsoleTextBox it hosts), its commands and dialogs.
    [Collection("WinForms screens")]
    public class GdbSessionWindowTests : IDisposable
    {
        const string Source = @"#include <stdio.h>
#include <signal.h>
static volatile int got;
static void on_usr1(int sig) { got = sig; }
int main(void)
{
    int counter = 1;
    signal(SIGUSR1, on_usr1);
    counter += got;
    printf(""got %d\n"", got);
    return 0;
}
";
        /// <summary>
        /// A fresh directory for each test instance, so runs do not share the compiled usr1.
        /// </summary>
        readonly string _Dir = Path.Combine(Path.GetTempPath(), "ObraVikSession-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Auto-reset: each Set releases one WaitOne. Every Resume must therefore be paired with
        /// its own wait, or a later wait could return on an earlier stop.
        /// </summary>
        readonly AutoResetEvent _Stopped = new AutoResetEvent(false);
        readonly DebugSession _Session;

        /// <summary>
        /// Exposes the console editor's document as an array of line strings, so assertions can see
        /// what the window shows.
        /// </summary>
        class Console : GDBConsoleTextBox
        {
            public string[] Lines => Enumerable.Range(0, Editor.Document.LineCount).Select(i => Editor.Document[i]).ToArray();
        }

        // A session stopped at the line after the handler is installed (after its stop at main).
        public GdbSessionWindowTests()
        {
            Directory.CreateDirectory(_Dir);
            File.WriteAllText(Path.Combine(_Dir, "usr1.c"), Source);
            using (var gcc = Process.Start(new ProcessStartInfo("gcc", "-g -O0 -o usr1 usr1.c") { WorkingDirectory = _Dir, UseShellExecute = false }))
            {
                gcc.WaitForExit();
                Assert.Equal(0, gcc.ExitCode);
            }
            _Session = new DebugSession(new GDBSessionLaunchOptions
            {
                QuickDebugPreset = new QuickDebugPreset { Name = "test", Settings = new ProgramQuickDebugSettings { DebuggedProgram = new ZalmeZa.Commands.CommandLineAction { Command = Path.Combine(_Dir, "usr1") } } }
            }, null, null, true);
            _Session.StartGDBSession();
            // Registered before the target starts, so the first stop is not missed.
            _Session.GetController().AddStopHandler((gdb, args) => _Stopped.Set());
            // IsBound means gdb resolved usr1.c:9 to code in the compiled executable.
            Assert.True(_Session.GetController().RootMIContext.CreateLineBreakpoint(Path.Combine(_Dir, "usr1.c"), 9, true).IsBound());
            _Session.StartTarget();
            // Each wait allows 30 seconds; a timeout fails the constructor and with it the test.
            Assert.True(_Stopped.WaitOne(30000));
            Assert.True(_Session.GetController().Resume());
            Assert.True(_Stopped.WaitOne(30000));
        }

        public void Dispose()
        {
            _Session.Dispose();
            Directory.Delete(_Dir, true);
        }

        [Fact]
        public void ConsoleShowsTheTypedCommandsWithTheirOutputAndTheEngineTrafficOnlyInWiderViews()
        {
            var wrapper = new SessionWrapper(_Session);
            var cookie = new object();
            using (var form = new Form())
            using (var console = new Console { Dock = DockStyle.Fill })
            {
                form.Controls.Add(console);
                form.Show();
                // As the add-in forwards the session's lines to the window, which marks all but its user's commands internal.
                _Session.GetController().AddLineHandler((gdb, direction, type, text, context, timestamp) => console.AppendLine(type, direction, text, text, context != cookie, timestamp));

                Assert.False(wrapper.Session.IsTargetRunning);
                // counter is 1 at the breakpoint, so gdb prints $1 = 6. The cookie passed here is
                // what the line handler compares against to show this command as the user's.
                Assert.Equal("done", wrapper.Session.SendCommand(cookie, "print counter * 6"));
                // GetThreads sends -thread-info under another context, so the handler marks its
                // lines internal.
                Assert.NotNull(_Session.GetController().GetThreads());
                console.HandleDocumentChanges(true);
                var lines = console.Lines;
                // The default view holds three lines: the echoed command, gdb's console stream
                // record for $1, and the result record ending in ^done. The internal -thread-info
                // exchange is not among them.
                Assert.Equal(3, lines.Length);
                Assert.Contains("print counter * 6", lines[0]);
                Assert.Equal("~\"$1 = 6\\n\"", lines[1]);
                Assert.EndsWith("^done", lines[2]);
                // Widening the filter to AllCommands brings the internal -thread-info exchange
                // into Lines.
                console.ViewMode = GDBConsoleViewFilter.AllCommands;
                Assert.Contains(console.Lines, l => l.EndsWith("-thread-info"));

                // "signal SIGUSR1" typed in the window: the program gets the signal when it goes on (its handler
                // returns to the breakpoint).
                wrapper.Session.ChangeSignal("SIGUSR1");
                Assert.True(_Session.GetController().Resume());
                Assert.True(_Stopped.WaitOne(30000));
                // on_usr1 stored its signal number in got, so print got, the second value-history
                // entry, reads $2 = 10.
                Assert.Equal("done", wrapper.Session.SendCommand(cookie, "print got"));
                console.HandleDocumentChanges(true);
                Assert.Contains("~\"$2 = 10\\n\"", console.Lines);
                form.Close();
            }
            // Once the session is disposed, SendCommand through the wrapper returns null instead
            // of a result class.
            _Session.Dispose();
            Assert.Null(wrapper.Session.SendCommand(cookie, "print 1"));
        }

        [Fact]
        public void ErrorResultsReachTheWindowWithTheContextOfTheirCommand()
        {
            var cookie = new object();
            var errors = new List<KeyValuePair<string, object>>();
            // Only LogType.Error lines are kept, each paired with the context of the command that
            // produced it. The list is locked because the session's callbacks fill it.
            _Session.GetController().AddLineHandler((gdb, direction, type, text, context, timestamp) => { if (type == LogType.Error) lock (errors) errors.Add(new KeyValuePair<string, object>(text, context)); });

            // The window shows an error result's message: as a command error for the user's command, as an
            // evaluation error for an expression that a window of the debugger evaluates.
            Assert.Equal("error", _Session.SendCommand(cookie, "print nosuch"));
            // EvaluateExpression returns null on the error. It sends its command under
            // MainCommands.EvaluateExpressionCookie, which is the second context expected below.
            Assert.Null(_Session.GetController().EvaluateExpression("nosuch", -1, -1, true));
            // Order matters: the print's error comes first, carrying the test's cookie.
            Assert.Equal(new[] { cookie, MainCommands.EvaluateExpressionCookie }, errors.Select(e => e.Value));
            // Each error line is the raw MI record: a numeric token, then ^error and gdb's No
            // symbol message.
            Assert.All(errors, e => Assert.Matches("^[0-9]+\\^error,msg=\"No symbol .+\"$", e.Key));
        }

        [Fact]
        public void SourceDirectoryMappingEditedInTheWindowReachesTheRunningSession()
        {
            // A second session, configured from project settings whose build output is the
            // compiled usr1. Only gdb is started, not the target.
            var settings = new ObraVikProjectSettings2 { Project = new LinuxProjectSubsystemSettings(), Build = new DummyBuildSubsystemSettings { AbsoluteTargetPath = Path.Combine(_Dir, "usr1") } };
            using (var session = new DebugSession(new FinishSessionConfigurationParameters { CookedSettings = settings }, null, null, true))
            {
                session.StartGDBSession();
                var wrapper = new SessionWrapper(session);
                var file = Path.Combine(_Dir, "usr1.c");
                // With no mapping, MapPath returns the path unchanged.
                Assert.Equal(file, session.GetPathMapper().MapPath(file, 0, null, false));

                // What the window's mapping button does when its dialog is closed with OK.
                var mapping = new SourceDirMapping { Directories = { new SourceDirMappingEntry { LocalDir = "/here/src", RemoteDir = _Dir } } };
                using (var window = new SourceDirectoryMappingWindow(null) { Mapping = mapping })
                    wrapper.Project.CustomSourceDirectories = window.Mapping;
                Assert.Equal("/here/src\\usr1.c", session.GetPathMapper().MapPath(file, 0, null, false));
            }
        }

        [Fact]
        public void SignalWindowChangesHowGdbHandlesSignalsAndSetsTheCatchpoints()
        {
            var wrapper = new SessionWrapper(_Session);
            var signals = wrapper.Session.SignalHandlingManager;
            // The window is filled from every signal gdb reports and from the current catchpoints.
            using (var window = new SignalHandlingConfigurationWindow(signals.GetAllSignals(), wrapper.Session.MainCommands.Catchpoints, true))
            {
                window.Show();
                var usr1 = window.Signals.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == "SIGUSR1");
                // Cells 1 to 3 hold the stop, print and pass flags, and all three are on for
                // SIGUSR1 at first.
                Assert.Equal(new object[] { true, true, true }, new[] { usr1.Cells[1].Value, usr1.Cells[2].Value, usr1.Cells[3].Value });
                usr1.Cells[1].Value = false;
                usr1.Cells[2].Value = false;
                window.Catchpoints.SetItemChecked(window.Catchpoints.Items.IndexOf("fork"), true);
                // Configuration carries the edited SIGUSR1 flags, and NewCatchpoints carries the
                // fork catchpoint checked above.
                signals.ApplySignalConfiguration(window.Configuration, true);
                wrapper.Session.MainCommands.SetCatchpoints(window.NewCatchpoints);
                window.Close();
            }

            // GetAllSignals(true) is expected to return only the changed SIGUSR1, which Single
            // enforces.
            var changed = signals.GetAllSignals(true).Single();
            Assert.Equal("SIGUSR1", changed.Name);
            Assert.False(changed.Stop || changed.Print);
            Assert.True(changed.Pass);
            string error;
            // gdb's own breakpoint table confirms the fork catchpoint, not just the manager's
            // record.
            Assert.Contains(_Session.GetController().ExecuteConsoleCommand("info breakpoints", out error), l => l.Contains("catchpoint") && l.Contains("fork"));
            Assert.Equal(new[] { "fork" }, wrapper.Session.MainCommands.Catchpoints.Events);

            // An empty summary removes every catchpoint from both gdb's table and Events.
            wrapper.Session.MainCommands.SetCatchpoints(new CatchpointManager.CatchpointList.CatchpointSummary());
            Assert.DoesNotContain(_Session.GetController().ExecuteConsoleCommand("info breakpoints", out error), l => l.Contains("catchpoint"));
            Assert.Empty(wrapper.Session.MainCommands.Catchpoints.Events);
        }

        [Fact]
        public void BreakpointDiagnosisOffersTheDirectoryOfTheSourceGdbKnowsAndTheSourceListFindsItHere()
        {
            var wrapper = new SessionWrapper(_Session);
            // The path does not exist on this machine; the file name and line match the real
            // usr1.c.
            var pending = _Session.GetController().RootMIContext.CreateLineBreakpoint("/elsewhere/src/usr1.c", 9, true);
            // The breakpoint gets an owner before the problem query, which then returns it as its
            // only problem.
            pending.Owner = new object();
            var problems = wrapper.Session.MainCommands.GetMIBreakpointsWithProblems(true);
            Assert.Same(pending, problems.Single());

            var mapping = new SourceDirMapping();
            using (var window = new BreakpointDiagnosticWindow(wrapper.Session, mapping, problems))
            {
                // With Cancel, the window hands back the mapping it was given. With OK, it returns
                // one whose single user entry maps the breakpoint's directory to the directory
                // where usr1.c actually is.
                window.DialogResult = DialogResult.Cancel;
                Assert.Same(mapping, window.CustomSourceDirectories);
                window.DialogResult = DialogResult.OK;
                var entry = window.CustomSourceDirectories.Directories.Single();
                Assert.Equal("/elsewhere/src", entry.LocalDir);
                Assert.Equal(_Dir, entry.RemoteDir);
                Assert.Equal(SourceDirMappingEntry.MappingSource.User, entry.Source);
            }

            using (var window = new SourceFileNavigatorWindow(wrapper))
            {
                var file = Path.Combine(_Dir, "usr1.c");
                // Both columns of the navigator show the same full path to usr1.c under _Dir.
                Assert.Contains(window.Files.Items.Cast<ListViewItem>(), i => i.SubItems[0].Text == file && i.SubItems[1].Text == file);
            }
        }
    }
}
