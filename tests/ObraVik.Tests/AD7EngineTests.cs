using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using Microsoft.VisualStudio.Debugger.Interop;
using Moq;
using ObraVik.Add_In;
using ObraVik.VSPackage;
using ZalmeZa.Commands;
using Xunit;

namespace ObraVik.Tests
{
    /// <summary>
    /// The AD7 debug engine (GDBDebugEngine) as Visual Studio's debugger drives it, with the machine's gdb on a small C
    /// program built here with gcc -g. The test plays the debugger's part only: it advises the port's events, attaches
    /// to the program the port announces, answers the engine's events and asks for a breakpoint. The engine is made
    /// without its constructor, which asks Visual Studio's service provider for its shell (that needs WPF, which Mono
    /// lacks); the package is there, as it always is when Visual Studio makes the engine.
    /// </summary>
    [Collection("WinForms screens")]
    public class AD7EngineTests : IDisposable
    {
        const string Source = "#include <stdio.h>\nint square(int v)\n{\n    int r = v * v;\n    return r;\n}\nint main(void)\n{\n    printf(\"%d\\n\", square(7));\n    return 3;\n}\n";
        const int BreakpointLine = 4;

        readonly string _Dir = Path.Combine(Path.GetTempPath(), "ObraVikAD7-" + Guid.NewGuid().ToString("N"));
        readonly ObraVikPackage _Package = TestPackage.Create();
        readonly SynchronizationContext _PreviousContext = SynchronizationContext.Current;

        public AD7EngineTests()
        {
            Directory.CreateDirectory(_Dir);
            File.WriteAllText(Path.Combine(_Dir, "square.c"), Source);
            using (var gcc = Process.Start(new ProcessStartInfo("gcc", "-g -O0 -o square square.c") { WorkingDirectory = _Dir, UseShellExecute = false }))
            {
                gcc.WaitForExit();
                Assert.Equal(0, gcc.ExitCode);
            }
            TestPackage.SetLoaded(_Package);
            _Package.Config.Common.Debug.ShowNoRegisterGroupsWarning = false;
            // The debugger creates its engines on its main thread, whose context the engine posts its events to.
            SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
        }

        public void Dispose()
        {
            TestPackage.SetLoaded(null);
            SynchronizationContext.SetSynchronizationContext(_PreviousContext);
            Directory.Delete(_Dir, true);
        }

        static GDBDebugEngine CreateEngine()
        {
            var engine = (GDBDebugEngine)FormatterServices.GetUninitializedObject(typeof(GDBDebugEngine));
            var type = typeof(GDBDebugEngine);
            var dispatcher = type.GetNestedType("EventDispatcher", BindingFlags.NonPublic);
            type.GetField("m_callbackHelper", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(engine, Activator.CreateInstance(dispatcher, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { engine }, null));
            type.GetField("m_syncContext", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(engine, SynchronizationContext.Current);
            type.GetField("engineOptions").SetValue(engine, new CommandMarshallingContext(false, false));
            return engine;
        }

        /// <summary>The debugger's side: the port's events (it attaches to the program the port announces) and the engine's</summary>
        class DebuggerHost : IDebugEventCallback2, IDebugPortEvents2
        {
            readonly GDBDebugEngine _Engine;
            readonly List<IDebugEvent2> _Events = new List<IDebugEvent2>();
            readonly AutoResetEvent _Received = new AutoResetEvent(false);
            public IDebugProgram2 Program;
            public Action OnProgramCreated;

            public DebuggerHost(GDBDebugEngine engine)
            {
                _Engine = engine;
            }

            public int Event(IDebugCoreServer2 pServer, IDebugPort2 pPort, IDebugProcess2 pProcess, IDebugProgram2 pProgram, IDebugEvent2 pEvent, ref Guid riidEvent)
            {
                if (pEvent is IDebugProgramCreateEvent2)
                {
                    Program = pProgram;
                    Assert.Equal(0, _Engine.Attach(new[] { pProgram }, null, 1, this, enum_ATTACH_REASON.ATTACH_REASON_LAUNCH));
                }
                return 0;
            }

            public int Event(IDebugEngine2 pEngine, IDebugProcess2 pProcess, IDebugProgram2 pProgram, IDebugThread2 pThread, IDebugEvent2 pEvent, ref Guid riidEvent, uint dwAttrib)
            {
                if (pEvent is IDebugProgramCreateEvent2)
                    OnProgramCreated?.Invoke();
                lock (_Events)
                    _Events.Add(pEvent);
                if ((dwAttrib & (uint)enum_EVENTATTRIBUTES.EVENT_SYNCHRONOUS) != 0)
                    _Engine.ContinueFromSynchronousEvent(pEvent);
                _Received.Set();
                return 0;
            }

            /// <summary>The first event of the kind since the last one taken; fails after 30 s</summary>
            public T WaitFor<T>() where T : class
            {
                var deadline = DateTime.Now.AddSeconds(30);
                for (; ; )
                {
                    lock (_Events)
                    {
                        int index = _Events.FindIndex(e => e is T);
                        if (index >= 0)
                        {
                            var found = (T)_Events[index];
                            _Events.RemoveRange(0, index + 1);
                            return found;
                        }
                    }
                    Assert.True(DateTime.Now < deadline, "No " + typeof(T).Name + " arrived");
                    _Received.WaitOne(500);
                }
            }
        }

        /// <summary>The port that the debugger gets for a launch ("$default"), with the host advised to its events</summary>
        static IDebugPort2 AddPort(DebuggerHost host)
        {
            var request = new Mock<IDebugPortRequest2>();
            string name = "$default";
            request.Setup(r => r.GetPortName(out name)).Returns(0);
            Assert.Equal(0, new GDBPortSupplier().AddPort(request.Object, out IDebugPort2 port));
            Guid events = typeof(IDebugPortEvents2).GUID;
            ((System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)port).FindConnectionPoint(ref events, out var connectionPoint);
            connectionPoint.Advise(host, out _);
            return port;
        }

        static string LaunchOptions(string program) => BSPEngine.XmlTools.SaveObjectToString(new GDBSessionLaunchOptions
        {
            QuickDebugPreset = new QuickDebugPreset { Name = "test", Settings = new ProgramQuickDebugSettings { DebuggedProgram = new CommandLineAction { Command = program } } }
        });

        IDebugBreakpointRequest2 LineBreakpoint(string file, int line)
        {
            var position = new Mock<IDebugDocumentPosition2>();
            position.Setup(p => p.GetFileName(out file)).Returns(0);
            position.Setup(p => p.GetRange(It.IsAny<TEXT_POSITION[]>(), It.IsAny<TEXT_POSITION[]>())).Callback<TEXT_POSITION[], TEXT_POSITION[]>((start, end) => start[0].dwLine = (uint)(line - 1)).Returns(0);
            var request = new Mock<IDebugBreakpointRequest2>();
            request.Setup(r => r.GetRequestInfo(It.IsAny<enum_BPREQI_FIELDS>(), It.IsAny<BP_REQUEST_INFO[]>())).Callback<enum_BPREQI_FIELDS, BP_REQUEST_INFO[]>((fields, info) =>
            {
                info[0].bpLocation.bpLocationType = (uint)enum_BP_LOCATION_TYPE.BPLT_CODE_FILE_LINE;
                info[0].bpLocation.unionmember2 = Marshal.GetIUnknownForObject(position.Object);
            }).Returns(0);
            return request.Object;
        }

        [Fact]
        public void TheEngineLaunchesAProgramSetsALineBreakpointAndIsRefusedByTheLicenceCheck()
        {
            var engine = CreateEngine();
            var host = new DebuggerHost(engine);
            IDebugPendingBreakpoint2 pending = null;
            ulong lineAddress = 0, breakpointAddress = 1;
            Exception bindError = null;
            // The debugger sets its breakpoints when the program is created, before the engine starts it.
            host.OnProgramCreated = () =>
            {
                Assert.Equal(0, engine.CreatePendingBreakpoint(LineBreakpoint(Path.Combine(_Dir, "square.c"), BreakpointLine), out pending));
                if (!(pending is PendingBreakpoint2))
                    return;
                var gdb = (NativeEngine)engine.CurrentGdbSession;
                gdb.TryGetLineAddress(Path.Combine(_Dir, "square.c"), BreakpointLine, out lineAddress, out _);
                breakpointAddress = gdb.RootMIContext.FindByNumber(1).GetLocations().Single().Address;
                bindError = Record.Exception(() => pending.Bind());
            };

            Assert.Equal(0, engine.LaunchSuspended(null, AddPort(host), Path.Combine(_Dir, "square"), null, _Dir, null, LaunchOptions(Path.Combine(_Dir, "square")), 0, 0, 0, 0, host, out IDebugProcess2 process));
            Assert.Equal(0, engine.ResumeProcess(process));
            Assert.NotNull(host.Program);
            host.WaitFor<IDebugEngineCreateEvent2>();
            host.WaitFor<IDebugProgramCreateEvent2>();

            if (pending is FailedBreakpoint failed)
            {
                // Making the breakpoint runs the licence data's integrity check now and then, which refuses it.
                Assert.Equal(0, failed.GetBreakpointResolution(out IDebugErrorBreakpointResolution2 resolution));
                var info = new BP_ERROR_RESOLUTION_INFO[1];
                resolution.GetResolutionInfo(enum_BPERESI_FIELDS.BPERESI_MESSAGE, info);
                Assert.Equal("The licence data cannot be verified.", info[0].bstrMessage);
            }
            else
            {
                // gdb has the breakpoint at the line's code; binding it is behind the licence check, which refuses.
                Assert.IsType<PendingBreakpoint2>(pending);
                Assert.NotEqual(0ul, lineAddress);
                Assert.Equal(lineAddress, breakpointAddress);
                Assert.IsType<NotSupportedException>(bindError);
            }

            // Starting the program is behind the licence check too: it refuses, and the session ends before the program runs.
            host.WaitFor<IDebugProgramDestroyEvent2>();
            Assert.Null(engine.CurrentGdbSession);
        }

        [Fact]
        public void ALaunchOfAProgramThatDoesNotExistEndsWithItsError()
        {
            var engine = CreateEngine();
            var host = new DebuggerHost(engine);
            string missing = Path.Combine(_Dir, "missing");
            Assert.Equal(0, engine.LaunchSuspended(null, AddPort(host), missing, null, _Dir, null, LaunchOptions(missing), 0, 0, 0, 0, host, out IDebugProcess2 process));
            Assert.Equal(0, engine.ResumeProcess(process));

            // The engine tells the debugger the failure (its output shows it), then ends the session.
            var error = host.WaitFor<IDebugMessageEvent2>();
            var type = new enum_MESSAGETYPE[1];
            Assert.Equal(0, error.GetMessage(type, out string message, out _, out _, out _));
            Assert.StartsWith("Failed to start the debugging session: ", message);
            Assert.Contains(missing + ": No such file or directory", message);
            host.WaitFor<IDebugProgramDestroyEvent2>();
        }
    
        /// <summary>The local gdb's port (a toolchain's gdb.exe): the Attach dialog lists this machine's processes through it</summary>
        [Fact]
        public void ThePortOfALocalGdbListsThisMachinesProcesses()
        {
            var request = new Mock<IDebugPortRequest2>();
            string name = @"C:\Toolchain\bin\gdb.exe";
            request.Setup(r => r.GetPortName(out name)).Returns(0);
            Assert.Equal(0, new GDBPortSupplier().AddPort(request.Object, out IDebugPort2 port));
            Assert.Equal(0, port.EnumProcesses(out IEnumDebugProcesses2 processes));
            Assert.Equal(0, processes.GetCount(out uint count));
            var list = new IDebugProcess2[count];
            uint fetched = 0;
            Assert.Equal(0, processes.Next(count, list, ref fetched));

            var self = list.Single(p =>
            {
                var id = new AD_PROCESS_ID[1];
                p.GetPhysicalProcessId(id);
                return id[0].dwProcessId == (uint)Process.GetCurrentProcess().Id;
            });
            Assert.Equal(0, self.GetName(enum_GETNAME_TYPE.GN_FILENAME, out string file));
            Assert.Equal(Process.GetCurrentProcess().MainModule.FileName, file);
        }
    }
}
