using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;

namespace CppEngineHost
{
	/// <summary>
	/// The body of CppEngineHost.exe (003 Program.Main calls Run): serves one C/C++ engine
	/// (MemoryMonitor) to the process that started it, until that process ends.
	/// </summary>
	public static class CppEngineHost
	{
		/// <summary>
		/// args: the IPC channel (port) name to serve on and the id of the client process
		/// (MemoryMonitor.r passes both).
		/// </summary>
		public static void Run(string[] args)
		{
			string portName = args[0];
			Process client = Process.GetProcessById(int.Parse(args[1]));

			IpcChannel channel = new IpcChannel(portName);
			ChannelServices.RegisterChannel(channel, false);
			MemoryMonitor engine = new MemoryMonitor();
			RemotingServices.Marshal(engine, MemoryMonitor.ObjectUri);

			// Tells MemoryMonitor.r that the engine is served; nothing else is written, so the
			// client need not read this process's output any further.
			Console.Out.WriteLine("ipc://" + portName + "/" + MemoryMonitor.ObjectUri);
			Console.Out.Flush();
			Console.SetOut(TextWriter.Null);

			// Polled: Mono's WaitForExit does not wait for a process that is not a child of this one.
			while (!client.HasExited)
				Thread.Sleep(500);

			RemotingServices.Disconnect(engine);
			engine.Dispose();
			ChannelServices.UnregisterChannel(channel);
		}
	}
}
