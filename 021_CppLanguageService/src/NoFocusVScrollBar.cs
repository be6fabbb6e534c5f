using System.Windows.Forms;

/// <summary>
/// Vertical scroll bar that never takes the focus, so clicking it leaves the keyboard with the
/// list (and the editor) it scrolls.
/// </summary>
public class NoFocusVScrollBar : VScrollBar
{
	public NoFocusVScrollBar()
	{
		SetStyle(ControlStyles.Selectable, false);
		TabStop = false;
	}
}
