using System;
using System.Collections.Generic;
using EnvDTE;
using ObraVik;
using ObraVik.VSPackage;

/// <summary>
/// The part of the add-in that follows the startup project: when it or its configuration changes, its
/// settings are loaded again, the command subgroups that need a project of this product are made
/// available or not, and the combo commands take their values from the settings.
/// </summary>
internal abstract class AddInBase
{
	public readonly DTE DteObject;
	public readonly ObraVikPackageCommon CommonPackage;

	/// <summary>The add-in's menu commands by subgroup (MenuCommandHandler.SubgroupCommandCategory)</summary>
	protected readonly List<MenuCommandHandler>[] CommandsBySubgroup;
	protected readonly List<IWithFinalizer> FinalizableCommands = new List<IWithFinalizer>();

	Project _StartupProject;

	protected AddInBase(DTE dte, ObraVikPackageCommon package)
	{
		DteObject = dte;
		CommonPackage = package;
		CommandsBySubgroup = new List<MenuCommandHandler>[Enum.GetValues(typeof(MenuCommandHandler.SubgroupCommandCategory)).Length];
		for (int i = 0; i < CommandsBySubgroup.Length; i++)
			CommandsBySubgroup[i] = new List<MenuCommandHandler>();
	}

	/// <summary>The package's services and global settings</summary>
	protected static ObraVikPackage SettingsManager
	{
		get { return PackageHost.SettingsManager; }
	}

	public Project StartupProject
	{
		get { return _StartupProject; }
	}

	/// <summary>
	/// The flag the trial checks read (ObraVikAddIn.IsEnabled): set while no licence data has been
	/// delivered to the package, as on a machine that never had a licence.
	/// </summary>
	public bool IsNativeHookInstalled
	{
		get { return !ChecksumHost.CheckState.IsActivated(); }
	}

	/// <summary>Runs once the shell is up</summary>
	public virtual void InitializeAddIn()
	{
		RefreshProjectSettings();
	}

	protected virtual void ReleaseResources()
	{
		_StartupProject = null;
	}

	/// <summary>The startup project changed; eventCtx is its automation object (null for none)</summary>
	public void SetupProjectSelectionMonitoring(object eventCtx)
	{
		_StartupProject = eventCtx as Project;
		RefreshProjectSettings();
	}

	/// <summary>The active configuration of a project changed</summary>
	public void SolutionStateChanged()
	{
		RefreshProjectSettings();
	}

	/// <summary>The settings of the startup project in its active configuration, or null</summary>
	public ObraVikProjectSettings2 GetStartupSettings()
	{
		if (_StartupProject == null)
			return null;
		return ProjectSettingsLoader.Load(LaunchSettings.ToFileInfo(ProjectResolver.GetLaunchSettings(_StartupProject, false, null)), false);
	}

	public void RefreshProjectSettings()
	{
		string configuration = null;
		ObraVikProjectSettings2 settings = null;
		if (_StartupProject != null)
		{
			LaunchSettings launchSettings = ProjectResolver.GetLaunchSettings(_StartupProject, false, null);
			configuration = launchSettings.configurationName;
			settings = ProjectSettingsLoader.Load(LaunchSettings.ToFileInfo(launchSettings), false);
		}

		ApplyOutputPaneState(settings == null ? ProjectKind.None : ProjectKind.SettingsFile, settings, configuration);
		foreach (IWithFinalizer command in FinalizableCommands)
			command.OnBeforeShowingCommands(settings);
	}

	/// <summary>The commands on the startup project are available while it is a project of this product</summary>
	protected virtual void ApplyOutputPaneState(ProjectKind kind, ObraVikProjectSettings2 settings, string configuration)
	{
		foreach (var category in new[] { MenuCommandHandler.SubgroupCommandCategory.DebugGDBProject, MenuCommandHandler.SubgroupCommandCategory.Build })
			foreach (MenuCommandHandler command in CommandsBySubgroup[(int)category])
				command.Available = kind != ProjectKind.None;
	}
}

/// <summary>
/// State the add-in's commands share (ObraVikAddIn.sharedState).
/// </summary>
internal class AddInState
{
}
