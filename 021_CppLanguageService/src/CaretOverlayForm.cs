using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// A thin top-most bar drawn over the editor at the caret position, so the caret stays visible
/// while a pop-up holds the keyboard. It never takes the activation.
/// </summary>
public class CaretOverlayForm : Form
{
	private readonly int m_Width;

	public CaretOverlayForm(int width)
	{
		m_Width = width;
		FormBorderStyle = FormBorderStyle.None;
		StartPosition = FormStartPosition.Manual;
		ShowInTaskbar = false;
		ControlBox = false;
		TopMost = true;
		BackColor = SystemColors.WindowText;
		MinimumSize = new Size(1, 1);
		Size = new Size(width, 1);
	}

	protected override bool ShowWithoutActivation
	{
		get { return true; }
	}

	protected override CreateParams CreateParams
	{
		get
		{
			CreateParams cp = base.CreateParams;
			// WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE: no taskbar entry, no activation on click.
			cp.ExStyle |= 0x00000080 | 0x08000000;
			return cp;
		}
	}

	/// <summary>Places the bar with its top at (x, y), height pixels tall, and shows it.</summary>
	public void ShowAt(int x, int y, int height)
	{
		Bounds = new Rectangle(x, y, m_Width, height);
		if (!Visible)
			Show();
	}

	public void HideCaret()
	{
		if (Visible)
			Hide();
	}
}
