using System;
using System.Diagnostics;

/// <summary>
/// Holds the engine host processes started for one client. With killOnClose set, disposing the job
/// ends every process still running in it, so an engine process does not outlive the connection
/// that owns it. (The host also watches its client's process id and exits with it, see
/// CppEngineHost.Run, which covers a client that ends without disposing the job.)
/// </summary>
internal class ProcessJob : IDisposable
{
	private readonly bool _KillOnClose;
	private Process[] _Processes;

	public ProcessJob(bool killOnClose, Process[] processes)
	{
		_KillOnClose = killOnClose;
		_Processes = processes;
	}

	public void Dispose()
	{
		Process[] processes = _Processes;
		_Processes = null;
		if (processes == null || !_KillOnClose)
			return;
		foreach (Process process in processes)
		{
			try
			{
				if (!process.HasExited)
					process.Kill();
			}
			catch (InvalidOperationException)
			{
				// The process ended between the check and the kill.
			}
		}
	}
}
