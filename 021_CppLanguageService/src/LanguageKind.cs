using System;

/// <summary>
/// What a project-wide symbol search looks for. The hierarchy kinds sit under KindMask; Reverse
/// turns a hierarchy search around (callers instead of callees, derived instead of base types).
/// </summary>
[Flags]
public enum LanguageKind
{
	None = 0,

	ClassHierarchy = 1,
	CallHierarchy = 2,
	UseTree = 3,
	OverrideTree = 4,

	References = 5,
	AllReferences = 6,
	FunctionReferences = 7,
	MacroReferences = 8,
	Declarations = 9,
	Definition = 10,
	Definitions = 11,
	BaseSymbols = 12,
	DerivedSymbols = 13,
	BaseType = 14,
	ChildType = 15,
	CalledFunction = 16,
	CallingFunction = 17,
	OverriddenFunction = 18,
	OverridingFunction = 19,
	UsedData = 20,
	UsingFunction = 21,
	Files = 22,
	Cpp = 23,
	SYSTEM = 24,
	HEADER_AND_SOURCE = 25,

	KindMask = 0xFF,
	Reverse = 0x100,
}
