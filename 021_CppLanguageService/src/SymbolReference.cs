using System;

/// <summary>
/// A reference to a symbol of a file's symbol database: what the symbol is, its index, and the
/// index of the function that holds it when it is local to one (0: it is not).
/// </summary>
[Serializable]
public struct SymbolReference
{
	public readonly SymbolKind Kind;
	public readonly uint Index;
	public readonly uint Container;

	public SymbolReference(int kind, uint index, uint container)
	{
		Kind = (SymbolKind)kind;
		Index = index;
		Container = container;
	}

	public SymbolKind GetKind()
	{
		return Kind;
	}

	/// <summary>
	/// True when the symbol is seen outside one function, so references to it may be in other files.
	/// </summary>
	public bool IsGlobal()
	{
		return Container == 0;
	}
}
