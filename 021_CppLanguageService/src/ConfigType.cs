/// <summary>
/// The kind of platform a project targets, where completion treats it apart.
/// </summary>
public enum ConfigType
{
	Default,
	Android,
}
