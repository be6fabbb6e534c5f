using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.VisualStudio.Shell.Interop;
using GalleRio.GUI;
using ObraVik.VSPackage;

/// <summary>
/// Hosts one tool window of type _WindowClass and optionally its menu command. The window is
/// fetched lazily from the package; _State tracks whether the host considers it shown (Active) or
/// hidden (Hidden).
/// </summary>
internal class ToolWindowHost<_ControlClass, _WindowClass> : ILifecycleListener
    where _ControlClass : IToolWindowBase
    where _WindowClass : ToolWindowHost2<_ControlClass>
{
    private readonly ObraVikPackageCommon _Package;
    private ToolWindowCommand _Command;
    private SynchronizationContext _Context;
    private _WindowClass _Window;
    private ToolWindowState _State;

    public event CommandHandler CommandQueried;
    public event ThreadStart Initialized;

    /// <summary>
    /// The command starts unavailable and is only enabled once ShowToolWindow succeeds. It is added
    /// to the package's menu through the CreateNormalCommands event.
    /// </summary>
    public ToolWindowHost(SynchronizationContext context, ObraVikPackageCommon package, WindowEvent commandId, bool useAlternateGuid = false)
        : this(context, package)
    {
        _Command = new ToolWindowCommand(ShowViaMenuCommand, package, commandId, useAlternateGuid);
        _Command.Available = false;
        package.CreateNormalCommands += new ObraVikPackageCommon.MenuCommandsCreator<SettingsMenuCommand>(OnCreateNormalCommands);
    }

    /// <summary>
    /// Without a command id no menu command is created, so _Command stays null and
    /// SetCommandAvailable does nothing.
    /// </summary>
    public ToolWindowHost(SynchronizationContext context, ObraVikPackageCommon package)
    {
        _Package = package;
        _Context = context;
    }

    /// <summary>
    /// Returns false when the window or its control cannot be obtained, when the control is
    /// disabled (the host is then stopped), or when the action throws. The action runs
    /// synchronously on the captured context.
    /// </summary>
    public bool ShowToolWindow(ControlAction action = null, bool forceShow = false)
    {
        if (_Window == null)
            _Window = _Package.GetToolWindow<_WindowClass>(true);
        if (_Window == null)
            return false;

        // The frame is only shown explicitly when the window asks for deferred visibility or the
        // caller forces it.
        if (_Window.DeferredVisibility || forceShow)
            ((IVsWindowFrame)_Window.Frame).Show();

        _ControlClass control = _Window.Control;
        if (control == null)
            return false;

        // The state is set to Active before the enabled check so that Stop below sees a non-Hidden
        // state and actually hides the frame.
        _State = ToolWindowState.Active;
        if (!control.IsEnabled)
        {
            Stop();
            return false;
        }

        control.OnToolWindowActivating();
        if (action != null)
        {
            try
            {
                _Context.Send(state => action(control), null);
            }
            catch
            {
                return false;
            }
        }

        // The command is enabled asynchronously through the context, so the caller does not wait
        // on the context's thread.
        _Context.Post(SetCommandAvailable, true);
        return true;
    }

    /// <summary>
    /// Runs the action on the calling thread, not through the context. Nothing happens if the
    /// window or control does not exist yet, and exceptions are swallowed.
    /// </summary>
    public void InvokeOnControl(ControlAction action)
    {
        _WindowClass window = _Window;
        if (window == null)
            return;

        _ControlClass control = window.Control;
        if (control == null)
            return;

        try
        {
            action(control);
        }
        catch
        {
        }
    }

    private void SetCommandAvailable(object available)
    {
        if (_Command != null)
            _Command.Available = (bool)available;
    }

    /// <summary>
    /// Idempotent: once the state is Hidden, repeated calls do nothing. The window is created if it
    /// is missing, because the frame must be hidden.
    /// </summary>
    public void Stop()
    {
        if (_Window == null)
            _Window = _Package.GetToolWindow<_WindowClass>(true);

        if (_State != ToolWindowState.Hidden)
        {
            _State = ToolWindowState.Hidden;
            _Context.Post(SetCommandAvailable, false);

            if (_Window.Control != null)
                _Window.Control.OnWindowDisablingFromArbitraryThread();

            IVsWindowFrame frame = _Window.Frame as IVsWindowFrame;
            if (frame == null)
                return;

            // ResetVisibility runs only after the frame is hidden. If the frame is missing, the
            // method returns before that.
            frame.Hide();
            _Window.ResetVisibility();
        }
    }

    private void ShowViaMenuCommand()
    {
        if (_Window == null)
            _Window = _Package.GetToolWindow<_WindowClass>(true);

        _WindowClass window = _Window;
        if (window == null)
            return;

        // This exception goes back to the menu command invocation, so the user sees it as the
        // command's error.
        if (!window.Control.IsEnabled)
            throw new Exception("Your edition of ObraVik does not support this feature");

        IVsWindowFrame frame = window.Frame as IVsWindowFrame;
        if (frame == null)
            return;

        frame.Show();
        window.Control.OnShownViaMenuCommand();
        _State = ToolWindowState.Active;
    }

    public bool IsActive
    {
        get { return _State == ToolWindowState.Active; }
    }

    /// <summary>
    /// Passing false to GetToolWindow does not create a missing window here. The result is true
    /// only when a CommandQueried subscriber returns true.
    /// </summary>
    public bool Evaluate(EngineCore engine, ContextInfo context, DebugSession session)
    {
        _WindowClass window = _Window;
        if (window == null)
            window = _Package.GetToolWindow<_WindowClass>(false);

        if (window != null)
            window.SetLoadStatus(false);

        CommandHandler handler = CommandQueried;
        if (handler != null && handler(engine, context, session))
            return true;

        return false;
    }

    public void Start()
    {
        _WindowClass window = _Package.GetToolWindow<_WindowClass>(false);
        if (window == null)
            return;

        window.SetLoadStatus(true);
    }

    /// <summary>
    /// Despite its name, this disables the command. ResumeCommand re-enables it.
    /// </summary>
    public void Resume()
    {
        _Context.Post(SetCommandAvailable, false);
    }

    public void ResumeCommand()
    {
        _Context.Post(SetCommandAvailable, true);
    }

    /// <summary>
    /// Unlike Stop, this leaves the state and frame as they are.
    /// </summary>
    public void Suspend()
    {
        _WindowClass window = _Window;
        if (window != null)
            window.Control.OnWindowDisablingFromArbitraryThread();
    }

    public _ControlClass GetControl()
    {
        _WindowClass window = _Window;
        if (window == null)
            return default(_ControlClass);

        return window.Control;
    }

    private void OnCreateNormalCommands(ObraVikPackageCommon package, List<SettingsMenuCommand> commands)
    {
        commands.Add(_Command);
    }

    private class ToolWindowCommand : SettingsMenuCommand
    {
        private ThreadStart _Handler;

        /// <summary>
        /// The alternate flag selects which of the two command-set GUIDs the command id belongs to.
        /// </summary>
        public ToolWindowCommand(ThreadStart handler, ObraVikPackageCommon package, WindowEvent commandId, bool useAlternateGuid)
            : base(package, commandId, useAlternateGuid ? "{F1536EF8-92EC-443C-9ED7-FDADF150DA82}" : "{ADFC4E61-0397-11D1-9F4E-00A0C911004F}")
        {
            _Handler = handler;
        }

        public override void RaiseInvoked()
        {
            if (_Handler != null)
                _Handler();
        }
    }

    private enum ToolWindowState
    {
        Initial = 0,
        Active = 1,
        Hidden = 2,
    }

    public delegate void ControlAction(_ControlClass control);

    public delegate bool CommandHandler(EngineCore engine, ContextInfo context, DebugSession session);
}
