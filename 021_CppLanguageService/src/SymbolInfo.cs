/// <summary>
/// What the engine knows of the symbol at a position of a parsed file (for colouring and quick
/// actions); the default value knows nothing.
/// </summary>
public struct SymbolInfo
{
	public SymbolKind Kind;
}
