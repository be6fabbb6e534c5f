using System.Drawing;

/// <summary>
/// The editor's font and the colours of the current Visual Studio theme, as the host reads them
/// (CodeLanguageService.GetInfo), for the completion list, its description popup and the
/// clipboard-history menu. Color.Empty (and a null font) leaves the control's own value in place.
/// </summary>
public struct ThemeColors
{
	/// <summary>Completion list and menu background.</summary>
	public Color ToolWindowBackground;
	/// <summary>Completion list and menu text.</summary>
	public Color ToolWindowText;
	/// <summary>Description popup background.</summary>
	public Color ControlBackground;
	/// <summary>Description popup text.</summary>
	public Color WindowText;
	/// <summary>Description popup link text.</summary>
	public Color LinkTextForeground;
	/// <summary>Text of the selected item.</summary>
	public Color ErrorUnderlineColor;
	/// <summary>Background of the selected item.</summary>
	public Color WarningUnderlineColor;
	/// <summary>Description popup border.</summary>
	public Color InformationUnderlineColor;
	/// <summary>The editor font.</summary>
	public Font Font;
}
