using System.IO;
using ObraVik;
using ObraVik.Backend.Subsystems.Build;
using ObraVik.Backend.Subsystems.Debugging;

/// <summary>
/// The context of a project that is debugged or started: its settings with the launch options, the debug
/// subsystem that starts its program, and the mapping of its source paths that the debug engine uses. The
/// debug session (DebugSession.Context) and the tool windows that follow the session read it.
/// </summary>
public class ContextInfo : ProjectSettingsBuilder
{
	readonly GDBSessionLaunchOptions _Options;
	readonly bool _WithoutDebugging;
	DebugSubsystem _DebugSubsystem;
	c41 _StartupParameters;

	/// <summary>
	/// host: the debug engine or launcher that gets the output of the commands the context runs.
	/// withoutDebugging: the program is started without a debug session (ExecuteCustomShortcuts).
	/// </summary>
	public ContextInfo(ObraVikProjectSettings2 settings, ObraVikSettings globalSettings, GDBSessionLaunchOptions options, ConfigurationContext host, bool withoutDebugging)
		: base(settings, globalSettings, withoutDebugging, host)
	{
		_Options = options ?? new GDBSessionLaunchOptions();
		_WithoutDebugging = withoutDebugging;
	}

	public GDBSessionLaunchOptions LaunchOptions => _Options;

	/// <summary>The name of the configuration that the settings describe</summary>
	public string Configuration => ProjectSettings.ConfigurationName;

	public DebugSubsystem DebugSubsystem => _DebugSubsystem ?? (_DebugSubsystem = DebugSubsystem.Create(this));

	/// <summary>How the engine translates the IDE's source paths into the paths gdb knows, and back</summary>
	public c41 StartupParameters
	{
		get
		{
			if (_StartupParameters == null)
			{
				var variables = ProjectSettings.SavedFileName == null ? new SingleThreadedVariableLocalizationContext() : new VariableLocalizationContext(ProjectSettings.SavedFileName, ProjectSettings);
				_StartupParameters = new c41(ProjectSettings.Project?.CustomSourceDirectories, variables);
			}
			return _StartupParameters;
		}
	}

	/// <summary>The warning about a program that ended on its own is not shown: there is no debug session to warn about</summary>
	public bool IsWarningSuppressed()
	{
		return _WithoutDebugging;
	}

	/// <summary>An Android project whose output is a program run from the device's shell (no extension), not an app or library</summary>
	public bool IsCommandLineExecutable()
	{
		string target = (ProjectSettings.Build as BasicCustomBuildSubsystemSettings)?.AbsoluteTargetPath;
		return ProjectSettings.Debug is AndroidDebugSubsystemSettings && !string.IsNullOrEmpty(target) && Path.GetExtension(ExpandVariables(target)) == "";
	}

	/// <summary>
	/// Starts the project's program without debugging: the custom actions that run before debugging, then the
	/// debug subsystem's start (an embedded device is programmed with the program). What the program prints is
	/// collected in log.
	/// </summary>
	public void ExecuteCustomShortcuts(DebugLogContext log)
	{
		RunActions(ProjectSettings.CustomDebug?.PreDebugActions);
		DebugSubsystem.StartWithoutDebugging(this, log);
	}
}
