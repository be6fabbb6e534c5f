using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using EnvDTE;
using ObraVik;

/// <summary>
/// Where the add-in is installed (the folder of ObraVik.exe), worked out once (ObraVikAddIn.GetInstallDirectory).
/// </summary>
static class InstallLocation
{
	public static class Cache
	{
		public static string Directory;
	}
}

/// <summary>
/// The options of the package's builds that the global settings set when the add-in starts: whether builds
/// and launches show extra diagnostic output, and whether a Makefile is backed up before it is regenerated.
/// </summary>
static class BuildOptions
{
	public static bool VerboseOutput { get; private set; }
	public static bool MakefileBackups { get; private set; } = true;

	/// <summary>save: the choice is also written to the global settings</summary>
	public static void SetVerboseOutput(bool verbose, bool save)
	{
		VerboseOutput = verbose;
		if (save && PackageHost.SettingsManager != null && PackageHost.SettingsManager.GetSettings().Common.Output.EnableVerboseOutput != verbose)
		{
			PackageHost.SettingsManager.GetSettings().Common.Output.EnableVerboseOutput = verbose;
			PackageHost.SettingsManager.GetSettings().Save();
		}
	}

	public static void SetMakefileBackups(bool backup, bool save)
	{
		MakefileBackups = backup;
		if (save && PackageHost.SettingsManager != null && PackageHost.SettingsManager.GetSettings().Common.Files.BackupMakefiles != backup)
		{
			PackageHost.SettingsManager.GetSettings().Common.Files.BackupMakefiles = backup;
			PackageHost.SettingsManager.GetSettings().Save();
		}
	}
}

/// <summary>
/// What the debug launches of the add-in start (Start Debugging with GDB, F5 through the launch hook, the
/// profiler and the programming of a device): the settings file of the project's active configuration and
/// those of the projects it depends on, with the program arguments MSBuild adds.
/// </summary>
static class ObraVikSessionFactory
{
	/// <summary>project: the startup project when null</summary>
	public static GDBSessionLaunchOptions GetLaunchOptions(ObraVikAddIn addIn, string argsFromMSBuild, Project project)
	{
		project = project ?? ProjectResolver.GetStartupProject(addIn.DteObject);
		if (project == null)
			throw new Exception("No startup project is selected. Please select a project created with the ObraVik wizard as the startup project.");
		var settingsFiles = new List<ProjectSettingsFileInfo> { LaunchSettings.ToFileInfo(ProjectResolver.GetLaunchSettings(project, true, null)) };
		settingsFiles.AddRange(ProjectResolver.GetReferencedSettingsFiles(project));
		return new GDBSessionLaunchOptions { AllSettingsFiles = settingsFiles.ToArray(), ArgsFromMSBuild = argsFromMSBuild };
	}
}

/// <summary>
/// The embedded packages installed on this machine (BSPs and toolchains), read once when a project of this
/// product is opened or a Quick Debug session is set up.
/// </summary>
static class PackageIndex
{
	static List<LoadedBSP> _BSPs;

	public static bool IsLoaded()
	{
		return _BSPs != null;
	}

	public static void EnsureLoaded()
	{
		if (_BSPs == null)
			_BSPs = ObraVikGlobals.Instance.BSPManager.LoadBSPs(ObraVikGlobals.Instance.ToolchainManager);
	}

	public static IEnumerable<LoadedBSP> BSPs
	{
		get
		{
			EnsureLoaded();
			return _BSPs;
		}
	}
}

/// <summary>
/// Keeps an embedded project pointed at its BSP: a project whose BSP was kept inside the project folder
/// (EmbeddedProfile.BSPSubdirectory) that is no longer there, while the same BSP is installed, is switched to
/// the installed one.
/// </summary>
static class BspLocationUpdater
{
	/// <summary>True when the project's board profile was changed</summary>
	public static bool UpdateIfNeeded(IGeneratedProject project, ProjectSettingsFileInfo settingsFile)
	{
		var settings = ProjectSettingsLoader.Load(settingsFile, false);
		string profileFile = (settings?.Project as ObraVik.Backend.Subsystems.Project.EmbeddedProjectSubsystemSettings)?.EmbeddedProfileFile;
		if (profileFile == null)
			return false;
		string projectDir = Path.GetDirectoryName(project.FullPath);
		profileFile = Path.Combine(projectDir, profileFile);
		if (!File.Exists(profileFile))
			return false;

		var profile = XmlTools.LoadObject<EmbeddedProfile>(profileFile);
		if (string.IsNullOrEmpty(profile.BSPSubdirectory) || Directory.Exists(Path.Combine(projectDir, profile.BSPSubdirectory)))
			return false;
		if (!PackageIndex.BSPs.Any(b => b.BSP.PackageID == profile.BspID))
			return false;

		profile.BSPSubdirectory = null;
		XmlTools.SaveObject(profile, profileFile);
		Logging.Logger.Log(string.Format("{0}: the BSP {1} is no longer in the project folder; the installed one is used", project.FullPath, profile.BspID));
		return true;
	}
}

/// <summary>
/// A launch command line that reached the add-in before it was initialized (ObraVikAddIn._LastLaunchCmdLine),
/// handled once it is. Nothing in this tree records such a command line, so it is only logged.
/// </summary>
static class CommandLineProcessor
{
	public static void Process(string commandLine)
	{
		Logging.Logger.Log("Launch command line received before the add-in was initialized: " + commandLine);
	}
}

/// <summary>
/// The gdb of an Android session: it debugs an app's process on a device (through adb and the device's
/// gdbserver); the LogCat window follows the device and the app's process.
/// </summary>
public class AndroidEngine : NativeEngine
{
	readonly AndroidDevice _Device;
	readonly int? _ProcessId;

	public AndroidEngine(string gdbPath, string gdbArguments, string gdbDirectory, AndroidDevice device, int? processId)
		: base(gdbPath, gdbArguments, gdbDirectory)
	{
		_Device = device;
		_ProcessId = processId;
	}

	public AndroidDevice GetDevice() => _Device;

	/// <summary>The app's process, whose log lines LogCat shows (null: all of the device's)</summary>
	public int? GetProcessFilter() => _ProcessId;
}
