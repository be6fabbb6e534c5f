/// <summary>
/// Whether a place a symbol is found at declares or defines it.
/// </summary>
public enum SymbolKind2
{
	Declaration,
	Definition,
}
