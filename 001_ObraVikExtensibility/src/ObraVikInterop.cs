using System;
using System.IO;
using System.Collections.Generic;

namespace ObraVikExtensibility
{
	/// <summary>
	/// Standard stream types that can be used for managed asynchronous processes.
	/// </summary>
	public enum StandardStreamType
	{
		/// <summary>
		/// Tells the handler of a line from a local process which of its two output streams
		/// produced that line.
		/// </summary>
		Stdout, Stderr
	}

	/// <summary>
	/// Enumerates the build operations reported to build extensions.
	/// </summary>
	public enum BuildMode
	{
		/// <summary>
		/// Every build operation passed to OnProjectBuildStarting and OnProjectBuildDone is one of
		/// these values, so an extension should ignore modes it does not handle rather than treat
		/// them as errors.
		/// </summary>
		Build,
		Rebuild,
		Clean,
		/// <summary>
		/// Test runs and launches come through the same build hooks, so an extension that only
		/// cares about compilation should check the mode before acting.
		/// </summary>
		RunTests,
		Launch,
		MSBuild,
		MSBuildClean,
		/// <summary>
		/// PreBuild and PostBuild are reported as separate modes, which lets an extension tell a
		/// pre- or post-build step apart from the main build.
		/// </summary>
		PreBuild,
		PostBuild,
	}

	/// <summary>
	/// Implement this interface to create custom targets.
	/// </summary>
	public interface ICustomTargetFactory
	{
		/// <summary>
		/// The ID should stay the same across sessions, since saved connection parameters only make
		/// sense to the factory that created them.
		/// </summary>
		string UniqueID { get; }
		/// <summary>
		/// Text shown to the user when offering to create a new target of this kind.
		/// </summary>
		string NewTargetHint { get; }
		/// <summary>
		/// Only the specifier is passed in, so the display name has to be derivable from that
		/// string alone.
		/// </summary>
		string GetUserFriendlyConnectionName(CustomTargetConnectionParameters parameters);
		/// <summary>
		/// Both creates the connection and stores it, so the returned parameters should later
		/// appear among EnumerateKnownConnections.
		/// </summary>
		CustomTargetConnectionParameters CreateAndRememberNewConnectionInteractively();
		/// <summary>
		/// Should return an empty array rather than null when no connections have been remembered.
		/// </summary>
		CustomTargetConnectionParameters[] EnumerateKnownConnections();
		/// <summary>
		/// Receives parameters produced earlier by this same factory, possibly read back from a
		/// project file.
		/// </summary>
		ICustomRemoteTarget CreateTarget(CustomTargetConnectionParameters parameters);
	}

	/// <summary>
	/// Provides access to the remote target console facility.
	/// </summary>
	public interface ICustomRemoteTargetEx : ICustomRemoteTarget
	{
		/// <summary>
		/// Returns a console that also works as a remote command, so it is started, fed input and
		/// watched for exit like any other command.
		/// </summary>
		IRemoteConsole CreateVirtualConsole();

		/// <summary>
		/// Reads the first bytes of a file and returns them as an array. If the file size is smaller than the specified settings, this method should read as many bytes as possible.
		/// </summary>
		/// <param name="fileName">Fully qualified name of the file.</param>
		/// <param name="headerSize">Number of bytes to read.</param>
		/// <returns>The byte heading read from the file.</returns>
		byte[] ReadFileHeader(string fileName, int headerSize);
	}

	/// <summary>
	/// The very high-level extensibility interface of ObraVik.
	/// It is only responsible for creating instances of build/debug/design extension managers for a specified project.
	/// </summary>
	/// <example>
	/// [Guid(GuidList.strExtensibilityDLL)]
	/// public class ObraVikExampleExtension : ObraVikExtensionFactoryBase
	/// {
	/// 	public override IObraVikBuildExtension CreateBuildExtension(IObraVikProjectContext project)
	///		{ 
	///			return new ExampleBuild(project);
	///		}
	/// }
	/// </example>
	public interface IObraVikExtensionFactory
	{
		/// <summary>
		/// Create an instance of the extension manager responsible for build of the specified ObraVik project.
		/// There is usually a 1:1 mapping between the extension manager and the project, but this might change in the future.
		/// </summary>
		/// <returns>Instance of IObraVikBuildExtension or <c>null</c> if this extension does not get involved in the build procedure of the specified project.</returns>
		IObraVikBuildExtension CreateBuildExtension(IObraVikProjectContext project);

		/// <summary>
		/// Optionally provides an instance of an extension affecting the project design.
		/// There is usually a 1:1 mapping between the extension manager and the project, but this might change in the future.
		/// </summary>
		/// <returns>Instance of IObraVikDesignExtension or <c>null</c> if this extension does not get involved in the design of the specified project.</returns>
		IObraVikDesignExtension CreateDesignExtension(IObraVikProjectContext project);

		/// <summary>
		/// Create an instance of the extension manager responsible for debugging the specified ObraVik project.
		/// There is usually a 1:1 mapping between the extension manager and the project, but this might change in the future.
		/// </summary>
		/// <returns>Instance of IObraVikDebugExtension or <c>null</c> if this extension does not get involved in debugging the specified project.</returns>
		IObraVikDebugExtension CreateDebugExtension(IObraVikProjectContext project);
	}

	/// <summary>
	/// Mid-level interface providing access to an opened project in the context of a certain extension manager.
	/// </summary>
	public interface IObraVikProjectContext : IObraVikVariables, IObraVikOutput
	{
		/// <summary>
		/// Path to the project file (.vgdbproj).
		/// </summary>
		string ProjectSettingsFile 
		{
			// Full path to the .vgdbproj file that holds the settings object below.
			get;
		}
		
		/// <summary>
		/// Instance of the project settings structure.
		/// </summary>
		object ProjectSettingsObject
		{
			// Typed as object, so an extension must cast it to the concrete settings type it
			// expects.
			get;
		}

		/// <summary>
		/// Information about the local workstation.
		/// </summary>
		IObraVikTarget LocalTarget { get; }

		/// <summary>
		/// Information about the build target (cross-compilation toolchain) of this project. This target might not be complete.
		/// </summary>
		IObraVikTarget BuildTarget { get; }

		/// <summary>
		/// Information about the deployment target (typically embedded board or device) of this project. This target might not be complete.
		/// </summary>
		IObraVikTarget DeploymentTarget { get; }

		/// <summary>
		/// Establishes a connection to a remote Linux and returns an instance of <c>IObraVikTarget</c> allowing to query its settings and interact with it.
		/// </summary>
		/// <param name="hostName">Host name or IP address of the remote system.</param>
		/// <param name="userName">User name to login with.</param>
		/// <remarks>
		/// This function will prompt the user for a password/private key if required.
		/// </remarks>
		IObraVikTarget ConnectToTarget(string hostName, string userName);
	}

	/// <summary>
	/// The main interface to a visual studio project.
	/// There is usually a 1:1 mapping between an instance of this interface and the .vgdbproject file / C++ project.
	/// </summary>
	public interface IObraVikBuildExtension : IDisposable
	{		
		/// <summary>
		/// Notification that the build is starting. You can change the arguments passed to make.exe and make it build additional projects
		/// (for example if one of the source projects does not build on its own).
		/// </summary>
		void OnProjectBuildStarting(BuildMode buildMode, ref bool bypassNormalBuildCommands);

		/// <summary>
		/// Notification that the build is finished or cancelled.
		/// </summary>
		void OnProjectBuildDone(BuildMode buildMode, bool successful);

		/// <summary>
		/// Optionally returns an inmplementation of IMakeFileUpdater or <c>null</c> if this extension does not support custom Makefile formats.
		/// </summary>
		/// <param name="prjFileFullPath">Complete path to the VisualStudio .vcxproj/.csproj file.</param>
		IMakeFileUpdater TryCreateMakefileUpdaterIfSupported(string prjFileFullPath);
	}

	/// <summary>
	/// The extension interface allowing to debug a project via an old-style GDB server.
	/// </summary>
	public interface IObraVikDebugExtension : IDisposable
	{
		/// <summary>
		/// Lets the extension rewrite how gdb or gdbserver is started, before that tool is
		/// launched.
		/// </summary>
		void AdjustToolCommandLine(DebugTool debugTool, ref string executable, ref string arguments, ref string workingDirectory);
		/// <summary>
		/// Called once the GDB session is ready; set bypassNormalStartupCommands to true to take
		/// over the startup command sequence.
		/// </summary>
		void OnGDBSessionStarting(IGDBSession gdbSession, ref bool bypassNormalStartupCommands);
	}

	/// <summary>
	/// Custom shortcuts can be used to do something relevant to the open project connected to the design view.
	/// </summary>
	public interface IObraVikCustomShortcut
	{
		/// <summary>
		/// Label shown for the shortcut in the design view.
		/// </summary>
		string Name { get; }
		/// <summary>
		/// The launcher lets the shortcut start a debug session for the open project.
		/// </summary>
		void Execute(IObraVikDebugLauncher launcher);
	}

	/// <summary>
	/// Allows to expose an interface to the design view.
	/// </summary>
	public interface IObraVikDesignExtension
	{
		/// <summary>
		/// May be null, as the design extension base class returns, so callers must check it before
		/// use.
		/// </summary>
		IEnumerable<IObraVikCustomShortcut> CustomShortcuts { get; }
	}

	/// <summary>
	/// The output interface to the Visual Studio output window.
	/// </summary>
	public interface IObraVikOutput
	{
		/// <summary>
		/// Writes one whole line; the string is not treated as a format string.
		/// </summary>
		void OutputLine(string line);
		/// <summary>
		/// Follows composite formatting, so braces in literal text must be doubled when arguments
		/// are supplied.
		/// </summary>
		void OutputLine(string format, params object[] arguments);
		/// <summary>
		/// Lets extensions skip detailed diagnostic output when the user has not asked for verbose
		/// logging.
		/// </summary>
		bool VerboseMode { get; }
	}

	/// <summary>
	/// Can be used to invoke the debugger within the design context.
	/// </summary>
	public interface IObraVikDebugLauncher
	{
		/// <summary>
		/// Takes the project settings object in the same untyped form as
		/// IObraVikProjectContext.ProjectSettingsObject.
		/// </summary>
		void LaunchDebugSession(object projectSettingsObject);
	}
}
