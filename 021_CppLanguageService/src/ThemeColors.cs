using System.Drawing;

/// <summary>
/// The editor's font and the colours of the current Visual Studio theme that the completion list,
/// its description popup and the clipboard-history menu take on. Colour.Empty (and a null font)
/// leaves the control's own value in place.
/// </summary>
public struct ThemeColors
{
	/// <summary>List background.</summary>
	public Color a;
	/// <summary>Text of the selected item.</summary>
	public Color b;
	/// <summary>The editor font.</summary>
	public Font c;
	/// <summary>List text.</summary>
	public Color d;
	/// <summary>Description popup text.</summary>
	public Color e;
	/// <summary>Description popup link text.</summary>
	public Color f;
	/// <summary>Background of the selected item.</summary>
	public Color g;
	/// <summary>Description popup border.</summary>
	public Color h;
	/// <summary>Description popup background.</summary>
	public Color i;
}
