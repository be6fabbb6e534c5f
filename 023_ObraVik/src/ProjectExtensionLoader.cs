using EnvDTE;
using ObraVik;
using ObraVik.Backend.Subsystems.Project;

/// <summary>
/// Finds out whether a Visual Studio project is one of this product's, and loads its settings: a project whose
/// active configuration has a settings file (.vgdbsettings), possibly naming the project extension that handles it.
/// </summary>
public static class ProjectExtensionLoader
{
	/// <summary>The settings of the project's active configuration; false (settings null) when it has none or they cannot be loaded</summary>
	public static bool TryLoadSettings(DTE dte, Project project, out ObraVikProjectSettings2 settings)
	{
		settings = project == null ? null : ProjectSettingsLoader.Load(LaunchSettings.ToFileInfo(ProjectResolver.GetLaunchSettings(project, false, null)), false);
		return settings != null;
	}

	/// <summary>What the project is to this product: None when its active configuration has no loadable settings</summary>
	public static bool TryLoad(Project project, out ProjectKind kind)
	{
		ObraVikProjectSettings2 settings;
		if (!TryLoadSettings(project?.DTE, project, out settings))
			kind = ProjectKind.None;
		else
			kind = settings.ProjectExtension != null ? ProjectKind.Extension : ProjectKind.SettingsFile;
		return kind != ProjectKind.None;
	}

	/// <summary>The settings are those of an embedded project</summary>
	public static bool IsEmbedded(ObraVikProjectSettings2 settings)
	{
		return settings?.Project is EmbeddedProjectSubsystemSettings;
	}
}
