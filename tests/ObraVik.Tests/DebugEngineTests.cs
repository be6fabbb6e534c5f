/*
 * Builds a small C program with gcc in a fresh temporary directory and drives the GDB/MI debug
 * engine against it, alongside parser checks on raw MI lines. A session test follows a fixed
 * order: StartGDBSession, GetController, AddStopHandler, set any breakpoints, then StartTarget.
 * Stop events arrive through the handler, which signals an AutoResetEvent, so each WaitOne
 * consumes exactly one stop. The constructor compiles the program and Dispose deletes the
 * directory, so each test instance owns its files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ObraVik.Add_In;
using ZalmeZa.Commands;
using Xunit;

namespace ObraVik.Tests
{
    /// <summary>
    /// The GDB/MI core of the debug engine with the machine's gdb, on a small C program built here
    /// with gcc -g.
    /// </summary>
    public class DebugEngineTests : IDisposable
    {
        /// <summary>
        /// twice is called for i = 1, 2, 3, so total is 2 + 4 + 6 = 12, which is both printed as
        /// "total 12" and returned as the exit code that the launch test expects.
        /// </summary>
        const string Source = @"#include <stdio.h>

static int twice(int value)
{
    int result = value * 2;
    return result;
}

int main(void)
{
    int total = 0;
    for (int i = 1; i <= 3; i++)
        total += twice(i);
    printf(""total %d\n"", total);
    return total;
}
";
        const int ResultLine = 6;

        /// <summary>
        /// A GUID in the name keeps concurrent or repeated test instances from sharing or deleting
        /// each other's files.
        /// </summary>
        readonly string _Dir = Path.Combine(Path.GetTempPath(), "ObraVikDebug-" + Guid.NewGuid().ToString("N"));
        readonly string _Program;

        public DebugEngineTests()
        {
            Directory.CreateDirectory(_Dir);
            File.WriteAllText(Path.Combine(_Dir, "twice.c"), Source);
            _Program = Path.Combine(_Dir, "twice");
            // -O0 keeps value and result as real locals that can be evaluated, set and read from
            // memory; a failed compile fails the test before it starts.
            using (var gcc = Process.Start(new ProcessStartInfo("gcc", "-g -O0 -o twice twice.c") { WorkingDirectory = _Dir, UseShellExecute = false }))
            {
                gcc.WaitForExit();
                Assert.Equal(0, gcc.ExitCode);
            }
        }

        public void Dispose()
        {
            Directory.Delete(_Dir, true);
        }

        /// <summary>
        /// Launch options for an ordinary run: a quick-debug preset whose command is the program
        /// path, shared by the launch test and the missing-program test.
        /// </summary>
        static GDBSessionLaunchOptions QuickDebug(string program) => new GDBSessionLaunchOptions
        {
            QuickDebugPreset = new QuickDebugPreset { Name = "test", Settings = new ProgramQuickDebugSettings { DebuggedProgram = new CommandLineAction { Command = program } } }
        };

        [Fact]
        public void MIOutputIsParsedIntoRecords()
        {
            // One record covers a token (12), a nested tuple, a list of strings, a list of tuples,
            // an empty tuple with no values and an empty list that still reports IsList.
            var result = EngineCore.MIRecord.Parse("12^done,bkpt={number=\"1\",addr=\"0x1149\",thread-groups=[\"i1\"],locations=[{number=\"1.1\"},{number=\"1.2\"}]},empty={},none=[]");
            Assert.Equal('^', result.Kind);
            Assert.Equal(12, result.Token);
            Assert.Equal("done", result.Class);
            var bkpt = result.Results["bkpt"];
            Assert.Equal(1, bkpt.GetInt("number"));
            Assert.Equal("0x1149", bkpt.GetString("addr"));
            Assert.Equal(new[] { "i1" }, bkpt["thread-groups"].Values.Select(v => v.Text));
            Assert.Equal(new[] { "1.1", "1.2" }, bkpt["locations"].Values.Select(l => l.GetString("number")));
            Assert.Empty(result.Results["empty"].Values);
            Assert.True(result.Results["none"].IsList);

            // Async records such as "*stopped" carry no token, which the parser reports as -1.
            var stopped = EngineCore.MIRecord.Parse("*stopped,reason=\"breakpoint-hit\",frame={func=\"main\",args=[{name=\"argc\",value=\"1\"}]},thread-id=\"1\"");
            Assert.Equal('*', stopped.Kind);
            Assert.Equal(-1, stopped.Token);
            Assert.Equal("stopped", stopped.Class);
            Assert.Equal("argc", stopped.Results["frame"]["args"].Values.Single().GetString("name"));
            Assert.Equal("i1", EngineCore.MIRecord.Parse("=thread-group-added,id=\"i1\"").Results.GetString("id"));

            // Stream records: C escapes, and the octal bytes gdb writes for non-ASCII text.
            var console = EngineCore.MIRecord.Parse(@"~""say \""hi\""\tto \\ all\n\303\251""");
            // The two octal escapes become the single "é" of the expected text, so escaped bytes
            // are gathered before they are turned into characters.
            Assert.True(console.IsStream);
            Assert.Equal("say \"hi\"\tto \\ all\né", console.Text);
            Assert.Equal('&', EngineCore.MIRecord.Parse(@"&""warning\n""").Kind);

            // GetError yields the msg field with its escaped quotes unescaped.
            Assert.Equal("No symbol \"x\" in current context.", EngineCore.MIRecord.Parse("3^error,msg=\"No symbol \\\"x\\\" in current context.\"").GetError());
            // Lines that are no MI output: the prompt, the program's own output, broken records.
            Assert.Null(EngineCore.MIRecord.Parse("(gdb) "));
            Assert.Null(EngineCore.MIRecord.Parse("total 12"));
            // A record cut off before its closing brace yields null rather than a partial result.
            Assert.Null(EngineCore.MIRecord.Parse("^done,bkpt={number=\"1\""));
            Assert.Null(EngineCore.MIRecord.Parse("~\"unterminated"));
        }

        [Fact]
        public void SessionStopsAtALineBreakpointAndRunsToTheExit()
        {
            var stops = new List<StopEventArgs>();
            var stopped = new AutoResetEvent(false);
            using (var session = new DebugSession(QuickDebug(_Program), null, null, true))
            {
                session.StartGDBSession();
                var gdb = session.GetController();
                // The handler appends under a lock because it is called from outside the test
                // thread.
                gdb.AddStopHandler((process, args) => { lock (stops) stops.Add(args); stopped.Set(); });

                var owner = new object();
                var breakpoint = gdb.RootMIContext.CreateLineBreakpoint(Path.Combine(_Dir, "twice.c"), ResultLine, true);
                // Owner is the object the stop event hands back as its Breakpoint, which is
                // checked by identity below.
                breakpoint.Owner = owner;
                // Set before the target starts, yet already bound to an address rather than left
                // pending.
                Assert.True(breakpoint.IsBound());
                Assert.False(gdb.RootMIContext.AreAllBreakpointsPending());

                session.StartTarget();
                Assert.True(stopped.WaitOne(30000));
                // The first stop is the entry point, before any breakpoint is reached.
                Assert.Equal(StopReason.EntryPointReached, stops.Last().Reason);

                Assert.True(gdb.Resume());
                Assert.True(stopped.WaitOne(30000));
                var hit = stops.Last();
                Assert.Equal(StopReason.BreakpointHit, hit.Reason);
                Assert.Same(owner, hit.Breakpoint);
                // For a breakpoint hit, Details carries the hit address as text, which ParseNumber
                // turns back into the location's address.
                Assert.Equal(breakpoint.GetLocations().Single().Address, EngineCore.ParseNumber(hit.Details));
                Assert.Equal(1, breakpoint.GetHitCount());

                var frames = gdb.GetFrames(hit.ThreadId, true, true, -1, -1);
                Assert.Equal("twice", frames[0].Function);
                Assert.Equal(ResultLine, frames[0].Line);
                Assert.Equal("value", frames[0].Arguments.Single().Name);
                Assert.Equal("1", frames[0].Arguments.Single().Value);
                Assert.Equal("main", frames[1].Function);
                // On the first call value is 1, so "value * 2" gives "2"; an unknown symbol gives
                // null instead of throwing.
                Assert.Equal("2", gdb.EvaluateExpression("value * 2", hit.ThreadId, 0, true));
                Assert.Null(gdb.EvaluateExpression("no_such_variable", hit.ThreadId, 0, true));

                // The frame as the AD7 objects see it: its locals as gdb variable objects, and a step to the next line.
                var frame = new NativeFrameHolder(session, hit.ThreadId, frames[0]);
                Assert.Equal(new KeyValuePair<string, int>(Path.Combine(_Dir, "twice.c"), ResultLine), frame.FileAndLine);
                var locals = frame.GetLocals().Cast<ExpressionValueNode>().ToDictionary(l => l.ShortName);
                Assert.Equal("int", locals["value"].Type);
                Assert.Equal("1", locals["value"].Value.ToString());
                // value is set to 5 and then put back to 1; left at 5, the total would become 10 +
                // 4 + 6 = 20 and the exit-code check would fail.
                Assert.True(locals["value"].TrySetValue("5", out string error), error);
                Assert.Equal("5", gdb.EvaluateExpression("value", hit.ThreadId, 0, true));
                Assert.True(locals["value"].TrySetValue("1", out error), error);
                Assert.Contains(gdb.GetRegisters(hit.ThreadId, 0, 16), r => r.Key == "rip" || r.Key == "pc");
                ulong address = EngineCore.ParseNumber(gdb.EvaluateExpression("&value", hit.ThreadId, 0, true));
                // The int 1 reads back as bytes 1, 0, 0, 0, its little-endian layout.
                Assert.Equal(new byte[] { 1, 0, 0, 0 }, gdb.ReadMemory(address, 4, out uint status));
                // TryEvaluate with a stepping mode performs the step; its completion arrives as a
                // further stop.
                Assert.True(gdb.TryEvaluate(NativeEngine.SteppingMode.StepOver, hit.ThreadId, true, out error), error);
                Assert.True(stopped.WaitOne(30000), "step");
                Assert.Equal(StopReason.StepCompleted, stops.Last().Reason);
                Assert.Equal(ResultLine + 1, gdb.GetFrames(hit.ThreadId, false, false, 0, 0)[0].Line);

                // Modules reach the debugger through the AD7 module objects, behind a licence check that refuses.
                var modules = gdb.GetModules();
                var program = modules.Single(m => m.Path == _Program);
                // The stopped frame's address must fall between the module's load address and
                // FunctionEndAddress.
                Assert.True(program.LoadAddress <= frames[0].Address && frames[0].Address < program.FunctionEndAddress(), program.LoadAddress + " " + program.SizeBytes + " " + frames[0].Address);
                Assert.Contains(modules, m => m.ModuleName.StartsWith("libc."));
                var info = new Microsoft.VisualStudio.Debugger.Interop.MODULE_INFO[1];
                // GetInfo throws, yet the name has already been written into info, as the next
                // assertion shows.
                Assert.Throws<NotSupportedException>(() => new ModuleInfoProvider(session, program).GetInfo(Microsoft.VisualStudio.Debugger.Interop.enum_MODULE_INFO_FIELDS.MIF_ALLFIELDS, info));
                Assert.Equal("twice", info[0].m_bstrName);

                // The breakpoint is passed over until its third hit.
                Assert.True(gdb.RootMIContext.SetPassCount(breakpoint, EngineCore.MIContext.PassCountMode.Equal, 3));
                Assert.True(gdb.Resume());
                Assert.True(stopped.WaitOne(30000));
                Assert.Equal(StopReason.BreakpointHit, stops.Last().Reason);
                Assert.Equal("3", gdb.EvaluateExpression("value", stops.Last().ThreadId, 0, true));

                Assert.True(gdb.Resume());
                Assert.True(stopped.WaitOne(30000));
                Assert.Equal(StopReason.ProcessExited, stops.Last().Reason);
                Assert.Equal("12", stops.Last().Details);
                // Five stops in all: the entry point, the first hit, the step, the third hit and
                // the exit.
                Assert.Equal(5, stops.Count);
                // The session collects the debuggee's standard output, including the line printed
                // by main.
                Assert.Equal("total 12\n", session.GetProgramOutput().GetText());
            }
        }

        [Fact]
        public void SessionAttachesToARunningProgramAndBreaksIt()
        {
            File.WriteAllText(Path.Combine(_Dir, "loop.c"), "#include <unistd.h>\nint main(void) { volatile int n = 0; for (;;) { n++; usleep(1000); } }\n");
            using (var gcc = Process.Start(new ProcessStartInfo("gcc", "-g -O0 -o loop loop.c") { WorkingDirectory = _Dir, UseShellExecute = false }))
                gcc.WaitForExit();
            // Started outside the debugger; attaching by its PID is what the session under test
            // must do.
            var program = Process.Start(new ProcessStartInfo(Path.Combine(_Dir, "loop")) { UseShellExecute = false });
            try
            {
                // The attach settings name the PID to attach to, and the build target path names
                // the same binary.
                var settings = new ObraVikProjectSettings2
                {
                    Build = new ObraVik.Backend.Subsystems.Build.DummyBuildSubsystemSettings { AbsoluteTargetPath = Path.Combine(_Dir, "loop") },
                    Debug = new ObraVik.Backend.Subsystems.Debugging.LocalDebugSubsystemSettings { LaunchGDBSettings = new ObraVikProjectHelpers.GDBLaunchParametersAttach { AutoAttachPID = program.Id } },
                };
                var stopped = new AutoResetEvent(false);
                StopEventArgs stop = null;
                using (var session = new DebugSession(new FinishSessionConfigurationParameters { CookedSettings = settings }, null, null, false))
                {
                    session.StartGDBSession();
                    var gdb = session.GetController();
                    gdb.AddStopHandler((process, args) => { stop = args; stopped.Set(); });
                    session.StartTarget();
                    Assert.Equal(program.Id, gdb.GetProcessInfo().ProcessId);
                    // After attaching, the target keeps running until it is interrupted.
                    Assert.False(gdb.IsStopped());

                    // Break All: the program stops where it is, as a break rather than a signal.
                    Assert.True(gdb.SendAsyncInterruptSignal());
                    Assert.True(stopped.WaitOne(30000));
                    // The interrupt is reported as SignalReceived with null Details, which is how
                    // a break is told apart from a real signal.
                    Assert.Equal(StopReason.SignalReceived, stop.Reason);
                    Assert.Null(stop.Details);
                    // The interrupt may land inside usleep, so main is searched for anywhere in
                    // the stack rather than in the top frame.
                    Assert.Contains(gdb.GetFrames(stop.ThreadId, false, false, -1, -1), f => f.Function == "main" && f.Line == 2);

                    session.StopAndDetach();
                }
                // Still running after 500 ms shows that the detach left the program alive; the
                // finally block kills it even when an assertion fails.
                Assert.False(program.WaitForExit(500));
            }
            finally
            {
                program.Kill();
            }
        }

        [Fact]
        public void LocalProcessesAreListed()
        {
            // The test host is found by its own process ID; under Mono its executable is the mono
            // runtime.
            var self = new ProcessEnumerator().GetProcesses().Single(p => p.GetProcessId() == Process.GetCurrentProcess().Id);
            Assert.Equal(Environment.UserName, self.UserName);
            Assert.Contains("mono", Path.GetFileName(self.GetExecutablePath()));
            Assert.Equal(Environment.Is64BitProcess, self.Is64Bit);
            Assert.False(self.IsSuspended);
        }

        [Fact]
        public void LaunchOfAMissingProgramFails()
        {
            string missing = Path.Combine(_Dir, "no-such-program");
            using (var session = new DebugSession(QuickDebug(missing), null, null, true))
            {
                // The missing program is reported when the session starts, and the message carries
                // both the path and the system's error text.
                var error = Assert.Throws<FileNotFoundException>(() => session.StartGDBSession());
                Assert.Contains("no-such-program", error.Message);
                Assert.Contains("No such file or directory", error.Message);
            }
        }
    }
}
