/// <summary>
/// An editor command that a view filter may take over from Visual Studio.
/// </summary>
public enum HookedVSCommand
{
	CodeMap,
	SymbolSearch,
	Reformat
}
