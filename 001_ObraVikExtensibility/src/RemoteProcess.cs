using System;
using System.Collections.Generic;

namespace ObraVikExtensibility
{
	/// <summary>
	/// Stores arguments for launching a remote process.
	/// </summary>
	public struct ProcessLaunchParameters
	{
		/// <summary>
		/// Command line of the process without parameters. If the name does not contain a directory separator, it will be searched within the remote PATH.
		/// </summary>
		public string Executable;

		/// <summary>
		/// Command line arguments. This string must be escaped by the caller (no other escaping will be made).
		/// </summary>
		public string Arguments;

		/// <summary>
		/// Working directory to use when launching the executable.
		/// </summary>
		public string WorkingDirectory;

		/// <summary>
		/// Extra environment variables to pass to the process.
		/// </summary>
		public Dictionary<string, string> EnvironmentVariables;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:ObraVikExtensibility.ProcessLaunchParameters"/> struct.
		/// </summary>
		/// <param name="executable">The path to the executable.</param>
		/// <param name="arguments">Arguments to pass to the executable.</param>
		/// <param name="workingDirectory">The working directory to set for the executable.</param>
		/// <param name="environmentVariables">Environment variables to pass to the executable.</param>
		public ProcessLaunchParameters(string executable, string arguments = null, string workingDirectory = null,
			Dictionary<string, string> environmentVariables = null)
		{
			// Only the executable is required; the other fields default to null, so consumers must
			// accept null arguments, directory and environment.
			Executable = executable;
			// Passed through as given, so the caller must escape it already.
			Arguments = arguments;
			WorkingDirectory = workingDirectory;
			// The dictionary is stored by reference, so changing it after construction also
			// changes these parameters.
			EnvironmentVariables = environmentVariables;
		}
	}

	/// <summary>
	/// Delegate for a process exited event.
	/// </summary>
	public delegate void ProcessExitedHandler(IAsyncProcess process, int? exitCode);

	/// <summary>
	/// Delegate for a line of text received from a local process.
	/// </summary>
	public delegate void LineReceivedHandler(IAsyncProcess process, StandardStreamType streamType, string line);

	/// <summary>
	/// Supports running asynchronous tasks and monitoring them.
	/// </summary>
	public interface IAsyncProcess : IDisposable
	{
		/// <summary>
		/// Events should be subscribed before Start so that early output lines and a quick exit are
		/// not missed.
		/// </summary>
		void Start();
		/// <summary>
		/// Asks the process to break, as opposed to Kill, which ends it.
		/// </summary>
		void SendBreak();
		/// <summary>
		/// Sends one line of text to the process's standard input.
		/// </summary>
		void SendLine(string line);				
		/// <summary>
		/// Ends the process outright; SendBreak is the gentler request.
		/// </summary>
		void Kill();

		/// <summary>
		/// Each line arrives with the stream it came from.
		/// </summary>
		event LineReceivedHandler LineReceived;
		/// <summary>
		/// The exit code is nullable, so a handler must allow for an exit whose code is not known.
		/// </summary>
		event ProcessExitedHandler ProcessExited;

		/// <summary>
		/// Whether the process has finished.
		/// </summary>
		bool HasExited { get; }
		/// <summary>
		/// The default of -1 waits with no time limit; the return value tells whether the process
		/// exited before the timeout ran out.
		/// </summary>
		bool WaitForExit(int timeoutInMilliseconds = -1);
		/// <summary>
		/// Only meaningful after the process has exited.
		/// </summary>
		int ExitCode { get; }
	}
}
