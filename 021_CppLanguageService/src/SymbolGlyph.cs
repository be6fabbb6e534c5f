/// <summary>
/// The picture a completion entry is shown with.
/// </summary>
public enum SymbolGlyph
{
	None,
	Class,
	Enum,
	EnumValue,
	Field,
	Method,
	Operator,
	Variable,
	Typedef,
	Macro,
	Keyword,
	TemplateFunction,
	TemplateClass,
}
