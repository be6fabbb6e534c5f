using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Base of the editor pop-ups (completion list): a borderless top-most window that is shown next
/// to the caret without taking the activation from the editor. Its static helpers give the DPI
/// scale the pop-up controls size themselves by.
/// </summary>
public class CompletionWindowBase : Form
{
	public CompletionWindowBase()
	{
		FormBorderStyle = FormBorderStyle.None;
		StartPosition = FormStartPosition.Manual;
		ShowInTaskbar = false;
		ControlBox = false;
		MinimizeBox = false;
		MaximizeBox = false;
		TopMost = true;
		KeyPreview = true;
	}

	protected override bool ShowWithoutActivation
	{
		get { return true; }
	}

	/// <summary>
	/// True when the process scales its windows per monitor itself (Windows 8.1 and later with a
	/// per-monitor aware host); the pop-up then sizes its parts by GetDeviceDpi.
	/// </summary>
	public static bool IsPerMonitorAware()
	{
		if (Environment.OSVersion.Platform != PlatformID.Win32NT)
			return false;
		Version version = Environment.OSVersion.Version;
		return version.Major > 6 || (version.Major == 6 && version.Minor >= 3);
	}

	/// <summary>
	/// The screen DPI as a factor of the 96 DPI the controls are designed at (1.5 at 144 DPI).
	/// </summary>
	public static SizeF GetDeviceDpi()
	{
		using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
			return new SizeF(g.DpiX / 96f, g.DpiY / 96f);
	}

	/// <summary>
	/// Draws the tool strip with the themed (professional) renderer when enable is set, otherwise
	/// with the plain system look; the rounded edge of the professional look is left off.
	/// </summary>
	public static void EnableVisualStylesOnToolStrip(ToolStrip toolStrip, bool enable)
	{
		if (enable)
			toolStrip.Renderer = new ToolStripProfessionalRenderer { RoundedEdges = false };
		else
			toolStrip.RenderMode = ToolStripRenderMode.System;
	}
}
