using System.Drawing;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// A colourable item of a language, as listed under Fonts and Colors: its name, default colours
/// and font flags.
/// </summary>
public class ColorItem
{
	public readonly string Name;
	public readonly string DisplayName;
	public readonly COLORINDEX ForegroundIndex;
	public readonly COLORINDEX BackgroundIndex;
	public readonly Color ForegroundColor;
	public readonly Color BackgroundColor;
	public readonly FONTFLAGS FontFlags;
	public readonly string ToolTip;
	public readonly string Description;

	public ColorItem(string name, ColorKeys foreground, ColorKeys background, string description)
		: this(name, name, foreground, background, Color.Empty, Color.Empty, ColorFlags.FF_DEFAULT, null, description)
	{
	}

	public ColorItem(string name, string displayName, ColorKeys foreground, ColorKeys background, Color foregroundColor, Color backgroundColor, ColorFlags flags, string toolTip, string description)
	{
		this.Name = name;
		this.DisplayName = displayName;
		this.ForegroundIndex = (COLORINDEX)foreground;
		this.BackgroundIndex = (COLORINDEX)background;
		this.ForegroundColor = foregroundColor;
		this.BackgroundColor = backgroundColor;
		this.FontFlags = (FONTFLAGS)flags;
		this.ToolTip = toolTip;
		this.Description = description;
	}
}

/// <summary>
/// Default colour of a colour item; the values are those of the editor's colour indexes.
/// </summary>
public enum ColorKeys
{
	CI_USERTEXT_FG = 0,
	CI_USERTEXT_BK = 1,
	CI_BLACK = 2,
	CI_WHITE = 3,
	CI_MAROON = 4,
	CI_DARKGREEN = 5,
	CI_BROWN = 6,
	CI_DARKBLUE = 7,
	CI_PURPLE = 8,
	CI_AQUAMARINE = 9,
	CI_LIGHTGRAY = 10,
	CI_DARKGRAY = 11,
	CI_RED = 12,
	CI_GREEN = 13,
	CI_YELLOW = 14,
	CI_BLUE = 15,
	CI_MAGENTA = 16,
	CI_CYAN = 17,
	CI_SYSSEL_FG = 18,
	CI_SYSSEL_BK = 19,
	CI_SYSINACTSEL_FG = 20,
	CI_SYSINACTSEL_BK = 21,
	CI_SYSWIDGETMGN_BK = 22,
	CI_SYSPLAINTEXT_FG = 23,
	CI_SYSPLAINTEXT_BK = 24
}

/// <summary>
/// Font style of a colour item; the values are those of the editor's font flags.
/// </summary>
[System.Flags]
public enum ColorFlags
{
	FF_DEFAULT = 0,
	FF_BOLD = 1,
	FF_STRIKETHROUGH = 2
}
