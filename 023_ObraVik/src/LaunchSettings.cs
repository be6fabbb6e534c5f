using ObraVik;

/// <summary>
/// What ProjectResolver finds out about a project in one configuration: its settings file and the
/// debugger arguments of the configuration. Empty (all null) when it cannot be determined.
/// </summary>
public class LaunchSettings
{
	public string ProjectFileName;
	public string SettingsFile;
	public string configurationName;
	public string platformName;
	/// <summary>$(LocalDebuggerCommandArguments) of the configuration</summary>
	public string CommandArguments;

	/// <summary>The toolchain the configuration builds with, named by its platform ("Android", "ObraVik"
	/// for the product's MSBuild platform, ...)</summary>
	public string ToolchainType
	{
		get { return platformName; }
	}

	public static ProjectSettingsFileInfo ToFileInfo(LaunchSettings settings)
	{
		return new ProjectSettingsFileInfo(settings.SettingsFile, settings.ProjectFileName);
	}
}

/// <summary>
/// A condition on a project (ProjectResolver.FindProjectRecursive).
/// </summary>
public delegate TResult ProjectPredicate<TResult, TProject>(TProject project);
