/// <summary>
/// Glyph groups of the editor's symbol image list (the host's standard glyph list): the image of
/// a group with an access overlay is group * 6 + overlay (see AccessOverlay). u is a single image,
/// the code snippet glyph.
/// </summary>
public enum ImageList2
{
	Class = 0,
	Enum = 3,
	EnumValue = 4,
	Field = 7,
	Macro = 9,
	Method = 12,
	Namespace = 15,
	Template = 19,
	Typedef = 20,
	Variable = 23,
	/// <summary>Built-in (intrinsic) types and keywords.</summary>
	Keyword = 25,
	/// <summary>Code snippet (expansion) image.</summary>
	u = 205,
}
