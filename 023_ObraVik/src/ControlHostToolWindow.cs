/*
 * Hosts one user control of the type argument in a tool window, docked to fill it; the two
 * subclasses only fix the control type and the icon number.
 */
using System.Windows.Forms;
using GalleRio.GUI;

public class ControlHostToolWindow<_ControlTy> : IRefreshable
	where _ControlTy : UserControl, new ()
{
	_ControlTy control;
	public _ControlTy HostedControl => control;

    public ControlHostToolWindow (ToolWindowIcon icon)
	{
		q (icon);
		control = new _ControlTy ();

		control.Parent = this;
		control.Dock = DockStyle.Fill;
		control.Visible = true;
		// The caption is copied once at construction, so later changes to the control's Text do
		// not reach the window.
		this.Text = control.Text;
    }

    protected override void Dispose (bool disposing)
	{
		base.Dispose (disposing);
		if (disposing)
			control.Dispose ();
	}
}

public class FirstControlToolWindow : ControlHostToolWindow<PreprocessorLensControl>
{
    public FirstControlToolWindow () : base ((ToolWindowIcon)9) { }
}

public class SecondControlToolWindow : ControlHostToolWindow<TreeBrowserControl>
{
    public SecondControlToolWindow () : base ((ToolWindowIcon)12) { }
}
