using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Base of the engine's simple dialogs (welcome, engine choice): a fixed dialog centred on its
/// owner, kept out of the taskbar, with no minimize/maximize boxes. The derived dialog lays out
/// its own buttons and sets AcceptButton itself.
/// </summary>
public class DialogBase : Form
{
	public DialogBase()
	{
		AutoScaleMode = AutoScaleMode.Font;
		AutoScaleDimensions = new SizeF(6F, 13F);
		StartPosition = FormStartPosition.CenterParent;
		MinimizeBox = false;
		MaximizeBox = false;
		ShowInTaskbar = false;
		ShowIcon = false;
	}
}
