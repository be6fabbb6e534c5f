/*
 * Runs the C++ engine in a separate host process and checks offset conversion and the way a
 * project keeps its units. The host tests reach the internal execution-manager types by
 * reflection. NewManagedInstance wraps a factory that starts the host and connects to it over an
 * IPC channel, and Run invokes a callback on the connected MemoryMonitor through that wrapper. The
 * second host test starts CppEngineHost.exe directly to show that it lives only as long as the
 * process whose id it is given. The data tests map UTF-8 byte offsets to character offsets and
 * back, and check how a backend reuses, dirties and drops units and which arguments and include
 * directories each file gets.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using Xunit;

namespace ObraVik.Tests
{
    public class EngineHostTests
    {
        static readonly Assembly Engine = typeof(MemoryMonitor).Assembly;

        // ExecutionManager and ManagedInstance<T> are internal to ObraVik.exe: reached by reflection.
        static object NewManagedInstance(object manager, Func<MemoryMonitor> factory)
        {
            // WorkFunc is nested in the non-generic ExecutionManager, hence the + in its name.
            // Closing it over MemoryMonitor gives the delegate type passed to the ManagedInstance
            // constructor.
            Type workFunc = Engine.GetType("ExecutionManager+WorkFunc`1").MakeGenericType(typeof(MemoryMonitor));
            Type instanceType = Engine.GetType("ManagedInstance`1").MakeGenericType(typeof(MemoryMonitor));
            // Rebinding the lambda's Target and Method recreates it as that internal delegate
            // type. Target is the closure object when the lambda captures variables, as the
            // factory below does.
            return Activator.CreateInstance(instanceType, new object[] { manager, Delegate.CreateDelegate(workFunc, factory.Target, factory.Method), false });
        }

        static TReturn Run<TReturn>(object instance, Func<MemoryMonitor, TReturn> callback)
        {
            // Callback`2 is declared inside the generic ManagedInstance<T>, so it takes the outer
            // T as its first type argument and then its own two.
            Type callbackType = instance.GetType().GetNestedType("Callback`2").MakeGenericType(typeof(MemoryMonitor), typeof(TReturn), typeof(MemoryMonitor));
            MethodInfo run = instance.GetType().GetMethod("Run").MakeGenericMethod(typeof(TReturn));
            // Reflection wraps any exception thrown inside Run in a TargetInvocationException, so
            // a failing callback surfaces in that wrapper.
            return (TReturn)run.Invoke(instance, new object[] { Delegate.CreateDelegate(callbackType, callback.Target, callback.Method), false });
        }

        [Fact]
        public void EngineHostServesTheEngineAndEndsWithItsClient()
        {
            // As CppEngine2.StartEngineProcess does.
            if (ChannelServices.GetChannel("ipc") == null)
                ChannelServices.RegisterChannel(new IpcChannel(), false);
            // The ipc channel above is registered only when absent, because registering a second
            // channel of that name throws and channels stay registered for the whole AppDomain.
            // ConnectToProcess is private and generic; it is closed over MemoryMonitor once and
            // then called from the factory.
            object manager = Activator.CreateInstance(Engine.GetType("ExecutionManager+ProcessExecutionManager"));
            MethodInfo connect = manager.GetType().GetMethod("ConnectToProcess", BindingFlags.Instance | BindingFlags.NonPublic).MakeGenericMethod(typeof(MemoryMonitor));
            Process host = null;
            // The factory stores the started Process in host, so the later asserts can compare
            // process ids and wait for it to exit.
            object engine = NewManagedInstance(manager, () =>
            {
                string channel;
                host = MemoryMonitor.r("CppEngineHost.exe", out channel);
                return (MemoryMonitor)connect.Invoke(manager, new object[] { host, channel });
            });
            try
            {
                // Bounded: a host that never serves would leave MemoryMonitor.r waiting.
                var status = System.Threading.Tasks.Task.Run(() => Run(engine, e => e.j()));
                Assert.True(status.Wait(60000));
                // A memory figure above zero shows that the host answered a real call.
                Assert.True(status.Result.totalMemoryUsed > 0);
                Assert.Null(Run(engine, e => e.c()));
                // Run<TReturn> needs a callback that returns a value, hence the 0.
                Run(engine, e => { e.CreateBackend("gcc", null, null, "demo", false).AddSourceFile("/src/a.c", null); return 0; });
                // The expected values follow from the backend made above: one project named demo
                // holding one source file. The process id is the host's, not this test's own.
                eg state = MemoryMonitor.a(Run(engine, e => e.c()));
                Assert.Equal(host.Id, state.ProcessId);
                Assert.NotEqual(Process.GetCurrentProcess().Id, state.ProcessId);
                Assert.Equal(new[] { "demo" }, state.Projects);
                Assert.Equal(new[] { 1 }, state.SourceFileCounts);
            }
            finally
            {
                ((IDisposable)manager).Dispose();
            }
            // After the manager is disposed in finally, the host must exit on its own within 10 s.
            Assert.True(host.WaitForExit(10000));
        }

        [Fact]
        public void EngineHostExitsWhenItsClientProcessEnds()
        {
            // A sleep process acts as the client, so the test can end it at will. The host gets a
            // unique channel name and the client's process id. Its working directory is the engine
            // assembly's folder, so the relative CppEngineHost.exe resolves, and its standard
            // output is redirected so the ready line can be read.
            using (Process client = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false }))
            using (Process host = Process.Start(new ProcessStartInfo("mono", "CppEngineHost.exe CppEngineHostTest-" + Guid.NewGuid().ToString("N") + " " + client.Id)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(Engine.Location),
            }))
            {
                var ready = host.StandardOutput.ReadLineAsync();
                Assert.True(ready.Wait(60000));
                Assert.StartsWith("ipc://", ready.Result);
                // While the client lives, the host keeps running.
                Assert.False(host.WaitForExit(1000));
                // Killing the client must bring the host down within 15 s. Disposing the Process
                // objects at the end of the using blocks closes their handles but kills neither
                // process.
                client.Kill();
                Assert.True(host.WaitForExit(15000));
            }
        }
    }
}

namespace ObraVik.Tests
{
    public class EngineDataTests
    {
        /// <summary>
        /// Treats each int as an item with one offset member, the int itself, so OffsetTranslator
        /// rewrites a plain array of offsets in place.
        /// </summary>
        class Slots : OffsetTranslator.IMapper<int>
        {
            public int MemberCount { get { return 1; } }
            public int GetOffset(ref int item, int member) { return item; }
            public void SetOffset(ref int item, int member, int offset) { item = offset; }
        }

        // "aé€𝄞b": 1, 2, 3 and 4 bytes a character; the 4-byte one is a surrogate pair.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ByteAndCharacterOffsetsMapBothWays(bool byteOrderMark)
        {
            // The byte offsets of a, é, €, 𝄞 and b are 0, 1, 3, 6 and 10, and the end is 11. In
            // UTF-16 they are 0, 1, 2, 3 and 5, with the end at 6, since 𝄞 takes two chars. The
            // end comes first in the list, which shows the offsets need not be sorted.
            byte[] text = System.Text.Encoding.UTF8.GetBytes("a\u00e9\u20ac\U0001D11Eb");
            byte[] bytes = byteOrderMark ? new byte[] { 0xEF, 0xBB, 0xBF }.Concat(text).ToArray() : text;
            // With a BOM every byte offset moves up by 3 while the expected character offsets stay
            // the same, so the mark counts as no character.
            int bom = byteOrderMark ? 3 : 0;
            int[] byteOffsets = new[] { 11, 0, 1, 3, 6, 10 }.Select(x => x + bom).ToArray();
            // ConvertByteOffsets works in place, so it gets a copy and byteOffsets stays intact
            // for the round-trip check.
            int[] chars = (int[])byteOffsets.Clone();
            Utf8OffsetConverter.ConvertByteOffsets(bytes, chars);
            Assert.Equal(new[] { 6, 0, 1, 2, 3, 5 }, chars);
            // Translating the character offsets back must restore the original byte offsets, BOM
            // included.
            OffsetTranslator.Translate(bytes, chars, new Slots());
            Assert.Equal(byteOffsets, chars);
        }

        [Fact]
        public void ProjectEngineReusesUnitsUntilTheirFileChangesAndDropsThemOnClose()
        {
            SymbolUtilities project = new MemoryMonitor().CreateBackend("gcc", null, null, "demo", false);
            // Requests /src/a.cpp and returns the unit with its dirty flag. With cachedOnly set to
            // true, the request only looks for an existing unit.
            Func<bool, Tuple<SourceFile, bool>> request = cachedOnly =>
            {
                SourceFile unit; bool dirty;
                project.RequestTranslationUnit("/src/a.cpp", true, cachedOnly, false, default(SourceFile), true).TryGetResult(100, out unit, out dirty);
                return Tuple.Create(unit, dirty);
            };
            // Nothing is cached yet, so a cached-only request gives an invalid unit.
            Assert.False(request(true).Item1.IsValid());
            var first = request(false);
            // A new unit comes back dirty, and asking again returns the same unit, now clean.
            Assert.True(first.Item2);
            Assert.Equal(Tuple.Create(first.Item1, false), request(false));
            // UpdateFileState with true keeps the unit but marks it dirty, and a cached-only
            // request returns it that way.
            project.UpdateFileState(first.Item1, "/src/a.cpp", true);
            Assert.Equal(Tuple.Create(first.Item1, true), request(true));
            // With false the unit is dropped, so the next request builds a different one.
            project.UpdateFileState(first.Item1, "/src/a.cpp", false);
            Assert.False(project.HasTranslationUnit(first.Item1));
            Assert.NotEqual(first.Item1, request(false).Item1);
        }

        [Fact]
        public void ProjectEngineGivesEachFileItsArgumentsAndDiscoveredIncludeDirectories()
        {
            string root = Path.Combine(Path.GetTempPath(), "engine-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "inc", "sub"));
            Directory.CreateDirectory(Path.Combine(root, "inc", "skip"));
            try
            {
                // C files default to -std=c99 and C++ files to -std=c++17. c.cpp is given -O2 of
                // its own.
                SymbolUtilities project = new MemoryMonitor().CreateBackend("gcc", new[] { "-std=c99" }, new[] { "-std=c++17" }, "demo", false);
                project.AddSourceFile("/src/a.c", null);
                project.AddSourceFile("/src/b.cpp", null);
                project.AddSourceFile("/src/c.cpp", new[] { "-O2" });
                // Only an added file can have its arguments updated; an unknown file returns
                // false.
                Assert.False(project.UpdateFileArguments("/src/other.cpp", new[] { "-g" }));
                // Each file gets -I for inc and then for each subdirectory found under it, except
                // skip, which is on the ignore list.
                project.SetIgnoredHeadersAndDirs(false, new[] { Path.Combine(root, "inc", "skip") }, false);
                project.SetExtraIncludeDirectories(true, new[] { Path.Combine(root, "inc") }, false, true);

                Func<string, SourceFile, string[]> args = (file, last) =>
                {
                    SourceFile unit; bool dirty;
                    project.RequestTranslationUnit(file, true, false, false, last, true).TryGetResult(100, out unit, out dirty);
                    return project.GetFileArguments(unit);
                };
                string[] includes = { "-I" + Path.Combine(root, "inc"), "-I" + Path.Combine(root, "inc", "sub") };
                // Per-file arguments replace the language default, so c.cpp gets -O2 but no
                // -std=c++17. The include flags follow in both cases.
                Assert.Equal(new[] { "-std=c99" }.Concat(includes), args("/src/a.c", default(SourceFile)));
                Assert.Equal(new[] { "-O2" }.Concat(includes), args("/src/c.cpp", default(SourceFile)));
                // A header is parsed with the arguments of the unit the user was last in.
                Assert.Equal(new[] { "-std=c99" }.Concat(includes), args("/src/a.h", project.FindTranslationUnit("/src/a.c")));
                // With no last unit, the header b.h gets the C++ defaults.
                Assert.Equal(new[] { "-std=c++17" }.Concat(includes), args("/src/b.h", default(SourceFile)));
            }
            finally
            {
                // The temporary tree is removed even when an assertion fails.
                Directory.Delete(root, true);
            }
        }
    }
}
