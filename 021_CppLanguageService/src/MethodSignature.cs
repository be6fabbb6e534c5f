using System;

/// <summary>
/// A symbol the engine found at a position (SymbolUtilities.FindSymbols, GetSymbolInfo): what it
/// is, its declaration, and where it is (l, the file; c, the byte offset in it).
/// </summary>
[Serializable]
public class MethodSignature
{
	/// <summary>The engine's unique id of the symbol (as EntityInfo.Entity.Id).</summary>
	public string Id;
	/// <summary>The symbol's index in the file's symbol database.</summary>
	public int Index;
	public SymbolKind Kind;
	public SymbolKind2 ReferenceKind;
	public string Name;
	public string Scope;
	public string Signature;
	public string Declaration;
	public string QualifiedDeclaration;
	public string l;
	public int c;

	public SymbolUtilities.SearchOptions ToSearchOptions()
	{
		return new SymbolUtilities.SearchOptions { Id = Id, Scope = Scope, Name = Name, Signature = Signature, IsDefinition = ReferenceKind == SymbolKind2.Definition };
	}

	/// <summary>
	/// True when this is not the symbol's definition, which then has to be looked for.
	/// </summary>
	public bool b()
	{
		return ReferenceKind != SymbolKind2.Definition;
	}

	/// <summary>
	/// True when the symbol has an id the index can be searched by.
	/// </summary>
	public bool g()
	{
		return !string.IsNullOrEmpty(Id);
	}

	/// <summary>
	/// The name to show: the qualified declaration when there is one, else the declaration, else
	/// the name.
	/// </summary>
	public string k()
	{
		if (!string.IsNullOrEmpty(QualifiedDeclaration))
			return EntityInfo.Entity.FormatName(QualifiedDeclaration, null);
		if (!string.IsNullOrEmpty(Declaration))
			return EntityInfo.Entity.FormatName(Declaration, null);
		return EntityInfo.Entity.FormatName(Name, Signature);
	}
}
