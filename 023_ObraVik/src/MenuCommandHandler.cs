/// <summary>
/// One of the add-in's plain menu commands: invoking it runs Execute. Its category is the subgroup of
/// the menu it belongs to; Android commands are hidden when Android support is off.
/// </summary>
internal abstract class MenuCommandHandler : SettingsMenuCommand
{
	public enum SubgroupCommandCategory
	{
		/// <summary>Not in a subgroup: the add-in never changes its availability</summary>
		Ignore,
		/// <summary>Commands on the startup project: available while it is a project of this product</summary>
		DebugGDBProject,
		/// <summary>Building and deploying the startup project: available while it is a project of this product</summary>
		Build,
		Custom,
		ManageCache,
		PackageManager,
	}

	protected readonly ObraVikAddIn AddIn;
	public readonly SubgroupCommandCategory CommandCategory;
	public readonly bool IsAndroid;

	/// <summary>commandGuid is the UI context the command is enabled in (null for always)</summary>
	protected MenuCommandHandler(ObraVikAddIn addIn, SubgroupCommandCategory category, bool isAndroid, WindowEvent command, string commandGuid)
		: base(addIn.CommonPackage, command, commandGuid)
	{
		AddIn = addIn;
		CommandCategory = category;
		IsAndroid = isAndroid;
	}

	public abstract void Execute();

	/// <summary>An exception goes back to the shell, which shows it as the command's error</summary>
	public override void RaiseInvoked()
	{
		Execute();
	}
}
