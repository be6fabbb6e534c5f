using System.Windows.Forms;
using GalleRio.GUI;

/// <summary>
/// Base of the WinForms tool-window contents (the controls that AutoCreatedToolWindow creates and
/// ToolWindowHost2 shows). It gives the pane the icon set with q and the control's own Text; the
/// tool-window events do nothing unless a control overrides them.
/// </summary>
public class IRefreshable : UserControl, IToolWindowBase
{
    ToolWindowIcon _Icon;

    /// <summary>
    /// Sets the icon the pane takes from IconIndex; called from the constructors, before the pane
    /// reads it.
    /// </summary>
    protected void q(ToolWindowIcon icon)
    {
        _Icon = icon;
    }

    public ToolWindowIcon IconIndex
    {
        get { return _Icon; }
    }

    /// <summary>
    /// False when the edition does not support the window's feature: the host then hides the window
    /// and its menu command reports it.
    /// </summary>
    public virtual bool IsEnabled
    {
        get { return true; }
    }

    public virtual bool VisibleTabToolWindow
    {
        get { return true; }
    }

    public virtual void OnToolWindowActivating()
    {
    }

    public virtual void OnWindowDisablingFromArbitraryThread()
    {
    }

    public virtual void OnShownViaMenuCommand()
    {
    }

    /// <summary>
    /// WinForms contents have no WPF element: the pane hosts the control's handle.
    /// </summary>
    public object GetFrameworkElement()
    {
        return null;
    }

    public virtual void OnToolWindowClosed()
    {
    }

    public virtual void OnToolWindowVisibilityChanged(bool isVisible)
    {
    }

    public virtual void SetLoadInProgressStatus(bool loadInProgress)
    {
    }
}
