using System;

/// <summary>
/// A diagnostic of the engine (SymbolUtilities.s1.a): a, the file; b, the message; c, the severity;
/// d, the option that turns the warning off (empty when there is none); f and g, its 1-based line
/// and column; h, two values packed: the unresolved-name kind in the low 24 bits and a category in
/// the top 8.
/// </summary>
[Serializable]
public struct t01
{
	public string a;
	public string b;
	public l4 c;
	public string d;
	public int f;
	public int g;
	public int h;
}
