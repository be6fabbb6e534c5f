using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using ClangFrontEnd;

/// <summary>
/// The C/C++ engine: makes the per-project engines (SymbolUtilities), keeps the engine log and
/// reports the engine's memory and state. CppEngine2 either makes one in its own process or has
/// r start CppEngineHost.exe, which serves one over a .NET Remoting IPC channel
/// (CppEngineHost.CppEngineHost.Run).
/// </summary>
public class MemoryMonitor : MarshalByRefObject, IDisposable
{
	/// <summary>The name under which CppEngineHost publishes the engine on its channel.</summary>
	public const string ObjectUri = "MemoryMonitor";

	private readonly List<SymbolUtilities> _Backends = new List<SymbolUtilities>();
	private readonly Queue<i41> _Log = new Queue<i41>();
	private readonly object _LogLock = new object();
	private string _DumpFile, _CrashReporter;

	[Serializable]
	public struct MemoryStatus
	{
		public long totalMemoryUsed;
		public RdbStatistics rdbStatistics;
	}

	[Serializable]
	public struct RdbStatistics
	{
		public int numberOfLoadedRdb;
	}

	/// <summary>
	/// Starts the engine host exe (found beside this assembly) on a fresh IPC channel and waits
	/// until it serves the engine. The host is told this process's id and ends when this process
	/// does. Gives the process and, in channel, the URL of the engine object.
	/// </summary>
	public static Process r(string exe, out string channel)
	{
		string portName = "CppEngineHost-" + Guid.NewGuid().ToString("N");
		ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(typeof(MemoryMonitor).Assembly.Location), exe), portName + " " + Process.GetCurrentProcess().Id);
		info.UseShellExecute = false;
		info.CreateNoWindow = true;
		info.RedirectStandardOutput = true;
		Process process = Process.Start(info);
		// The host writes one line once the engine is published.
		if (process.StandardOutput.ReadLine() == null)
			throw new Exception(exe + " ended before serving the C/C++ engine");
		channel = "ipc://" + portName + "/" + ObjectUri;
		return process;
	}

	public static eg a(byte[] data)
	{
		return BinarySerializer.Deserialize<eg>(data);
	}

	public SymbolUtilities CreateBackend(string compiler, string[] cArguments, string[] cppArguments, string projectName, bool useWorkerThread)
	{
		SymbolUtilities backend = new SymbolUtilities(this, compiler, cArguments, cppArguments, projectName);
		lock (_Backends)
			_Backends.Add(backend);
		return backend;
	}

	internal void RemoveBackend(SymbolUtilities backend)
	{
		lock (_Backends)
			_Backends.Remove(backend);
	}

	private SymbolUtilities[] Backends
	{
		get { lock (_Backends) return _Backends.ToArray(); }
	}

	/// <summary>
	/// The memory the engine's process holds and the symbol databases it has loaded.
	/// </summary>
	public MemoryStatus j()
	{
		MemoryStatus status = new MemoryStatus();
		using (Process process = Process.GetCurrentProcess())
			status.totalMemoryUsed = process.PrivateMemorySize64;
		status.rdbStatistics.numberOfLoadedRdb = FrontEnd.LoadedDatabaseCount;
		return status;
	}

	/// <summary>
	/// The front end's keyword and directive table, one entry a line.
	/// </summary>
	public string o()
	{
		return FrontEnd.KeywordTable;
	}

	/// <summary>
	/// The engine's state packed for a (null while the engine holds no project).
	/// </summary>
	public byte[] c()
	{
		SymbolUtilities[] backends = Backends;
		if (backends.Length == 0)
			return null;
		eg state = new eg();
		state.ProcessId = Process.GetCurrentProcess().Id;
		state.Projects = backends.Select(backend => backend.ProjectName).ToArray();
		state.SourceFileCounts = backends.Select(backend => backend.SourceFileCount).ToArray();
		return BinarySerializer.Serialize(state);
	}

	internal void Report(i41 entry)
	{
		lock (_LogLock)
		{
			_Log.Enqueue(entry);
			Monitor.PulseAll(_LogLock);
		}
	}

	/// <summary>
	/// Waits up to timeout milliseconds for log entries and takes all there are (null if none came).
	/// </summary>
	public i41[] b(int timeout)
	{
		lock (_LogLock)
		{
			if (_Log.Count == 0)
				Monitor.Wait(_LogLock, timeout);
			if (_Log.Count == 0)
				return null;
			i41[] entries = _Log.ToArray();
			_Log.Clear();
			return entries;
		}
	}

	/// <summary>
	/// Sets where a crash of the engine process is written and the program offered to send it. On
	/// an unhandled exception the exception is written to dump and reporter, if present, is
	/// started on it.
	/// </summary>
	public void p(string dump, string reporter)
	{
		if (_DumpFile == null)
			AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
		_DumpFile = dump;
		_CrashReporter = reporter;
	}

	private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
	{
		File.WriteAllText(_DumpFile, e.ExceptionObject.ToString());
		if (File.Exists(_CrashReporter))
			Process.Start(_CrashReporter, "\"" + _DumpFile + "\"");
	}

	public void RestartDiscovery()
	{
		foreach (SymbolUtilities backend in Backends)
			backend.RestartDiscovery();
	}

	public void CancelDiscovery()
	{
		foreach (SymbolUtilities backend in Backends)
			backend.CancelDiscovery();
	}

	/// <summary>
	/// Drops every project engine; the engine itself stays usable.
	/// </summary>
	public void Dispose()
	{
		lock (_Backends)
			_Backends.Clear();
	}

	public override object InitializeLifetimeService()
	{
		return null;
	}
}
