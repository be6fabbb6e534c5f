/// <summary>
/// Whether a completion entry names a value or a type.
/// </summary>
public enum SymbolType
{
	Other,
	Variable,
	Type,
}
