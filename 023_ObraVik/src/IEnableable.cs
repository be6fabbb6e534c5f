/// <summary>
/// A menu command whose enabled state follows a UI context: ObraVikPackageCommon.OnCmdUIContextChanged
/// sets Enabled when the context of the command's CommandGuid turns on or off.
/// </summary>
interface IEnableable
{
	bool Enabled { get; set; }
}
