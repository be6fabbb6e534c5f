/// <summary>
/// Which part of a file's symbol database (RDB) the engine is asked for.
/// </summary>
public enum RdbKind
{
	Symbols,
	Full,
	Definitions,
	DeclarationRanges,
	NameTypes,
	ClassHierarchy,
	CallHierarchy,
	UseTree,
	OverrideTree,
	IncludeBaseClassDeclToDeclLinks,
}
