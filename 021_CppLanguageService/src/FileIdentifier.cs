using System;

/// <summary>
/// What the engine indexes (ParserConfiguration.IndexFlags) and the kinds of relation between
/// symbols that the index holds.
/// </summary>
[Flags]
public enum FileIdentifier
{
	IndexDefinitions = 0x1,
	IndexReferences = 0x2,
	IndexMacros = 0x4,
	CreateHierarchyTree = 0x8,
	CreateOverrideTree = 0x10,
	IndexDataUses = 0x20,
	CreateCallsTree = 0x40,

	Calls = 0x100,
	Overrides = 0x200,
	DataReferences = 0x400,
	BaseTypes = 0x800,
}
