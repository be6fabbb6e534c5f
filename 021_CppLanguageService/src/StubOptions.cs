using System;

/// <summary>
/// What the create-from-use dialog lets the user choose for a new stub, and how it is written.
/// </summary>
[Flags]
public enum StubOptions
{
	None = 0,
	FixedSignature = 1,
	ScopeChoice = 2,
	AccessChoice = 4,
	WithBody = 8,
	DeclarationOnly = 16,
}
