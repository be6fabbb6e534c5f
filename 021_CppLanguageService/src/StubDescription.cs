using System;

/// <summary>
/// What the engine found for a function to create from its use (SymbolUtilities.BuildFunctionStub):
/// the scopes it may go into, the return types it may have (Declaration, most likely first), its
/// arguments, and whether it overrides a virtual method.
/// </summary>
[Serializable]
public class StubDescription
{
	public Scope[] Scopes;
	public string[] Declaration;
	public Argument[] Arguments;
	public StubFlags Flags;

	[Flags]
	public enum StubFlags
	{
		None = 0,
		Virtual = 1,
		Pure = 2,
	}

	/// <summary>
	/// A scope a stub may go into: a namespace or class (Id, the engine's id of it; none for the
	/// global scope) declared in File at byte Offset.
	/// </summary>
	[Serializable]
	public struct Scope
	{
		public string Id;
		public string Name;
		public string FullName;
		public SymbolKind Kind;
		public string File;
		public int Offset;
	}

	/// <summary>
	/// An argument of the call the stub is made for: a, the types its value may be taken as (most
	/// likely first); b, a name for it (empty when the call gives none).
	/// </summary>
	[Serializable]
	public struct Argument
	{
		public string[] a;
		public string b;
	}
}
