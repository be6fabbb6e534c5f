using System;

/// <summary>
/// What the engine found for a field to create from its use (SymbolUtilities.BuildStubTemplate):
/// the scopes it may go into and the types it may have (Declaration, most likely first).
/// </summary>
[Serializable]
public class FieldStubDescription
{
	public StubDescription.Scope[] Scopes;
	public string[] Declaration;
	public StubDescription.StubFlags Flags;
}
