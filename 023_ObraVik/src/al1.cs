/*
 * Hosts a tool control inside a Visual Studio tool window pane and tracks its visibility
 * separately for design and debug mode. ToolWindowHost2 accepts a control that is either a
 * WinForms window or exposes a WPF FrameworkElement. It mirrors the control's text into the pane
 * caption and, on frame notifications, tells the control about visibility and records whether the
 * window should be restored later. ToolWindowAdapter wraps a WPF element to meet IToolWindowBase
 * and forwards optional calls to IWpfToolWindow. FrameworkToolWindow and AutoCreatedToolWindow
 * supply the control through their constructors.
 */
using System;
using System.Windows.Forms;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using GalleRio.GUI;
using Microsoft.VisualStudio.OLE.Interop;
using System.Windows;

public class ToolWindowHost2<_ControlClass> : ToolWindowPane, IVsWindowFrameNotify, IVsWindowFrameNotify2 where _ControlClass : IToolWindowBase
{
    readonly System.Windows.Forms.IWin32Window _UIElement;
    public readonly _ControlClass Control;

    /// <summary>
    /// Both flags start true, and each mode has its own, so hiding a window while debugging leaves
    /// the design-mode flag unchanged.
    /// </summary>
    private bool _NeedRestoreOnIdle_Debug = true;
    private bool _NeedRestoreOnIdle_Clean = true;
    private __FRAMESHOW _CurrentShowState_Debug;
    private __FRAMESHOW _CurrentShowState_Clean;

    protected ToolWindowHost2(_ControlClass control)
        : base(null)
    {
        Control = control;
        Caption = Control.Text;
        Control.TextChanged += _ToolControl_TextChanged;
        // A WinForms control is exposed through Window. When the control also yields a
        // FrameworkElement, that element becomes Content and _UIElement is cleared so the pane
        // shows the WPF content. When it is neither, Window is null.
        _UIElement = control as System.Windows.Forms.IWin32Window;
        System.Windows.FrameworkElement element = control.GetFrameworkElement() as System.Windows.FrameworkElement;
        if (element != null)
        {
            Content = element;
            _UIElement = null;
        }

        // The pane icon comes from bitmap resource 300 at the index given by the control's icon.
        this.BitmapResourceID = 300;
        this.BitmapIndex = (int)Control.IconIndex;  
    }

    public void SetLoadStatus(bool waiting)
    {
        _ControlClass toolControl = Control;
        toolControl.SetLoadInProgressStatus(waiting);
    }

    void _ToolControl_TextChanged(object sender, EventArgs e)
    {
        Caption = ((System.Windows.Forms.Control)sender).Text;
    }

    private IVsDebugger _DebuggerService;

    /// <summary>
    /// The debugger service is fetched here, so before Initialize _IsDebugMode is false and the
    /// design-mode slots are used.
    /// </summary>
    protected override void Initialize()
    {
        base.Initialize();
        _DebuggerService = GetService(typeof(SVsShellDebugger)) as IVsDebugger;
    }

    public override System.Windows.Forms.IWin32Window Window
    {
        get
        {
            return _UIElement;
        }
    }

    #region OnSate management

    public override void OnToolWindowCreated()
    {
        base.OnToolWindowCreated();
    }

    /// <summary>
    /// Reads and writes the flag for the current debugger mode, which is queried on every access.
    /// </summary>
    public bool DeferredVisibility
    {
        get 
        {
            return _IsDebugMode ? _NeedRestoreOnIdle_Debug : _NeedRestoreOnIdle_Clean;
        }
        private set 
        {
            if(_IsDebugMode)
                _NeedRestoreOnIdle_Debug = value;
            else
                _NeedRestoreOnIdle_Clean = value;
        }
    }

    private __FRAMESHOW CurrentShowState
    {
        get
        {
            return _IsDebugMode ? _CurrentShowState_Debug : _CurrentShowState_Clean;
        }
        set
        {
            if (_IsDebugMode)
                _CurrentShowState_Debug = value;
            else
                _CurrentShowState_Clean = value;
        }
    }

    public int OnDockableChange(int fDockable)
    {
        return 0;
    }

    public int OnMove()
    {
        return 0;
    }


    private bool _IsDebugMode
    {
        get
        {
            // Without a debugger service every state is stored in the design-mode slots.
            if (_DebuggerService == null)
                return false;

            DBGMODE[] info = new DBGMODE[1];
            _DebuggerService.GetMode(info);
            // Any mode other than design, such as running or break, counts as debug mode.
            return info[0] != DBGMODE.DBGMODE_Design;
        }
    }

    /// <summary>
    /// Holds the last value passed to OnShow, which the next call compares against.
    /// </summary>
    public __FRAMESHOW FrameShow
    {
        get
        {
            return _CurrentShowState_Debug;
        }
        set
        {
            _CurrentShowState_Debug = value;
        }
    }

    /// <summary>
    /// Shown or tab-activated clears the deferred flag and reports visible. Closed, hidden or
    /// tab-deactivated reports hidden, and sets the deferred flag only when fShow is 0 and the
    /// previous state was WinShown. Other values only update FrameShow. Example: WinShown followed
    /// by 0 sets the flag, while TabDeactivated followed by 0 does not. Always returns 0.
    /// </summary>
    public virtual int OnShow(int fShow)
    {
        __FRAMESHOW show = (__FRAMESHOW)fShow;
        switch (show)
        {
            case __FRAMESHOW.FRAMESHOW_WinShown:
            case __FRAMESHOW.FRAMESHOW_TabActivated:
                DeferredVisibility = false;
                Control?.OnToolWindowVisibilityChanged(true);
                break;

            case __FRAMESHOW.FRAMESHOW_WinClosed:
            case __FRAMESHOW.FRAMESHOW_WinHidden:
            case __FRAMESHOW.FRAMESHOW_TabDeactivated:
                Control?.OnToolWindowVisibilityChanged(false);
                if (fShow == 0 && FrameShow == __FRAMESHOW.FRAMESHOW_WinShown)
                    DeferredVisibility = true;
                break;
        }

        // Stored after the switch so the check above sees the previous state rather than this one.
        FrameShow = (__FRAMESHOW)fShow;
        return 0;
    }

    public void ResetVisibility()
    {
        DeferredVisibility = true;
    }

    public int OnSize()
    {
        return 0;
    }

    public int OnClose(ref uint pgrfSaveOptions)
    {
        // Closing marks the window for restoration and notifies the control; the save options are
        // left unchanged.
        DeferredVisibility = true;
        Control?.OnToolWindowClosed();
        return 0;
    }

#endregion
}

/// <summary>
/// The control type must have a parameterless constructor, because the base receives a newly built
/// instance.
/// </summary>
public class AutoCreatedToolWindow<_ControlClass> : ToolWindowHost2<_ControlClass> where _ControlClass : IRefreshable, new()
{
    public AutoCreatedToolWindow() : base(new _ControlClass()) { }
}

public class FrameworkToolWindow<_ControlClass> : ToolWindowHost2<ToolWindowAdapter<_ControlClass>> where _ControlClass : System.Windows.FrameworkElement
{        
    public FrameworkToolWindow(_ControlClass uiControl, ToolWindowIcon toolWindowIcon, string toolWindowName) : 
        base(new ToolWindowAdapter<_ControlClass>(uiControl, toolWindowIcon, toolWindowName))
    {
    }
}

/// <summary>
/// Adapts a WPF element to IToolWindowBase. Subscribing to IToolWindowBase.TextChanged subscribes
/// to CaptionChanged, so setting Caption raises the host's text-changed handler. IsEnabled comes
/// from the element, and the icon is fixed at construction.
/// </summary>
public class ToolWindowAdapter<_Control> : IToolWindowBase where _Control : System.Windows.FrameworkElement
{
    public readonly _Control Control;
    private ToolWindowIcon _ToolWindowIcon;
    private string _ToolWindowName;

    public ToolWindowAdapter(_Control control, ToolWindowIcon toolWindowIcon, string toolWindowName)
    {
        Icon = toolWindowIcon;
        // Setting Caption here raises CaptionChanged before anyone has subscribed; the
        // null-conditional invoke makes that a no-op.
        Caption = toolWindowName;
        Control = control;
    }

    public event EventHandler CaptionChanged;

    public bool AllowsDocking
    {
        get
        {
            return true;
        }
    }

    public string Caption
    {
        get
        {
            return _ToolWindowName;
        }
        set
        {
            _ToolWindowName = value;
            CaptionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public ToolWindowIcon Icon
    {
        get
        {
            return _ToolWindowIcon;
        }
        private set
        {
            _ToolWindowIcon = value;
        }
    }

    string IToolWindowBase.Text
    {
        get
        {
            return Caption;
        }
    }

    event EventHandler IToolWindowBase.TextChanged
    {
        add
        {
            CaptionChanged += value;
        }
        remove
        {
            CaptionChanged -= value;
        }
    }

    bool IToolWindowBase.IsEnabled
    {
        get
        {
            return Control.IsEnabled;
        }
    }

    ToolWindowIcon IToolWindowBase.IconIndex
    {
        get
        {
            return Icon;
        }
    }

    bool IToolWindowBase.VisibleTabToolWindow
    {
        get
        {
            return AllowsDocking;
        }
    }

    public object GetFrameworkElement()
    {
        return Control;
    }

    /// <summary>
    /// This and the other forwarding members do nothing when the element does not implement
    /// IWpfToolWindow.
    /// </summary>
    public void OnShownViaMenuCommand()
    {
        (Control as IWpfToolWindow)?.OnShownViaMenuCommand();
    }

    public void OnToolWindowActivating()
    {
        (Control as IWpfToolWindow)?.OnToolWindowActivating();
    }

    public void OnWindowDisablingFromArbitraryThread()
    {
        (Control as IWpfToolWindow)?.OnWindowDisablingFromArbitraryThread();
    }

    /// <summary>
    /// Close and visibility notifications are accepted and ignored by the adapter.
    /// </summary>
    public void OnToolWindowClosed()
    {
    }

    public void OnToolWindowVisibilityChanged(bool visible)
    {
    }

    public void SetLoadInProgressStatus(bool waiting)
    {
        (Control as IWpfToolWindow)?.SetLoadInProgressStatus(waiting);
    }
}
