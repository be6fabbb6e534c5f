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
            Type workFunc = Engine.GetType("ExecutionManager+WorkFunc`1").MakeGenericType(typeof(MemoryMonitor));
            Type instanceType = Engine.GetType("ManagedInstance`1").MakeGenericType(typeof(MemoryMonitor));
            return Activator.CreateInstance(instanceType, new object[] { manager, Delegate.CreateDelegate(workFunc, factory.Target, factory.Method), false });
        }

        static TReturn Run<TReturn>(object instance, Func<MemoryMonitor, TReturn> callback)
        {
            Type callbackType = instance.GetType().GetNestedType("Callback`2").MakeGenericType(typeof(MemoryMonitor), typeof(TReturn), typeof(MemoryMonitor));
            MethodInfo run = instance.GetType().GetMethod("Run").MakeGenericMethod(typeof(TReturn));
            return (TReturn)run.Invoke(instance, new object[] { Delegate.CreateDelegate(callbackType, callback.Target, callback.Method), false });
        }

        [Fact]
        public void EngineHostServesTheEngineAndEndsWithItsClient()
        {
            // As CppEngine2.StartEngineProcess does.
            if (ChannelServices.GetChannel("ipc") == null)
                ChannelServices.RegisterChannel(new IpcChannel(), false);
            object manager = Activator.CreateInstance(Engine.GetType("ExecutionManager+ProcessExecutionManager"));
            MethodInfo connect = manager.GetType().GetMethod("ConnectToProcess", BindingFlags.Instance | BindingFlags.NonPublic).MakeGenericMethod(typeof(MemoryMonitor));
            Process host = null;
            object engine = NewManagedInstance(manager, () =>
            {
                string channel;
                host = MemoryMonitor.r("CppEngineHost.exe", out channel);
                return (MemoryMonitor)connect.Invoke(manager, new object[] { host, channel });
            });
            try
            {
                Assert.True(Run(engine, e => e.j()).totalMemoryUsed > 0);
                Assert.Null(Run(engine, e => e.c()));
                Run(engine, e => { e.CreateBackend("gcc", null, null, "demo", false).AddSourceFile("/src/a.c", null); return 0; });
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
            Assert.True(host.WaitForExit(10000));
        }

        [Fact]
        public void EngineHostExitsWhenItsClientProcessEnds()
        {
            using (Process client = Process.Start(new ProcessStartInfo("sleep", "3") { UseShellExecute = false }))
            using (Process host = Process.Start(new ProcessStartInfo("mono", "CppEngineHost.exe CppEngineHostTest-" + Guid.NewGuid().ToString("N") + " " + client.Id)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(Engine.Location),
            }))
            {
                Assert.StartsWith("ipc://", host.StandardOutput.ReadLine());
                Assert.False(host.WaitForExit(1000));
                Assert.True(host.WaitForExit(15000));
            }
        }
    }
}
