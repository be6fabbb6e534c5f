/// <summary>
/// What the add-in knows of a project: none of this product's, one with a settings file (.vgdbsettings),
/// or one that a project extension handles.
/// </summary>
public enum ProjectKind
{
	None,
	SettingsFile,
	Extension,
}
