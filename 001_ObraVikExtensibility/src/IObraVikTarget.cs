using System.Collections.Generic;

namespace ObraVikExtensibility
{
	/// <summary>
	/// The common interface providing information about remote and local targets established via ObraVik.
	/// </summary>
	public interface IObraVikTarget
	{
		/// <summary>
		/// Host name of the spawned target (remote or "localhost" for the local target).
		/// </summary>
		string HostName { get; }

		/// <summary>
		/// Synchronously runs a command, provides its text output and waits for it to exit.
		/// </summary>
		/// <param name="executable">Path or name of the executable.</param>
		/// <param name="arguments">Command line arguments for the executable.</param>
		/// <param name="workingDirectory">Working directory for the command.</param>
		/// <remarks>This function searches the remote PATH for the specified executable if it doesn't explicitly contain the path.</remarks>
		CommandOutput RunCommandSynchronously(string executable, string arguments = null, string workingDirectory = null, Dictionary<string, string> environment = null);

		/// <summary>
		/// Synchronously runs a command, provides its text output and waits for it to exit.
		/// </summary>
		/// <param name="launchParameters">The inputs for the execution of the command. 
		/// These parameters will be passed to <c>CreateAsynchronousProcess</c></param>
		/// <param name="timeout">An optional timeout value for waiting for command to complete.</param>
		CommandOutput RunCommandSynchronously(ProcessLaunchParameters launchParameters, int timeout = -1);

		/// <summary>
		/// Creates an asynchronous task object that allows you to run a command and receive lines of output produced by it.
		/// </summary>
		IAsyncProcess CreateAsynchronousProcess(string executable, string arguments = null, string workingDirectory = null, Dictionary<string, string> environment = null);

		/// <summary>
		/// Creates an asynchronous task object that allows you to run a command and receive lines of output produced by it.
		/// </summary>
		IAsyncProcess CreateAsynchronousProcess(ProcessLaunchParameters launchParameters);

		/// <summary>
		/// Shows progress UI while copying the remote directory; the title and information text are
		/// optional.
		/// </summary>
		void DownloadDirectoryWithGUI(string remoteSourceDirectory, string localDestinationDirectory, string title = null, string informationText = null);
		/// <summary>
		/// Reverse of DownloadDirectoryWithGUI, copying a local directory to the target with
		/// progress UI.
		/// </summary>
		void UploadDirectoryWithGUI(string localSourceDirectory, string remoteDestinationDirectory, string title = null, string informationText = null);

		/// <summary>
		/// Copies a file from the target to the local machine.
		/// </summary>
		void DownloadFile(string remoteFileName, string localFileName);

		/// <summary>
		/// Copies a file from the local machine to the target.
		/// </summary>
		void UploadFile(string localFileName, string remoteFileName);
	}
}
