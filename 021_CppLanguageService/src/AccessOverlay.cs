/// <summary>
/// Access overlay of a glyph: the offset of the image within its six-image glyph group
/// (ImageList2 value * 6 + overlay).
/// </summary>
public enum AccessOverlay
{
	Public = 0,
	Protected = 3,
	Private = 4,
}
