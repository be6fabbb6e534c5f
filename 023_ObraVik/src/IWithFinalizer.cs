using ObraVik;

/// <summary>
/// A combo command that takes its values from the startup project's settings before the commands are
/// shown (AddInBase.FinalizableCommands).
/// </summary>
interface IWithFinalizer
{
	void OnBeforeShowingCommands(ObraVikProjectSettings2 prj);
}
