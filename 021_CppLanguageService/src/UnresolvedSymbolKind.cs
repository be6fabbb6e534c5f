/// <summary>
/// The kinds of diagnostic span that mark a use of an undeclared symbol (create-from-use).
/// </summary>
public enum UnresolvedSymbolKind
{
	UnrecognizedIdentifier = 1,
	UnrecognizedCall,
	UnrecognizedReference,
	UnrecognizedStructure,
}
