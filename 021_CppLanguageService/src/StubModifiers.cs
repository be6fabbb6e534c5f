using System;

/// <summary>
/// How a new function stub is declared (the create-from-use dialog's choices, and what a stub
/// allows of them).
/// </summary>
[Flags]
public enum StubModifiers
{
	Default = 0,
	Static = 1,
	Const = 2,
	Virtual = 4,
	/// <summary>The stub must be static wherever it is inserted.</summary>
	ForceStatic = 8,
}
