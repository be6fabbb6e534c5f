using System;

/// <summary>
/// The virtual methods a class (a) may override, as the engine gives them at a position
/// (SymbolUtilities.GetSymbolDetails): d, the methods.
/// </summary>
[Serializable]
public class OverloadSource
{
	public string a;
	public OverloadInfo[] d;

	/// <summary>
	/// A method to override: a, its parameters; b, flags (1: pure, no base call is written; 2:
	/// returns nothing); c, its declaration; d, the class that declares it; e, its name.
	/// </summary>
	[Serializable]
	public class OverloadInfo
	{
		public ParamInfo[] a;
		public int b;
		public string c;
		public string d;
		public string e;
	}

	/// <summary>
	/// A parameter; a, its name.
	/// </summary>
	[Serializable]
	public struct ParamInfo
	{
		public string a;
	}
}
