using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using BSPEngine;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using ObraVik;
using ObraVik.Add_In;
using ObraVik.Add_In.Tool_Windows.WPF;
using ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch;
using ObraVik.Backend.Subsystems.Build;
using ObraVik.Backend.Subsystems.Debugging;
using ObraVik.Backend.Subsystems.Project;
using ObraVik.VSPackage;
using ObraVik.Wizard.Pages;
using VSVersionAdapter;

internal partial class ObraVikAddIn : AddInBase
{
    ToolWindowHost<ProgramConsoleControl, ProgramConsoleToolWindow> _ProgramCTWFactory;
    ToolWindowHost<ProgramConsoleControl, GDBServerConsoleToolWindow> _GDBServerCTWFactory;
    ToolWindowHost<ProgramConsoleControl, VirtualGDBOutputToolWindow> _ObraVikOutputCTWFactory;
    // The hosts of the WPF windows are kept untyped: the add-in's class, and the debug engine's calls into it, then
    // load where WPF does not (the engine runs without Visual Studio); only the code of these windows needs WPF.
    ToolWindowHost<ToolWindowAdapter<GDBSessionToolControl>, GDBSessionToolWindow> _GDBSessionTWFactory { get => (ToolWindowHost<ToolWindowAdapter<GDBSessionToolControl>, GDBSessionToolWindow>)_WpfWindowHosts[0]; set => _WpfWindowHosts[0] = value; }
    ToolWindowHost<SshChannelControl, SSHChannelToolWindow> _SSHChannelTWFactory;
    ToolWindowHost<ToolWindowAdapter<DiagnosticsToolControl>, DiagnosticsToolWindow> _DiagnosticsTWFactory { get => (ToolWindowHost<ToolWindowAdapter<DiagnosticsToolControl>, DiagnosticsToolWindow>)_WpfWindowHosts[1]; set => _WpfWindowHosts[1] = value; }
    ToolWindowHost<EmbeddedRegisterControl, EmbeddedRegistersToolWindow> _EmbeddedRegistersTWFactory;
    ToolWindowHost<LogCatControl, LogCatToolWindow> _LogCatTWFactory;
    ToolWindowHost<AndroidFileManagerControl, AndroidFileManagerToolWindow> _AndroidFileManagerTWFactory;
    ToolWindowHost<RawTerminalControl, RawTerminalToolWindow> _RawTerminalTWFactory;
    ToolWindowHost<MemoryExplorerControl, MemoryExplorerToolWindow> _MemoryExplorerTWFactory;
    ToolWindowHost<ProfilingReportsControl, ProfilingReportsToolWindow> _ProfilingReportsTWFactory;
    ToolWindowHost<LiveVariablesControl, LiveVariablesToolWindow> _LiveVariablesTWFactory;
    ToolWindowHost<VisualWatchControl, VisualWatchToolWindow> _VisualWatchTWFactory;
    ToolWindowHost<ProfilerControl, ProfilerToolWindow> _ProfilerTWFactory;
    ToolWindowHost<ToolWindowAdapter<RealTimeWatchToolControl>, RealTimeWatchToolWindow> _RealTimeWatchTWFactory { get => (ToolWindowHost<ToolWindowAdapter<RealTimeWatchToolControl>, RealTimeWatchToolWindow>)_WpfWindowHosts[2]; set => _WpfWindowHosts[2] = value; }
    ToolWindowHost<CppEngineToolWindow, CppEngineStatusToolWindow> _EngineStatusTWFactory;
    ToolWindowHost<ToolWindowAdapter<AlviVia.SymbolFindResultsWPFControl>, FindSymbolResultsToolWindow> _FindSymbolResultsTWFactory { get => (ToolWindowHost<ToolWindowAdapter<AlviVia.SymbolFindResultsWPFControl>, FindSymbolResultsToolWindow>)_WpfWindowHosts[3]; set => _WpfWindowHosts[3] = value; }
    readonly object[] _WpfWindowHosts = new object[4];
    ToolWindowHost<FirstControlToolWindow, PreprocessorLensToolWindow> _PreprocessorLensTWFactory;
    ToolWindowHost<SecondControlToolWindow, TreeBrowserToolWindow> _TreeBrowserTWFactory;
    List<ILifecycleListener> _LifecycleListeners;
    SettingsMenuCommand _viewLogCommand;

    private const string LauncherOutputPaneId = "6F356DF9-4E17-4144-BAF6-55B79A50F117";
    private const string ProgramOutputPaneId = "E71A099F-655D-41AB-B052-7B7030935CFA";
    private const string CustomActionsOutputPaneId = "946793FC-9735-4CCB-BE80-8D979DFB9BB3";

    private IVsOutputWindowPane _LauncherOutput;
    private IVsOutputWindowPane _ProgramOutput;
    private IVsOutputWindowPane _CustomActionsOutput;

    static ObraVikAddIn Instance;

    SynchronizationContext _MainThread;
    string _LastLaunchCmdLine;
    System.Windows.Forms.Timer _EnableProjectsTimer;
    IDisposable _PipeServer;
    bool _ReopenProgramConsole;
    bool _ReopenServerConsole;
    static bool _IsReloadingCache;

    public EventHandler startupWarningHandler;
    InlineBuilder _InlineBuilder;
    DebuggerEvents _DebugEvents;
    LaunchPatchCallback _Resolver;
    readonly IVsStatusbar _StatusBar = (IVsStatusbar)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(IVsStatusbar));
    bool _InOnAddInReady;
    SolutionEventListener _SolutionEvents;
    public static bool isDebugSuppressed;
    AddLiveVariableCmd _AddLiveVariableCommand;
    AddVisualWatch _AddVisualWatchCommand;
    GalleRio.IBackgroundMemoryAccessor _MemoryAccessor;
    static bool _ShutdownRequested;

    [DllImport("user32.dll", EntryPoint = "SetWindowText")]
    static extern int SetWindowText(IntPtr hWnd, string text);

    [DllImport("HookEngine", EntryPoint = "PatchLauncherMethods3", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    static extern int PatchLauncherMethods3([MarshalAs(UnmanagedType.IUnknown)] object debugger, LaunchPatchCallback callback, string placeholderExe, [MarshalAs(UnmanagedType.LPStruct)] Guid engineId, [MarshalAs(UnmanagedType.LPStruct)] Guid portSupplierId);

    [DllImport("HookEngine", EntryPoint = "InstallVAXClipboardRingWorkaroundsIfNecessary", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.BStr)]
    static extern string InstallVAXClipboardRingWorkaroundsIfNecessary([MarshalAs(UnmanagedType.IUnknown)] object dte, int flags);

    /// <summary>
    /// Made by the package once the shell is up (ObraVikPackageCommon.DoInitialize): the tool windows and
    /// the commands the package asks for, the bridge the backend reaches the IDE through, and the IDE's
    /// events the add-in follows.
    /// </summary>
    public ObraVikAddIn(DTE dte, ObraVikPackageCommon package) : base(dte, package)
    {
        Instance = this;
        _MainThread = SynchronizationContext.Current;
        _LifecycleListeners = new List<ILifecycleListener>();
        RegisterToolWindows(package);
        AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;

        _DebugEvents = dte.Events.DebuggerEvents;
        _DebugEvents.OnEnterDesignMode += OnDebuggerModeChanged;
        _DebugEvents.OnEnterDesignMode += OnDebuggingStopped;
        Backend = new ProgramHost(this);
        _DTEEvents = dte.Events.DTEEvents;
        _DTEEvents.OnStartupComplete += OnAddInReady;

        var solution = package.GetService<SVsSolution, IVsSolution>();
        if (solution != null)
            _SolutionEvents = new SolutionEventListener(this, solution);
        if (SettingsManager.GetSettings().Common.Debug.EnableLaunchPatcher)
            InstallLaunchHook();
        CheckEnvironmentVariables();
    }

    /// <summary>The bridge between the backend and the IDE (the package hands it out: GetBackend)</summary>
    internal readonly ProgramHost Backend;
    DTEEvents _DTEEvents;
    bool _Initialized;

    /// <summary>The shell has started: the add-in's own start (the package calls InitializeAddIn itself when it starts late)</summary>
    void OnAddInReady()
    {
        _InOnAddInReady = true;
        try
        {
            InitializeAddIn();
        }
        finally
        {
            _InOnAddInReady = false;
        }
    }

    public static bool IsEnabled { get { if (Instance == null) return false; return Instance.IsNativeHookInstalled; } }
    public static bool IsInstanceCreated { get { return Instance != null; } }

    internal static ColorableItemInfo GetColorableItem(string name)
    {
        return FontColorCacheReset.GetColorableItem(Instance.DteObject, Instance.CommonPackage, name);
    }

    /// <summary>
    /// This can be called from any thread; the work is posted to the main thread. A null line means
    /// the program console source ended, so the console host is stopped instead of attached.
    /// </summary>
    public static void PostLogLine(ConsoleSource line)
    {
        Instance._MainThread.Post(state =>
        {
            if (line == null)
            {
                Instance._ProgramCTWFactory.Stop();
                return;
            }

            Instance._ProgramCTWFactory.ShowToolWindow(c => c.Attach(line, null, false), false);
        }, null);
    }

    /// <summary>
    /// Each host copies its text only if its control exists. Logs from windows never opened stay
    /// null in the result.
    /// </summary>
    public static DebugLogContext CaptureSessionLogs()
    {
        if (Instance == null)
            return null;

        var logs = new DebugLogContext();
        Instance.CaptureCommandLog(logs);
        Instance._GDBServerCTWFactory.InvokeOnControl(c => logs.GdbServerOutput = c.GetText());
        Instance._ProgramCTWFactory.InvokeOnControl(c => logs.ProgramOutput = c.GetText());
        return logs;
    }

    internal static void ForwardGdbLine(DebugProcess process, LogDirection direction, LogType kind, string line, object tag, DateTime timestamp)
    {
        // Forwarded lines come from worker threads. The control method is named for that case, and
        // nothing happens when the add-in instance is gone.
        Instance?.ShowGdbLine(kind, direction, line, tag, timestamp);
    }

    // What the session window shows of the debug engine's session (instance members: see _WpfWindowHosts).
    void CaptureCommandLog(DebugLogContext logs) => _GDBSessionTWFactory.InvokeOnControl(c => logs.CommandLog = c.Control.ExportContents());
    void ShowGdbLine(LogType kind, LogDirection direction, string line, object tag, DateTime timestamp) => _GDBSessionTWFactory.InvokeOnControl(c => c.Control.HandleGDBLineFromWorkerThread(kind, direction, line, tag, timestamp));
    void ShowSessionStarting() => _GDBSessionTWFactory.ShowToolWindow(c => c.Control.OnSessionStarting(), true);
    void ShowSessionStarted(DebugSession session) => _GDBSessionTWFactory.ShowToolWindow(c => c.Control.OnSessionStarted(new SessionWrapper(session)), false);

    /// <summary>
    /// Requests for these two assembly names are answered with the assembly containing AboutWindow.
    /// Every other name is left to the default resolver.
    /// </summary>
    private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
    {
        if ((args.Name?.StartsWith("LanlaLix,") ?? false) || (args.Name?.StartsWith("ObraVikProjectHelpers,") ?? false))
            return typeof(AboutWindow).Assembly;
        return null;
    }

    /// <summary>
    /// On a debugger mode change, every listener is stopped unless debugging is suppressed. An
    /// exception from one listener is swallowed so the rest still get stopped.
    /// </summary>
    private void OnDebuggerModeChanged(dbgEventReason reason)
    {
        if (!isDebugSuppressed)
            foreach (var listener in _LifecycleListeners)
                try
                {
                    listener.Stop();
                }
                catch
                {
                }
    }

    /// <summary>
    /// Every tool window host is created before any factory or query handler is wired. The
    /// CommandQueried handlers below look up these fields when a session attaches.
    /// </summary>
    private void RegisterToolWindows(ObraVikPackageCommon package)
    {
        package.CreateNormalCommands += RegisterNormalCommands;
        package.CreateContextCommands += RegisterContextCommands;
        package.CreateComboCommands += RegisterComboCommands;
        package.CreateDropDownComboWithButtonCommands += RegisterDropDownCommands;

        // The boolean passed to the host differs per window. The three-argument form leaves that
        // choice to the host's default.
        _ProgramCTWFactory = new ToolWindowHost<ProgramConsoleControl, ProgramConsoleToolWindow>(_MainThread, package, WindowEvent.Event260, true);
        _GDBServerCTWFactory = new ToolWindowHost<ProgramConsoleControl, GDBServerConsoleToolWindow>(_MainThread, package, WindowEvent.Event279, true);
        _ObraVikOutputCTWFactory = new ToolWindowHost<ProgramConsoleControl, VirtualGDBOutputToolWindow>(_MainThread, package, WindowEvent.Event301, true);
        _GDBSessionTWFactory = new ToolWindowHost<ToolWindowAdapter<GDBSessionToolControl>, GDBSessionToolWindow>(_MainThread, package, WindowEvent.Event259, false);
        _DiagnosticsTWFactory = new ToolWindowHost<ToolWindowAdapter<DiagnosticsToolControl>, DiagnosticsToolWindow>(_MainThread, package);
        _EmbeddedRegistersTWFactory = new ToolWindowHost<EmbeddedRegisterControl, EmbeddedRegistersToolWindow>(_MainThread, package, WindowEvent.Event262, false);
        _LogCatTWFactory = new ToolWindowHost<LogCatControl, LogCatToolWindow>(_MainThread, package);
        _AndroidFileManagerTWFactory = new ToolWindowHost<AndroidFileManagerControl, AndroidFileManagerToolWindow>(_MainThread, package);
        _RawTerminalTWFactory = new ToolWindowHost<RawTerminalControl, RawTerminalToolWindow>(_MainThread, package, WindowEvent.Event263, true);
        _MemoryExplorerTWFactory = new ToolWindowHost<MemoryExplorerControl, MemoryExplorerToolWindow>(_MainThread, package, WindowEvent.Event265, true);
        _ProfilingReportsTWFactory = new ToolWindowHost<ProfilingReportsControl, ProfilingReportsToolWindow>(_MainThread, package, WindowEvent.Event293, true);
        _LiveVariablesTWFactory = new ToolWindowHost<LiveVariablesControl, LiveVariablesToolWindow>(_MainThread, package, WindowEvent.Event289, true);
        _VisualWatchTWFactory = new ToolWindowHost<VisualWatchControl, VisualWatchToolWindow>(_MainThread, package, WindowEvent.Event290, true);
        _ProfilerTWFactory = new ToolWindowHost<ProfilerControl, ProfilerToolWindow>(_MainThread, package);
        _RealTimeWatchTWFactory = new ToolWindowHost<ToolWindowAdapter<RealTimeWatchToolControl>, RealTimeWatchToolWindow>(_MainThread, package, WindowEvent.Event299, false);
        _SSHChannelTWFactory = new ToolWindowHost<SshChannelControl, SSHChannelToolWindow>(_MainThread, package, WindowEvent.Event276, false);
        _EngineStatusTWFactory = new ToolWindowHost<CppEngineToolWindow, CppEngineStatusToolWindow>(_MainThread, package);
        _FindSymbolResultsTWFactory = new ToolWindowHost<ToolWindowAdapter<AlviVia.SymbolFindResultsWPFControl>, FindSymbolResultsToolWindow>(_MainThread, package);
        _PreprocessorLensTWFactory = new ToolWindowHost<FirstControlToolWindow, PreprocessorLensToolWindow>(_MainThread, package);
        _TreeBrowserTWFactory = new ToolWindowHost<SecondControlToolWindow, TreeBrowserToolWindow>(_MainThread, package);

        var symbolResults = CommonPackage.GetCppLanguageServiceInstance()?.Bindings;
        if (symbolResults != null)
            symbolResults.ControlFactory = CreateSymbolResultsControl;

        PreprocessorLensControl.Factory = CreatePreprocessorLens;
        TreeBrowserControl.Factory = CreateTreeBrowser;

        // Registration order here is the order AttachSession evaluates and stops the listeners.
        _GDBSessionTWFactory.CommandQueried += OnGdbSessionQueried;
        _LifecycleListeners.Add(_GDBSessionTWFactory);
        _LogCatTWFactory.CommandQueried += OnLogCatQueried;
        _LifecycleListeners.Add(_LogCatTWFactory);
        _EmbeddedRegistersTWFactory.CommandQueried += OnRegistersQueried;
        _LifecycleListeners.Add(_EmbeddedRegistersTWFactory);
        _LiveVariablesTWFactory.CommandQueried += OnLiveVariablesQueried;
        _LifecycleListeners.Add(_LiveVariablesTWFactory);
        _VisualWatchTWFactory.CommandQueried += OnVisualWatchQueried;
        _LifecycleListeners.Add(_VisualWatchTWFactory);
        _RealTimeWatchTWFactory.CommandQueried += OnRealTimeWatchQueried;
        _LifecycleListeners.Add(_RealTimeWatchTWFactory);
        _RawTerminalTWFactory.CommandQueried += OnRawTerminalQueried;
        _LifecycleListeners.Add(_RawTerminalTWFactory);
        _ProfilerTWFactory.CommandQueried += OnProfilerQueried;
        _LifecycleListeners.Add(_ProfilerTWFactory);
        _SSHChannelTWFactory.CommandQueried += OnSshChannelQueried;
        _LifecycleListeners.Add(_SSHChannelTWFactory);

        // One delegate is shared by the program and server consoles. Their clear action empties
        // and activates the Program output pane.
        ThreadStart clearProgramOutput = ClearProgramOutput;

        _ProgramCTWFactory.CommandQueried += (engine, context, session) =>
        {
            if (session != null && session.GetProgramOutput() != null)
            {
                _ProgramCTWFactory.ShowToolWindow(c => c.Attach(session.GetProgramOutput(), clearProgramOutput, false), false);
                return true;
            }
            return false;
        };
        _LifecycleListeners.Add(_ProgramCTWFactory);

        // Unlike the program console handler, this one dereferences session without a null check,
        // so it relies on being queried with a session.
        _GDBServerCTWFactory.CommandQueried += (engine, context, session) =>
        {
            if (session.GetStartInfo() != null && session.GetStartInfo().Output != null)
            {
                _GDBServerCTWFactory.ShowToolWindow(c => c.Attach(session.GetStartInfo().Output, clearProgramOutput, false), false);
                return true;
            }
            return false;
        };
        _LifecycleListeners.Add(_GDBServerCTWFactory);

        _ObraVikOutputCTWFactory.CommandQueried += OnVirtualOutputQueried;
        _LifecycleListeners.Add(_ObraVikOutputCTWFactory);
    }

    /// <summary>
    /// The test host retitles the IDE main window. It uses the WPF window through private
    /// reflection for version 10 and later, and SetWindowText on the HWND before that. Any failure
    /// is ignored.
    /// </summary>
    private void OnTestHostTick(object sender, EventArgs e)
    {
        try
        {
            Window mainWindow = DteObject.MainWindow;
            string version = DteObject.Version;
            // Only the major part of the version string is parsed. For example, "10.0" becomes 10.
            int idx = version.IndexOf('.');
            if (idx != -1)
                version = version.Substring(0, idx);

            if (int.Parse(version) >= 10)
            {
                object impl = mainWindow.GetType().GetField("_impl", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(mainWindow);
                object wpfWindow = impl.GetType().GetProperty("Window", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(impl, new object[0]);
                wpfWindow.GetType().GetProperty("Title").SetValue(wpfWindow, "Microsoft Visual Studio - Dravidor Test Host", new object[0]);
            }
            else
                SetWindowText((IntPtr)mainWindow.HWnd, "Microsoft Visual Studio - Dravidor Test Host");

            // In design mode, a GDB session window left visible is hidden.
            if (DteObject.Debugger.CurrentMode == dbgDebugMode.dbgDesignMode)
            {
                Window sessionWindow = DteObject.Windows.Item("{" + typeof(GDBSessionToolWindow).GUID + "}");
                if (sessionWindow != null && sessionWindow.Visible)
                    sessionWindow.Visible = false;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The progress presenter is deactivated, suppression is cleared, and consoles are reopened
    /// only if AttachSession flagged them. The flags are then reset so the next session starts
    /// clean.
    /// </summary>
    private void OnDebuggingStopped(dbgEventReason reason)
    {
        var sessionControl = _GDBSessionTWFactory.GetControl();
        if (sessionControl != null)
            sessionControl.Control.ProgressPresenter.Deactivate();

        isDebugSuppressed = false;

        if (_ReopenProgramConsole)
            _ProgramCTWFactory.ShowToolWindow(null, false);
        if (_ReopenServerConsole)
            _GDBServerCTWFactory.ShowToolWindow(null, false);

        _ReopenProgramConsole = _ReopenServerConsole = false;
    }

    /// <summary>
    /// The install directory and OBRAVIK_DIR are compared case-insensitively after trailing
    /// backslashes are trimmed. For example, "C:\ObraVik\" matches "c:\obravik". A missing
    /// variable never matches, so the user is asked.
    /// </summary>
    private void CheckEnvironmentVariables()
    {
        string installDir = GetInstallDirectory();
        string envDir = Environment.GetEnvironmentVariable("OBRAVIK_DIR");
        if (envDir != null)
            envDir = envDir.TrimEnd('\\');

        if (StringComparer.InvariantCultureIgnoreCase.Compare(installDir, envDir) != 0 && ErrorReporter.Ask(string.Format("The {0} environment variable is not set correctly. Do you want to set it to {1}?", "OBRAVIK_DIR", installDir)))
        {
            // The variable is written to the user environment only. The running process keeps its
            // old value, hence the restart message.
            Environment.SetEnvironmentVariable("OBRAVIK_DIR", installDir, EnvironmentVariableTarget.User);
            ErrorReporter.ShowMessage("Environment updated. Please restart Visual Studio using Start menu (or re-login to ensure the changes take effect).");
        }

        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LOCALAPPDATA")) && ErrorReporter.Ask("The LOCALAPPDATA environment variable is not set correctly. Do you want to set it to " + Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "?"))
        {
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), EnvironmentVariableTarget.User);
            ErrorReporter.ShowMessage("Environment updated. Please restart Visual Studio using Start menu (or relogin to ensure the changes take effect).");
        }
    }

    /// <summary>
    /// The machine-wide key is read first. If it is absent, the per-user key is opened or created.
    /// Only an integer "Enabled" value that is not 0 turns support on; a missing value or a value
    /// of another type means off.
    /// </summary>
    private static bool IsAndroidSupportEnabled
    {
        get
        {
            string keyPath = "SOFTWARE\\Dravidor\\ObraVik\\Settings\\Android";
            RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath) ?? Registry.CurrentUser.CreateSubKey(keyPath);
            if (key == null)
                return false;
            object value = key.GetValue("Enabled");
            if (!(value is int))
                return false;
            return (int)value != 0;
        }
    }

    /// <summary>
    /// The directory is computed once from the package assembly path and cached in
    /// InstallLocation.Cache for later calls.
    /// </summary>
    private string GetInstallDirectory()
    {
        if (InstallLocation.Cache.Directory == null)
            InstallLocation.Cache.Directory = Path.GetDirectoryName(PackageHost.GetPackagePath());
        return InstallLocation.Cache.Directory;
    }

    /// <summary>
    /// The launch command line is processed only if one was recorded before initialization.
    /// </summary>
    public override void InitializeAddIn()
    {
        if (_Initialized)
            return;
        _Initialized = true;
        base.InitializeAddIn();

        if (_LastLaunchCmdLine != null)
            CommandLineProcessor.Process(_LastLaunchCmdLine);

        ObraVikSettings settings = SettingsManager.GetSettings();
        if (settings.Common.Build.EnableInlineBuilder)
        {
            try
            {
                // A failure to create the inline builder is reported but does not abort the
                // remaining initialization.
                _InlineBuilder = new InlineBuilder(SettingsManager.GetSettings());
            }
            catch (Exception e)
            {
                ErrorReporter.ReportException(e);
            }
        }

        if (settings.Common.Output.EnableVerboseOutput)
            BuildOptions.SetVerboseOutput(true, true);
        if (!settings.Common.Files.BackupMakefiles)
            BuildOptions.SetMakefileBackups(false, true);

        int vsVersion;
        // Output panes are created only when enabled. Each pane field stays null otherwise, and
        // WriteOutput and ApplyOutputPaneState skip null panes.
        if (settings.Common.Output.EnableProgramOutputPane || settings.Common.Output.EnableLauncherOutputPane || settings.Common.Output.EnableCustomActionsOutputPane)
        {
            IVsOutputWindow outputWindow = CommonPackage.VSOutputWindow;
            if (outputWindow != null)
            {
                Guid paneId;
                if (settings.Common.Output.EnableLauncherOutputPane)
                {
                    paneId = new Guid(LauncherOutputPaneId);
                    outputWindow.CreatePane(ref paneId, "ObraVik Launcher Output", 0, 1);
                    outputWindow.GetPane(ref paneId, out _LauncherOutput);
                }
                if (settings.Common.Output.EnableProgramOutputPane)
                {
                    paneId = new Guid(ProgramOutputPaneId);
                    outputWindow.CreatePane(ref paneId, "ObraVik Program Output", 0, 1);
                    outputWindow.GetPane(ref paneId, out _ProgramOutput);
                }
                if (settings.Common.Output.EnableCustomActionsOutputPane)
                {
                    paneId = new Guid(CustomActionsOutputPaneId);
                    outputWindow.CreatePane(ref paneId, "ObraVik Custom Shortcuts Output", 0, 1);
                    outputWindow.GetPane(ref paneId, out _CustomActionsOutput);
                }
            }
        }

        // Android tool paths are filled only for IDE major version 14 or later, and only when
        // Android support is enabled. Paths the user already set are never overwritten.
        if (int.TryParse(StringUtilities.SubstringBefore(DteObject.Version, '.', null), out vsVersion) && vsVersion >= 14 && IsAndroidSupportEnabled)
        {
            try
            {
                bool changed = false;
                if (string.IsNullOrEmpty(settings.Android.Tools.SDKPath))
                {
                    RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Android SDK Tools");
                    string path = key == null ? null : key.GetValue("Path") as string;
                    if (path != null && Directory.Exists(path))
                    {
                        settings.Android.Tools.SDKPath = path;
                        changed = true;
                    }
                }
                if (string.IsNullOrEmpty(settings.Android.Tools.NDKPath))
                {
                    // The NDK and Ant locations are read from the IDE's own per-user configuration
                    // hive, built from its registry root.
                    RegistryKey key = Registry.CurrentUser.OpenSubKey(DteObject.RegistryRoot + "_Config\\setup\\vs\\SecondaryInstaller\\AndroidNDK");
                    string path = key == null ? null : key.GetValue("NDK_HOME") as string;
                    if (path != null && Directory.Exists(path))
                    {
                        settings.Android.Tools.NDKPath = path;
                        changed = true;
                    }
                }
                if (string.IsNullOrEmpty(settings.Android.Tools.ANTPath))
                {
                    RegistryKey key = Registry.CurrentUser.OpenSubKey(DteObject.RegistryRoot + "_Config\\setup\\vs\\SecondaryInstaller\\Ant");
                    string path = key == null ? null : key.GetValue("ANT_HOME") as string;
                    if (path != null && Directory.Exists(path))
                    {
                        settings.Android.Tools.ANTPath = path;
                        changed = true;
                    }
                }
                // JDK detection failures are ignored. In that case changed stays false unless
                // another path was filled.
                if (string.IsNullOrEmpty(settings.Android.Tools.JDKPath))
                {
                    try
                    {
                        settings.Android.Tools.JDKPath = AndroidSettingsWindow.DetectJdkPath();
                        changed = true;
                    }
                    catch
                    {
                    }
                }
                // Settings are saved only when at least one path was detected and exists on disk.
                if (changed)
                    settings.Save();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The parameters are ignored. The call does nothing until an instance exists.
    /// </summary>
    public static void EnsureColorsAndWelcome(int unused1, double unused2, DateTime unused3, FileStream unused4)
    {
        ObraVikAddIn instance = Instance;
        if (instance == null)
            return;
        instance.CommonPackage.EnsureAllFontsAndColorsItemsExist(instance.DteObject);
        instance.CommonPackage.CheckoutFeaturesAndShowWelcomeMessages();
    }

    /// <summary>
    /// Interlocked.Exchange makes sure the builder is taken and disposed at most once, even if
    /// release runs twice. Disposal happens on a separate thread so it does not block release.
    /// </summary>
    protected override void ReleaseResources()
    {
        base.ReleaseResources();
        InlineBuilder builder = Interlocked.Exchange(ref _InlineBuilder, null);
        if (builder != null)
            new System.Threading.Thread(new ThreadStart(builder.Dispose)).Start();

        // Each resource is nulled after disposal so a repeated release does not dispose it again.
        if (_SolutionEvents != null)
        {
            _SolutionEvents.Dispose();
            _SolutionEvents = null;
        }
        if (_PipeServer != null)
        {
            _PipeServer.Dispose();
            _PipeServer = null;
        }
        if (_EnableProjectsTimer != null)
        {
            _EnableProjectsTimer.Dispose();
            _EnableProjectsTimer = null;
        }
    }

    private void InstallLaunchHook()
    {
        try
        {
            var serviceProvider = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)DteObject);
            var debugger = (IVsDebugger)serviceProvider.GetService(typeof(SVsShellDebugger));
            // The delegate is stored in a field so the GC cannot collect it while native code
            // still holds the callback pointer. A local alone would not keep it alive after this
            // method returns.
            _Resolver = ResolveLaunchOptions;
            // The native hook redirects debug launches that use the placeholder executable to this
            // engine and port supplier. It calls ResolveLaunchOptions to get the options XML.
            PatchLauncherMethods3(debugger, _Resolver, "UseStartDebugWithGDBCommand.exe", GDBDebugEngine.engineId, GDBPortSupplier.PortSupplierId);
        }
        catch (Exception e)
        {
            ErrorReporter.ReportException(e);
        }
    }

    /// <summary>
    /// Called from native code through the launch hook. It returns true with optionsXml set when
    /// this package should handle the launch. It returns false to leave the launch to the normal
    /// debugger. It never throws: exceptions are reported and turn into false.
    /// </summary>
    private bool ResolveLaunchOptions(string projectFile, string globalObraVikArgs, out string optionsXml)
    {
        try
        {
            optionsXml = null;

            // While Quick Debug interception is on, the last preset replaces whatever project was
            // being launched, including the MSBuild-supplied arguments.
            if (QuickDebugPreset.InterceptNormalDebugging && QuickDebugPreset.LastUsedPreset != null)
            {
                Logging.Logger.Log("Launching last used Quick Debug preset instead of the current project. Use the Quick Debug window to disable this option.");

                optionsXml = XmlTools.SaveObjectToString(new GDBSessionLaunchOptions()
                {
                    QuickDebugPreset = QuickDebugPreset.LastUsedPreset,
                    PresetFileName = QuickDebugPreset.LastUsedPreset.FileName,
                    ArgsFromMSBuild = globalObraVikArgs
                });

                return true;
            }

            Project prj = null;
            // A .vgdbsettings path resolves to its owning project. Any other non-null path that is
            // not an .exe declines the launch. A null path or an .exe falls through with prj left
            // null, so the launch options fall back to the default project.
            if (projectFile != null && projectFile.EndsWith(".vgdbsettings", StringComparison.InvariantCultureIgnoreCase))
                prj = ProjectResolver.FindProjectBySettingsFile(DteObject, projectFile);
            else if (projectFile != null && !projectFile.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
                return false;

            optionsXml = XmlTools.SaveObjectToString(ObraVikSessionFactory.GetLaunchOptions(this, globalObraVikArgs, prj));
            return true;
        }
        catch (Exception e)
        {
            ErrorReporter.ReportException(e);
            optionsXml = null;
            return false;
        }
    }

    /// <summary>
    /// Returns null rather than throwing, both when there is no project and when the project
    /// adapter cannot be created. The reason is logged.
    /// </summary>
    public string[] GetNatvisFiles(Project project)
    {
        if (project == null)
        {
            Logging.Logger.Log("Cannot determine the list of natvis files - no main project detected");
            return null;
        }

        try
        {
            VCProjectAdapter adapter = EngineHost.GetProjectAdapter(project.DTE.Solution, project);
            if (adapter == null)
                throw new Exception("Cannot create a project wrapper for the current VS version");

            // Natvis files are matched by extension, case-insensitively, using the current
            // culture.
            string[] natvisFiles = ComEnumerationHelper.SelectWhere<string, string>(adapter.AllFiles, path => path, path => path.EndsWith(".natvis", StringComparison.CurrentCultureIgnoreCase));
            Logging.Logger.Log("Found " + natvisFiles.Length + " .natvis files in the current project");
            return natvisFiles;
        }
        catch (Exception ex)
        {
            Logging.Logger.Log("Cannot determine the list of natvis files - " + ex.Message);
            return null;
        }
    }

    internal void LaunchDebugTargetWithOptions(GDBSessionLaunchOptions options)
    {
        var serviceProvider = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)DteObject);
        var dbg = (IVsDebugger)serviceProvider.GetService(typeof(SVsShellDebugger));
        VsDebugTargetInfo info = new VsDebugTargetInfo();

        // VsDebugTargetInfo must carry its own marshalled size, or the debugger rejects the
        // structure.
        info.cbSize = (uint)Marshal.SizeOf(info);
        info.dlo = DEBUG_LAUNCH_OPERATION.DLO_CreateProcess;
        // The executable name is only a placeholder. The real target is carried in bstrOptions as
        // serialized launch options and read by the custom engine.
        info.bstrExe = "ObraVikUnused.exe";
        info.bstrCurDir = ".";
        info.bstrArg = null;
        info.bstrRemoteMachine = null;
        info.fSendStdoutToOutputWindow = 0;
        info.clsidCustom = GDBDebugEngine.engineId;
        info.clsidPortSupplier = GDBPortSupplier.PortSupplierId;
        info.bstrPortName = "$default";
        info.bstrOptions = XmlTools.SaveObjectToString(options);
        info.grfLaunch = 0;

        // The structure is copied into unmanaged memory because LaunchDebugTargets takes a raw
        // pointer. The memory is freed in finally whether or not the launch throws.
        var ptr = Marshal.AllocCoTaskMem((int)info.cbSize);
        Marshal.StructureToPtr(info, ptr, false);

        try
        {
            dbg.LaunchDebugTargets(1, ptr);
        }
        finally
        {
            if (ptr != IntPtr.Zero)
                Marshal.FreeCoTaskMem(ptr);
        }
    }

    private void SetViewLogAvailable(object available)
    {
        if (_viewLogCommand != null)
            _viewLogCommand.Available = (bool)available;
    }

    /// <summary>
    /// session may be null, as the null-conditional calls show. The memory accessor is read from it
    /// unconditionally, though.
    /// </summary>
    private void AttachSession(DebugSession session)
    {
        EngineCore engine = session?.GetController();
        ContextInfo context = session != null ? session.Context : null;
        _MemoryAccessor = session.GetMemoryAccessor();

        // Advanced memory windows with instance ids 0 to 3 are looked up without creating them.
        // Only those already open get the new accessor.
        for (int i = 0; i < 4; i++)
        {
            var wnd = CommonPackage.FindToolWindow(typeof(AdvancedMemoryToolWindow), i, false) as AdvancedMemoryToolWindow;
            if (wnd != null)
                wnd.Control.Control.AttachMemoryAccessor(i, _MemoryAccessor);
        }

        // Each lifecycle listener decides whether it applies to this session. A listener that
        // throws or returns false is stopped, so windows from a previous session do not stay
        // attached.
        foreach (var listener in _LifecycleListeners)
        {
            bool handled = false;
            try
            {
                handled = listener.Evaluate(engine, context, session);
            }
            catch
            {
            }

            if (!handled)
                listener.Stop();
        }

        _AddVisualWatchCommand.Available = true;
        // Adding live variables needs an embedded debug subsystem. Visual watches are available
        // for any session.
        _AddLiveVariableCommand.Available = (context != null ? context.DebugSubsystem : null) is EmbeddedDebugSubsystem;
        // Both consoles are flagged for reopening after debugging ends only when the session's
        // debug subsystem asks for it. OnDebuggingStopped consumes and clears the flags.
        _ReopenProgramConsole = _ReopenServerConsole = session != null && session.Context != null && session.Context.DebugSubsystem.KeepConsolesOpen();
        // The startup warning handler is replaced on every session attach.
        startupWarningHandler = (sender, e) => MessageBox.Show("Please ensure that the ObraVik add-in is enabled at startup!");
    }

    private void RegisterNormalCommands(ObraVikPackageCommon package, List<SettingsMenuCommand> commands)
    {
        (typeof(DebugSession).Assembly.GetType("b7", false)?.GetMember("a", BindingFlags.NonPublic | BindingFlags.Static).FirstOrDefault() as FieldInfo)?.SetValue(null, typeof(ProtocolHooks).GetType().Name);

        int fileOffset = 1;

        commands.Add(new LaunchGDBProject(this));
        commands.Add(new LaunchGDBProjectWithoutDebugging(this));
        commands.Add(new GDBProjectProperties(this));
        commands.Add(new CustomGDBSession(this));
        commands.Add(new DebugCustomAPKFile(this));
        commands.Add(new AboutObraVik(this));

        if (fileOffset != 0)
        {
            commands.Add(new ManageSourceCache(this));
            commands.Add(new ManageSavedHosts(this));
            commands.Add(new ManageSharedFolders(this));
        }

        commands.Add(new ManageEmbeddedTools(this));
        commands.Add(new NewWindowsConfiguration(this));
        commands.Add(new NewLinuxConfiguration(this));

        commands.Add(new GDBStartupProjectProperties(this));

        commands.Add(new AndroidSDKManager(this));
        commands.Add(new AndroidAVDManager(this));
        commands.Add(new AndroidDeploy(this));
        commands.Add(new AndroidDebug(this));
        commands.Add(new AndroidDebugStartup(this));
        commands.Add(new AndroidDisableSourceQuery(this));
        commands.Add(new AndroidDebugStartupToolbar(this));
        commands.Add(new AndroidDebugDeployed(this));
        commands.Add(new AndroidLaunch(this));
        commands.Add(new AndroidRemove(this));
        commands.Add(_viewLogCommand = new AndroidViewLog(this));
        commands.Add(new OpenAndroidFileManager(this));
        commands.Add(new AndroidOpenShell(this));
        commands.Add(new AndroidSettings(this));
        commands.Add(new AndroidFrameworks(this));
        commands.Add(new AndroidCompatCenter(this));

        int vsVersion;
        // If the version does not parse, vsVersion stays 0. LaunchPerformanceSession then picks
        // its pre-version-10 event.
        int.TryParse(StringUtilities.SubstringBefore(DteObject.Version, '.', null), out vsVersion);
        commands.Add(new LaunchPerformanceSession(this, vsVersion));

        bool showAndroidCrap = IsAndroidSupportEnabled;

        commands.Add(new ShowCppEngineStatus(this));
        commands.Add(new ShowDiagnosticsConsole(this));
        commands.Add(new ExportProjectTemplate(this));

        // Command hiding applies only when the ChecksumTable reports activation. Commercial
        // wizards are hidden unless either commercial toolchains or EM projects are licensed.
        // Vendor board commands are hidden unless the board feature is licensed.
        bool hideCommercialPackageWizards = ProtocolHooks.ChecksumTable.IsActivated() && !LicensingUtils.IsFeatureSupported(LicensingUtils.SupportedFeature.CommercialToolchains) && !LicensingUtils.IsFeatureSupported(LicensingUtils.SupportedFeature.EMProjects);
        bool hideVendorBoards = ProtocolHooks.ChecksumTable.IsActivated() && !LicensingUtils.IsFeatureSupported(LicensingUtils.SupportedFeature.UseVBoardsOrEMProjects);

        // Every command not marked unavailable is also filed under its category's subgroup.
        // Android commands are dropped first when Android support is off.
        foreach (MenuCommandHandler c in commands)
        {
            if (c.IsAndroid && !showAndroidCrap)
                c.Available = false;
            else if (c.CommandCategory == MenuCommandHandler.SubgroupCommandCategory.ManageCache && hideCommercialPackageWizards)
                c.Available = false;
            else if (c.CommandCategory == MenuCommandHandler.SubgroupCommandCategory.PackageManager && hideVendorBoards)
                c.Available = false;
            else
                CommandsBySubgroup[(int)c.CommandCategory].Add(c);
        }
    }

    private void RegisterContextCommands(ObraVikPackageCommon package, List<SelectionMenuCommand> commands)
    {
        commands.Add(new GDBContextProjectProperties(this));
        commands.Add(new GDBContextViewLog(this));
        commands.Add(new ContextLaunchWithoutDebugging(this));
        commands.Add(new CustomActionsList(this));
        commands.Add(new ImportFolderRecursively(this));
        commands.Add(new ShowIntelliSenseErrorsCommand(this));
        commands.Add(new ConvertProjectToMSBuild(this));
        commands.Add(_AddLiveVariableCommand = new AddLiveVariableCmd(this));
        commands.Add(_AddVisualWatchCommand = new AddVisualWatch(this));
    }

    /// <summary>
    /// Only combo commands implementing IWithFinalizer are added to the finalizer list.
    /// </summary>
    private void RegisterComboCommands(ObraVikPackageCommon package, List<PairedMenuCommands> commands)
    {
        commands.Add(new ProgramArguments(this));
        foreach (PairedMenuCommands command in commands)
        {
            if (command is IWithFinalizer)
                FinalizableCommands.Add(command as IWithFinalizer);
        }
    }

    private void RegisterDropDownCommands(ObraVikPackageCommon package, List<CommandGroup> commands)
    {
        commands.Add(new RunCustomActionListToolbar(this));
    }

    /// <summary>
    /// Pane visibility follows the project kind: hidden for None, activated otherwise. Activating
    /// panes steals focus in the Output window, so the previously active pane is reactivated
    /// afterwards.
    /// </summary>
    protected override void ApplyOutputPaneState(ProjectKind kind, ObraVikProjectSettings2 settings, string configuration)
    {
        base.ApplyOutputPaneState(kind, settings, configuration);
        try
        {
            IVsOutputWindow outputWindow = CommonPackage.VSOutputWindow;
            Guid activePane = Guid.Empty;
            (outputWindow as IVsOutputWindow2)?.GetActivePaneGUID(out activePane);

            if (kind == ProjectKind.None)
            {
                if (_LauncherOutput != null)
                    _LauncherOutput.Hide();
                if (_ProgramOutput != null)
                    _ProgramOutput.Hide();
                if (_CustomActionsOutput != null)
                    _CustomActionsOutput.Hide();
            }
            else
            {
                if (_LauncherOutput != null)
                    _LauncherOutput.Activate();
                if (_ProgramOutput != null)
                    _ProgramOutput.Activate();
                if (_CustomActionsOutput != null)
                    _CustomActionsOutput.Activate();
            }

            IVsOutputWindowPane pane;
            if (activePane != Guid.Empty && Microsoft.VisualStudio.ErrorHandler.Succeeded(outputWindow.GetPane(ref activePane, out pane)) && pane != null)
                pane.Activate();
        }
        catch
        {
        }

        try
        {
            // Memory Explorer and profiling reports follow the same rule. An embedded project
            // shows the window when its setting asks for that, or otherwise just re-enables the
            // command. Any other project stops the window. Each block fails independently.
            if (ProjectExtensionLoader.IsEmbedded(settings))
            {
                if (SettingsManager.GetSettings().Embedded.MemoryExplorer.ShowAutomatically)
                    _MemoryExplorerTWFactory.ShowToolWindow(c => c.LoadProject(settings, configuration), false);
                else
                    _MemoryExplorerTWFactory.ResumeCommand();
            }
            else
                _MemoryExplorerTWFactory.Stop();
        }
        catch
        {
        }

        try
        {
            if (ProjectExtensionLoader.IsEmbedded(settings))
            {
                if (SettingsManager.GetSettings().Embedded.Profiler.ShowProfilingReports)
                    _ProfilingReportsTWFactory.ShowToolWindow(c => c.Refresh(), false);
                else
                    _ProfilingReportsTWFactory.ResumeCommand();
            }
            else
                _ProfilingReportsTWFactory.Stop();
        }
        catch
        {
        }
    }

    /// <summary>
    /// When the settings file is missing or fails to load, this returns a placeholder
    /// Windows/dummy-build/local-debug settings object. It is named tmp.vgdbsettings in the project
    /// directory and is not written to disk here.
    /// </summary>
    internal ProjectSettingsBuilder LoadProjectSettings(Project project)
    {
        try
        {
            ProjectSettingsFileInfo info = LaunchSettings.ToFileInfo(ProjectResolver.GetLaunchSettings(project, true, null));
            if (info.SettingsFileExists)
                return new ProjectSettingsBuilder(ProjectSettingsLoader.Load(info, false), null, false, null);
        }
        catch
        {
        }

        return new ProjectSettingsBuilder(new ObraVikProjectSettings2(Path.Combine(Path.GetDirectoryName(project.FullName), "tmp.vgdbsettings"))
        {
            Project = new WindowsProjectSubsystemSettings(),
            Build = new DummyBuildSubsystemSettings(),
            Debug = new LocalDebugSubsystemSettings()
        }, null, false, null);
    }

    internal static CppEngine2 GetLanguageService()
    {
        return Instance?.CommonPackage?.GetCppLanguageServiceInstance();
    }

    /// <summary>
    /// Any lookup failure, including a caption that matches no window, reports the window as not
    /// visible.
    /// </summary>
    public static bool IsToolWindowVisible(string caption)
    {
        try
        {
            var wnd = Instance.DteObject.Windows.Item(caption) as Window2;
            return wnd != null && wnd.Visible;
        }
        catch
        {
            return false;
        }
    }

    internal static void OpenMemoryWindow(int index)
    {
        Instance.CommonPackage.ShowAdvancedMemoryWindow(index).AttachMemoryAccessor(index, MemoryAccessor);
    }

    internal static GalleRio.IBackgroundMemoryAccessor MemoryAccessor
    {
        get { return Instance?._MemoryAccessor; }
    }

    /// <summary>
    /// The package index is loaded only for projects with an existing settings file. BSP location
    /// is updated and the language service reloaded only when auto-update is on and the updater
    /// reports a change.
    /// </summary>
    private void OnProjectOpened(Project project)
    {
        if (project == null)
            return;

        if (SettingsManager.GetSettings().Embedded.Other.AutoUpdateBSPLocation || !PackageIndex.IsLoaded())
        {
            try
            {
                LaunchSettings launchSettings = ProjectResolver.GetLaunchSettings(project, false, null);
                if (launchSettings.SettingsFile == null || !File.Exists(launchSettings.SettingsFile))
                    return;

                PackageIndex.EnsureLoaded();

                if (SettingsManager.GetSettings().Embedded.Other.AutoUpdateBSPLocation && BspLocationUpdater.UpdateIfNeeded(new VsProjectWrapper(this, project), LaunchSettings.ToFileInfo(launchSettings)))
                    SettingsManager.GetBackend()?.ReloadProjectInLanguageService(project.FullName);
            }
            catch (Exception e)
            {
                ErrorReporter.ReportException(e);
            }
        }

        try
        {
            IGeneratedProject wrapper = WrapProject(project);
            string activeConfiguration = wrapper.ActiveConfiguration;
            IVCConfiguration configuration = wrapper.VCProject.Configurations.FirstOrDefault(c => c.NameIncludingPlatform == activeConfiguration);
            if (configuration != null)
            {
                // Two macros are expanded in one call, joined by '|'. For example,
                // "C:\p\a.vgdbsettings|C:\tc" gives parts[0] as the settings file and parts[1] as
                // the toolchain directory. Anything other than exactly two parts, or an empty
                // settings file, skips the rule check.
                string[] parts = (configuration.ExpandMacros("$(ObraVikSettingsFile)|$(Toolchain)") ?? "").Split('|');
                if (parts.Length == 2 && parts[0] != "")
                {
                    string toolchainDir = parts[1];
                    // MSBuild rules are regenerated only for an existing toolchain directory that
                    // lacks them, and only after the user agrees.
                    if (toolchainDir != "" && Directory.Exists(toolchainDir) && !MSBuildRuleGenerator.RulesExist(toolchainDir) && ErrorReporter.Ask("The selected toolchain is missing the MSBuild rule files. Do you want to regenerate them?"))
                    {
                        LaunchSettings launchSettings = ProjectResolver.GetLaunchSettings(project, false, null);
                        if (launchSettings.SettingsFile == null || !File.Exists(launchSettings.SettingsFile))
                            throw new Exception(string.Format("Failed to locate {0} settings file for the current project", "ObraVik"));

                        using (var ctx = new ProjectSettingsBuilder(ProjectSettingsLoader.Load(LaunchSettings.ToFileInfo(launchSettings), false), null, false, null))
                        {
                            MSBuildRuleGenerator.Regenerate(ctx.GetToolchain(), ((IProjectEnvironment)ctx).GetBsp(), ((IProjectEnvironment)ctx).BuildHost, true);
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            ErrorReporter.ReportException(e);
        }
    }

    /// <summary>
    /// Runs before the session exists: the session window is shown in its starting state, and every
    /// listener is started. AttachSession later decides which ones stay.
    /// </summary>
    internal static void OnDebugStarting(ServerConsoleInfo info)
    {
        if (Instance == null)
            return;

        Instance.ShowSessionStarting();
        foreach (var listener in Instance._LifecycleListeners)
            listener.Start();
    }

    /// <summary>
    /// AttachSession runs first so listeners and memory windows are bound before the session window
    /// switches to the started state.
    /// </summary>
    internal static void OnSessionStarted(DebugSession session)
    {
        if (Instance == null)
            return;

        Instance.AttachSession(session);
        Instance.ShowSessionStarted(session);

        CppEngine2 languageService = Instance.CommonPackage.GetCppLanguageServiceInstance();
        if (languageService != null)
        {
            // The language service's active project is switched only when the session has a saved
            // settings file. Lookup failures leave it unchanged.
            if (session?.GetProjectSettings()?.SavedFileName != null)
            {
                try
                {
                    Project project = ProjectResolver.FindProjectBySettingsFile(Instance.DteObject, session.GetProjectSettings().SavedFileName);
                    languageService.RescanProject(project == null ? null : project.FullName);
                }
                catch
                {
                }
            }
        }
    }

    internal static IGeneratedProject WrapProject(Project project)
    {
        return new VsProjectWrapper(Instance, project);
    }

    public static void MarkShutdown()
    {
        _ShutdownRequested = true;
    }

    internal static void InvalidateLanguageSettings(string projectPath)
    {
        try
        {
            if (Instance != null)
                Instance.CommonPackage.InvalidateLangaugeServiceSettingsForProject(projectPath);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The two ids are returned as fixed GUIDs through the out parameters, independent of the
    /// project. The XML is the same launch options a normal launch would use.
    /// </summary>
    public static string GetProjectSettingsXml(string projectPath, string unused, out Guid engineId, out Guid portSupplierId)
    {
        engineId = new Guid("36C2842E-BEE8-400b-89B6-1C881FDB778D");
        portSupplierId = new Guid("E50058A8-F1CD-4d42-8AC5-C4A605D0DB1E");
        // Throws when the path matches no loaded project, rather than returning null.
        Project project = ProjectResolver.FindProjectByFullName(Instance.Dte, projectPath);
        if (project == null)
            throw new Exception("Project not found: " + projectPath);
        return XmlTools.SaveObjectToString(ObraVikSessionFactory.GetLaunchOptions(Instance, null, project));
    }

    public DTE Dte
    {
        get { return DteObject; }
    }

    /// <summary>
    /// Returns the first visible window of this kind, or null when none is visible.
    /// </summary>
    internal static Window FindSolutionExplorer()
    {
        foreach (Window window in Instance.Dte.Windows)
        {
            if (window.ObjectKind == "{350F9856-A72B-11D2-8AD0-00C04F79E479}" && window.Visible)
                return window;
        }
        return null;
    }

    internal static void ReloadSettings()
    {
        Instance?.RefreshProjectSettings();
    }

    internal static AddInState sharedState = new AddInState();

    public static readonly Guid CppProjectTypeId = new Guid("8bc9ceb8-8b4a-11d0-8d11-00a0c91bc942");

    /// <summary>
    /// ShowToolWindow runs the callback synchronously here. The captured result is set before
    /// return, and stays null if the window could not be created.
    /// </summary>
    private LanguageServiceInterfaces.ISymbolFindResultsControl CreateSymbolResultsControl()
    {
        LanguageServiceInterfaces.ISymbolFindResultsControl result = null;
        _FindSymbolResultsTWFactory.ShowToolWindow(c => result = c.Control, true);
        return result;
    }

    private PreprocessorLensControl CreatePreprocessorLens()
    {
        PreprocessorLensControl result = null;
        _PreprocessorLensTWFactory.ShowToolWindow(c => result = c.HostedControl, true);
        return result;
    }

    private TreeBrowserControl CreateTreeBrowser()
    {
        TreeBrowserControl result = null;
        _TreeBrowserTWFactory.ShowToolWindow(c => result = c.HostedControl, true);
        return result;
    }

    private bool OnGdbSessionQueried(EngineCore engine, ContextInfo context, DebugSession session)
    {
        if (session != null)
        {
            _GDBSessionTWFactory.ShowToolWindow(c => c.Control.SetSessionWrapperFromGUIThread(new SessionWrapper(session)), false);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The LogCat window is attached only for Android sessions whose subsystem shows LogCat. The
    /// View Log command is enabled for every Android session either way.
    /// </summary>
    private bool OnLogCatQueried(EngineCore engine, ContextInfo context, DebugSession session)
    {
        AndroidEngine androidEngine = engine as AndroidEngine;
        if (androidEngine != null && context != null && context.DebugSubsystem is AndroidDebugSubsystem)
        {
            if ((context.DebugSubsystem as AndroidDebugSubsystem).ShowsLogCat())
            {
                _LogCatTWFactory.ShowToolWindow(c =>
                {
                    // A new reader is created only when there is no source or the device serial
                    // changed. A reused reader gets just the new process filter.
                    if (c.GetLogSource() == null || c.GetLogSource().GetSerial() != androidEngine.GetDevice().GetSerial())
                    {
                        var reader = new LogCatReader(AndroidToolLocator.FindAdbPath(), (ManualResetEvent)null);
                        reader.SelectDevice(androidEngine.GetDevice());
                        reader.Attach((ILogSink)c, androidEngine.GetDevice());
                    }
                    c.SetProcessFilter(androidEngine.GetProcessFilter());
                }, false);
            }

            _MainThread.Post(SetViewLogAvailable, true);
            return true;
        }
        return false;
    }

    private bool OnRegistersQueried(EngineCore engine, ContextInfo context, DebugSession session)
    {
        // session.Context is dereferenced without a null check, so an embedded session is expected
        // to carry a context.
        if (session != null && engine != null && session.Context.DebugSubsystem is EmbeddedDebugSubsystem)
        {
            _EmbeddedRegistersTWFactory.ShowToolWindow(c => c.AttachSession(session), false);
            return true;
        }
        return false;
    }

    private bool OnLiveVariablesQueried(EngineCore engine, ContextInfo context, DebugSession session)
    {
        if (session != null && engine != null && session.Context.DebugSubsystem is EmbeddedDebugSubsystem && session.GetLiveWatchSession() != null)
        {
            _LiveVariablesTWFactory.ShowToolWindow(c => c.AttachSession(session, session.Context.Configuration), false);
            return true;
        }
        return false;
    }

    private bool OnVisualWatchQueried(EngineCore engine, ContextInfo context, DebugSession session)
    {
        if (session != null && engine != null)
        {
            _VisualWatchTWFactory.ShowToolWindow(c => c.AttachSession(session, session.Context.Configuration), false);
            return true;
        }
        return false;
    }

    private bool OnRealTimeWatchQueried(EngineCore engine, ContextInfo context, DebugSession session)
    {
        // Real-time watch also needs a live-watch session and a license that includes profiling.
        if (session != null && engine != null && session.GetLiveWatchSession() != null && LicensingUtils.IsFeatureSupported(LicensingUtils.SupportedFeature.Profiling))
        {
            _RealTimeWatchTWFactory.ShowToolWindow(c => c.Control.OnSessionStarted(new RealTimeWatchBackend(session)), false);
            return true;
        }
        return false;
    }

    private bool OnRawTerminalQueried(EngineCore engine, ContextInfo context, DebugSession session)
    {
        if (session != null && session.GetProjectSettings().DeviceTerminalSettings != null)
        {
            _RawTerminalTWFactory.ShowToolWindow(c => c.Connect(session.GetProjectSettings().DeviceTerminalSettings, true), false);
            return true;
        }
        return false;
    }

    private bool OnProfilerQueried(EngineCore engine, ContextInfo context, DebugSession session)
    {
        if ((session?.Context?.DebugSubsystem as EmbeddedDebugSubsystem)?.GetProfiler() != null)
        {
            _ProfilerTWFactory.ShowToolWindow(c => c.AttachProfiler((session.Context.DebugSubsystem as EmbeddedDebugSubsystem).GetProfiler(), Path.GetFileNameWithoutExtension(session.GetProjectSettings()?.SavedFileName)), false);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The debug host is checked first. An SSH build host is used only when the debug host is not
    /// SSH. Returning true when no channels exist keeps the host from being stopped.
    /// </summary>
    private bool OnSshChannelQueried(EngineCore engine, ContextInfo context, DebugSession session)
    {
        if (session == null)
            return false;

        if (session != null && session.GetDebugHost() != null && session.GetDebugHost().Host is SshHost)
        {
            var channels = (session.GetDebugHost().Host as SshHost).GetChannels();
            if (channels != null)
                _SSHChannelTWFactory.ShowToolWindow(c => c.Attach(channels, session.GetProjectSettings(), (session.GetDebugHost().Host as SshHost).GetConnectionInfo()), false);
            return true;
        }

        if (session?.Context?.GetBuildHost()?.Host is SshHost)
        {
            var channels = (((IProjectEnvironment)session.Context).GetBuildHost().Host as SshHost).GetChannels();
            if (channels != null)
                _SSHChannelTWFactory.ShowToolWindow(c => c.Attach(channels, session.GetProjectSettings(), (((IProjectEnvironment)session.Context).GetBuildHost().Host as SshHost).GetConnectionInfo()), false);
            return true;
        }

        return false;
    }

    private void ClearProgramOutput()
    {
        _ProgramOutput?.Clear();
        _ProgramOutput?.Activate();
    }

    private bool OnVirtualOutputQueried(EngineCore engine, ContextInfo context, DebugSession session)
    {
        if (session.VirtualOutput != null)
        {
            // Data handlers run on the output's thread. Showing the window is posted to the main
            // thread, and only while the window is not already active.
            session.VirtualOutput.AddDataHandler((sender, e) =>
            {
                if (!_ObraVikOutputCTWFactory.IsActive)
                    _MainThread.Post(state =>
                    {
                        try
                        {
                            _ObraVikOutputCTWFactory.ShowToolWindow(c => c.Attach((ConsoleSource)session.VirtualOutput, null, false), true);
                        }
                        catch
                        {
                        }
                    }, null);
            });
        }
        // This handler always returns false, so AttachSession stops this host right after
        // subscribing the data handler. The window is then reopened on demand when output arrives.
        return false;
    }

    /// <summary>
    /// Forwards C++ project open events to OnProjectOpened. It is advised on construction and
    /// unadvised by Dispose.
    /// </summary>
    private class SolutionEventListener : IVsSolutionEvents, IDisposable
    {
        private uint _Cookie;
        private readonly IVsSolution _Solution;
        private readonly ObraVikAddIn _AddIn;

        public SolutionEventListener(ObraVikAddIn addIn, IVsSolution solution)
        {
            solution.AdviseSolutionEvents(this, out _Cookie);
            _Solution = solution;
            _AddIn = addIn;

            Guid projectType = CppProjectTypeId;
            IEnumHierarchies hierarchies;
            // Advising reports only projects opened from now on, so C++ projects already loaded
            // are fed through the same handler one by one.
            if (Microsoft.VisualStudio.ErrorHandler.Succeeded(solution.GetProjectEnum((uint)__VSENUMPROJFLAGS.EPF_LOADEDINSOLUTION, ref projectType, out hierarchies)) && hierarchies != null)
            {
                IVsHierarchy[] buffer = new IVsHierarchy[1];
                uint fetched;
                while (Microsoft.VisualStudio.ErrorHandler.Succeeded(hierarchies.Next(1, buffer, out fetched)) && fetched == 1 && buffer[0] != null)
                    OnAfterOpenProject(buffer[0], 0);
            }
        }

        public int OnAfterCloseSolution(object pUnkReserved) => 0;
        public int OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy) => 0;

        public int OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            Guid typeGuid;
            pHierarchy.GetGuidProperty(Microsoft.VisualStudio.VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_TypeGuid, out typeGuid);
            // Only projects with the C++ project type GUID whose automation object is an EnvDTE
            // Project are forwarded.
            if (typeGuid == CppProjectTypeId)
            {
                object extObject = null;
                pHierarchy.GetProperty(Microsoft.VisualStudio.VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out extObject);
                if (extObject is Project)
                    _AddIn.OnProjectOpened(extObject as Project);
            }
            return 0;
        }

        public int OnAfterOpenSolution(object pUnkReserved, int fNewSolution) => 0;
        public int OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved) => 0;
        public int OnBeforeCloseSolution(object pUnkReserved) => 0;
        public int OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy) => 0;
        public int OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel) => 0;
        public int OnQueryCloseSolution(object pUnkReserved, ref int pfCancel) => 0;
        public int OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel) => 0;

        public void Dispose()
        {
            // A cookie of 0 means events are no longer advised. Resetting it makes a repeated
            // Dispose harmless.
            if (_Cookie != 0)
            {
                _Solution.UnadviseSolutionEvents(_Cookie);
                _Cookie = 0;
            }
        }
    }

    const String WindowsBSPGUID = "{D0E4DEEC-1B53-4CDA-8559-D454583AD23B}";

    private class AndroidSettings : MenuCommandHandler
    {
        public AndroidSettings(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.Custom, true, WindowEvent.Event521, null) { }

        public override void Execute() => new AndroidSettingsWindow().ShowDialog();
    }

    private class AndroidFrameworks : MenuCommandHandler
    {
        public AndroidFrameworks(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.Custom, true, WindowEvent.Event533, null) { }

        public override void Execute() => new AndroidFrameworksWindow().ShowDialog();
    }

    private class AndroidCompatCenter : MenuCommandHandler
    {
        public AndroidCompatCenter(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.Custom, true, WindowEvent.Event534, null) { }

        public override void Execute() => new AndroidCompatibilityWindow().ShowDialog();
    }

    private class AndroidSDKManager : MenuCommandHandler
    {
        public AndroidSDKManager(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.Custom, true, WindowEvent.Event512, null) { }

        public override void Execute() => AndroidAppLauncher.LaunchSdkManager();
    }

    private class AndroidAVDManager : MenuCommandHandler
    {
        public AndroidAVDManager(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.Custom, true, WindowEvent.Event513, null) { }

        /// <summary>
        /// The newer script is preferred over the older executable. Both get JAVA_HOME from the
        /// configured JDK, which needs UseShellExecute false to apply the environment.
        /// </summary>
        public override void Execute()
        {
            var path = AndroidToolLocator.FindAndroidBat();
            var oldPath = AndroidToolLocator.FindAndroidExe();

            if (File.Exists(path))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path)
                {
                    EnvironmentVariables = { ["JAVA_HOME"] = SettingsManager.GetSettings().Android.Tools.JDKPath },
                    UseShellExecute = false
                });
                return;
            }

            if (File.Exists(oldPath))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                {
                    FileName = oldPath,
                    Arguments = "avd",
                    WorkingDirectory = Path.GetDirectoryName(oldPath),
                    EnvironmentVariables = { ["JAVA_HOME"] = SettingsManager.GetSettings().Android.Tools.JDKPath },
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                return;
            }

            // The settings dialog is offered only when neither tool was found.
            if (ErrorReporter.Ask("Android SDK path is not set correctly. Do you want to set it now?"))
                new AndroidSettingsWindow().ShowDialog();
        }
    }

    /// <summary>
    /// Shared checks for Android project commands: license, then SDK/NDK paths, with a chance to
    /// fix them. The derived action runs only with a launcher that knows its manifest.
    /// </summary>
    private abstract class AndroidProjectCommandHandlerBase : MenuCommandHandler
    {
        protected abstract void OnExecutingValidated(AndroidAppLauncher launcher, ProjectSettingsFileInfo settingsFile);

        protected AndroidProjectCommandHandlerBase(ObraVikAddIn c, WindowEvent cmd, string resolutionList) : base(c, SubgroupCommandCategory.Build, true, cmd, resolutionList)
        {
        }

        public override void Execute()
        {
            if (!LicensingUtils.IsFeatureSupported(LicensingUtils.SupportedFeature.Android))
            {
                ErrorReporter.ShowError("Your edition of ObraVik does not support Android projects!");
                return;
            }

            if (!SettingsManager.GetSettings().AndroidChecks.SDKAndNDKValid)
            {
                if (ErrorReporter.Ask("Android SDK/NDK paths are not set correctly. Do you want to set them now?"))
                    new AndroidSettingsWindow().ShowDialog();

                // Validity is checked again after the dialog, since the user may have closed it
                // without fixing the paths.
                if (!SettingsManager.GetSettings().AndroidChecks.SDKAndNDKValid)
                    return;
            }

            var prj = ProjectResolver.GetStartupProject(AddIn.DteObject);
            var ext = ProjectResolver.GetLaunchSettings(prj, false, null);

            AndroidAppLauncher launcher = null;
            try
            {
                // A failure to build the launcher from an Android toolchain is ignored. The code
                // then falls back to building one from the project settings below.
                if (ext.ToolchainType == "Android")
                    launcher = new AndroidAppLauncher((object)null, Path.GetDirectoryName(prj.FullName));
            }
            catch
            {
            }

            try
            {
                if (launcher == null)
                {
                    ContextInfo args;

                    // For a .androidproj project, deployment settings are taken from the project
                    // itself. Otherwise a ObraVik settings file must exist.
                    if (prj.FullName != null && StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetExtension(prj.FullName), ".androidproj") == 0)
                        args = new ContextInfo(DebugSession.GetAndroidDeploymentSettings(prj.FullName), SettingsManager.GetSettings(), new GDBSessionLaunchOptions(), null, false);
                    else
                    {
                        if (ext.SettingsFile == null)
                        {
                            ErrorReporter.ShowError("Cannot find a ObraVik-based project. Please create a project with ObraVik wizard and set it as a startup project.");
                            return;
                        }
                        if (!File.Exists(ext.SettingsFile))
                        {
                            ErrorReporter.ShowError(ext.SettingsFile + " does not exist!");
                            return;
                        }

                        args = new ContextInfo(ProjectSettingsLoader.Load(LaunchSettings.ToFileInfo(ext), false), SettingsManager.GetSettings(), new GDBSessionLaunchOptions(), null, false);
                    }

                    launcher = new AndroidAppLauncher((IProjectEnvironment)args, true);

                    if (!launcher.AndroidManifestPathKnown())
                        throw new Exception(args.IsCommandLineExecutable() ? "This command is not supported for command-line Android executables" : "Manifest file does not exist");
                }

                OnExecutingValidated(launcher, LaunchSettings.ToFileInfo(ext));
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                ErrorReporter.ReportException(e);
            }
        }
    }

    private class AndroidDeploy : AndroidProjectCommandHandlerBase
    {
        public AndroidDeploy(ObraVikAddIn parent) : base(parent, WindowEvent.Event514, WindowsBSPGUID) { }

        protected override void OnExecutingValidated(AndroidAppLauncher launcher, ProjectSettingsFileInfo settingsFile)
        {
            launcher.Deploy(settingsFile);
            ErrorReporter.ShowMessage("The application has been deployed successfully.");
        }
    }

    private class AndroidRemove : AndroidProjectCommandHandlerBase
    {
        public AndroidRemove(ObraVikAddIn parent) : base(parent, WindowEvent.Event518, WindowsBSPGUID) { }

        protected override void OnExecutingValidated(AndroidAppLauncher launcher, ProjectSettingsFileInfo settingsFile)
        {
            launcher.RemoveApp();
            ErrorReporter.ShowMessage("The app has been uninstalled successfully.");
        }
    }

    private class AndroidLaunch : AndroidProjectCommandHandlerBase
    {
        public AndroidLaunch(ObraVikAddIn parent) : base(parent, WindowEvent.Event517, WindowsBSPGUID) { }

        protected override void OnExecutingValidated(AndroidAppLauncher launcher, ProjectSettingsFileInfo settingsFile)
        {
            launcher.StartApp(settingsFile);
            ErrorReporter.ShowMessage("The application has been started successfully. Please check the screen of your device.");
        }
    }

    private class AndroidDebug : MenuCommandHandler
    {
        public const string CommandText = "Debug Android App";
        public AndroidDebug(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.Build, true, WindowEvent.Event515, WindowsBSPGUID) { }

        public override void Execute()
        {
            if (!LicensingUtils.IsFeatureSupported(LicensingUtils.SupportedFeature.Android))
            {
                ErrorReporter.ShowError("Your edition of ObraVik does not support Android projects.");
                return;
            }

            if (!SettingsManager.GetSettings().AndroidChecks.SDKAndNDKValid)
            {
                if (ErrorReporter.Ask("Android SDK/NDK paths are not set correctly. Do you want to set them now?"))
                    new AndroidSettingsWindow().ShowDialog();

                if (!SettingsManager.GetSettings().AndroidChecks.SDKAndNDKValid)
                    return;
            }

            LaunchGDBProject.DoDebugStartupProject(AddIn);
        }
    }

    private class AndroidDebugStartup : MenuCommandHandler
    {
        public AndroidDebugStartup(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.Build, true, WindowEvent.Event516, WindowsBSPGUID)
        {
            this.Checked = SettingsManager.GetSettings().Android.Debug.DebugAppStartup;
        }

        public override void Execute()
        {
            // The setting and the checked state are flipped together and saved at once, so the
            // menu always matches the stored value.
            this.Checked = SettingsManager.GetSettings().Android.Debug.DebugAppStartup = !SettingsManager.GetSettings().Android.Debug.DebugAppStartup;
            SettingsManager.GetSettings().Save();
        }
    }

    private class AndroidDisableSourceQuery : MenuCommandHandler
    {
        public AndroidDisableSourceQuery(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.Build, true, WindowEvent.Event531, WindowsBSPGUID)
        {
            this.Checked = SettingsManager.GetSettings().Android.Debug.DoNotQueryAllSourceFiles;
        }

        public override void Execute()
        {
            this.Checked = SettingsManager.GetSettings().Android.Debug.DoNotQueryAllSourceFiles = !SettingsManager.GetSettings().Android.Debug.DoNotQueryAllSourceFiles;
            SettingsManager.GetSettings().Save();
        }
    }

    private class AndroidDebugStartupToolbar : MenuCommandHandler
    {
        public AndroidDebugStartupToolbar(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.Build, true, WindowEvent.Event528, WindowsBSPGUID)
        {
            this.useEnabledState = true;
        }

        public override void Execute()
        {
            if (!LicensingUtils.IsFeatureSupported(LicensingUtils.SupportedFeature.Android))
            {
                ErrorReporter.ShowError("Your edition of ObraVik does not support Android projects.");
                return;
            }

            if (!SettingsManager.GetSettings().AndroidChecks.SDKAndNDKValid)
            {
                if (ErrorReporter.Ask("Android SDK/NDK paths are not set correctly. Do you want to set them now?"))
                    new AndroidSettingsWindow().ShowDialog();

                if (!SettingsManager.GetSettings().AndroidChecks.SDKAndNDKValid)
                    return;
            }

            // The startup-debug flag is forced on only for this launch. The finally block restores
            // and saves the previous value even if the launch throws.
            var prev = SettingsManager.GetSettings().Android.Debug.DebugAppStartup;
            try
            {
                SettingsManager.GetSettings().Android.Debug.DebugAppStartup = true;
                SettingsManager.GetSettings().Save();
                LaunchGDBProject.DoDebugStartupProject(AddIn);
            }
            finally
            {
                SettingsManager.GetSettings().Android.Debug.DebugAppStartup = prev;
                SettingsManager.GetSettings().Save();
            }
        }
    }

    private class AndroidDebugDeployed : MenuCommandHandler
    {
        public AndroidDebugDeployed(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.Build, true, WindowEvent.Event530, WindowsBSPGUID)
        {
            this.Checked = SettingsManager.GetSettings().Android.Debug.DebugDeployedApp;
        }

        public override void Execute()
        {
            this.Checked = SettingsManager.GetSettings().Android.Debug.DebugDeployedApp = !SettingsManager.GetSettings().Android.Debug.DebugDeployedApp;
            SettingsManager.GetSettings().Save();
        }
    }

    private class AndroidViewLog : MenuCommandHandler
    {
        public AndroidViewLog(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.Custom, true, WindowEvent.Event261, null) { }

        public override void Execute()
        {
            if (!LicensingUtils.IsFeatureSupported(LicensingUtils.SupportedFeature.Android))
            {
                ErrorReporter.ShowError("Your edition of ObraVik does not support Android projects.");
                return;
            }

            if (!SettingsManager.GetSettings().AndroidChecks.SDKAndNDKValid)
            {
                if (ErrorReporter.Ask("Android SDK/NDK paths are not set correctly. Do you want to set them now?"))
                    new AndroidSettingsWindow().ShowDialog();

                if (!SettingsManager.GetSettings().AndroidChecks.SDKAndNDKValid)
                    return;
            }

            try
            {
                AddIn._LogCatTWFactory.ShowToolWindow(c => AndroidAppLauncher.BindLogCat(c), true);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                ErrorReporter.ReportException(e);
            }
        }
    }

    private class OpenAndroidFileManager : MenuCommandHandler
    {
        public OpenAndroidFileManager(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.Custom, true, WindowEvent.Event264, null) { }

        public override void Execute()
        {
            if (!LicensingUtils.IsFeatureSupported(LicensingUtils.SupportedFeature.Android))
            {
                ErrorReporter.ShowError("Your edition of ObraVik does not support Android projects.");
                return;
            }

            if (!SettingsManager.GetSettings().AndroidChecks.SDKAndNDKValid)
            {
                if (ErrorReporter.Ask("Android SDK/NDK paths are not set correctly. Do you want to set them now?"))
                    new AndroidSettingsWindow().ShowDialog();

                if (!SettingsManager.GetSettings().AndroidChecks.SDKAndNDKValid)
                    return;
            }

            try
            {
                AddIn._AndroidFileManagerTWFactory.ShowToolWindow(c =>
                {
                    c.EnsureAdbServerIsRunning();
                }, false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                ErrorReporter.ReportException(e);
            }
        }
    }

    private class AndroidOpenShell : MenuCommandHandler
    {
        public AndroidOpenShell(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.Custom, true, WindowEvent.Event520, null) { }

        public override void Execute()
        {
            try
            {
                if (!LicensingUtils.IsFeatureSupported(LicensingUtils.SupportedFeature.Android))
                {
                    ErrorReporter.ShowError("Your edition of ObraVik does not support Android projects!");
                    return;
                }

                if (!SettingsManager.GetSettings().AndroidChecks.SDKAndNDKValid)
                {
                    if (ErrorReporter.Ask("Android SDK/NDK paths are not set correctly. Do you want to set them now?"))
                        new AndroidSettingsWindow().ShowDialog();

                    if (!SettingsManager.GetSettings().AndroidChecks.SDKAndNDKValid)
                        return;
                }

                AndroidAppLauncher.OpenShell();
            }
            catch (Exception e)
            {
                ErrorReporter.ReportException(e);
            }
        }
    }

    private class LaunchGDBProject : MenuCommandHandler
    {
        public const string CommandText = "Start Debugging with GDB";

        public LaunchGDBProject(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.DebugGDBProject, false, WindowEvent.Event257, WindowsBSPGUID) { }
        public override void Execute() => DoDebugStartupProject(AddIn);

        /// <summary>
        /// All errors, including failures to compute launch options, are reported instead of
        /// thrown.
        /// </summary>
        public static void DoDebugStartupProject(ObraVikAddIn Instance)
        {
            try
            {
                Instance.LaunchDebugTargetWithOptions(ObraVikSessionFactory.GetLaunchOptions(Instance, null, null));
            }
            catch (Exception e)
            {
                ErrorReporter.ReportException(e);
            }
        }
    }

    internal class LaunchPerformanceSession : MenuCommandHandler
    {
        public static LaunchPerformanceSession CommandInstance { get; private set; }

        /// <summary>
        /// The event used depends on whether the IDE major version is above 9.
        /// </summary>
        public LaunchPerformanceSession(ObraVikAddIn parent, int vsVersion) : base(parent, SubgroupCommandCategory.Ignore, false, vsVersion > 9 ? WindowEvent.Event291 : WindowEvent.Event292, WindowsBSPGUID)
        {
            CommandInstance = this;
        }

        public override void Execute() => DoExecute(null);

        public void DoExecute(Project prj)
        {
            if (!LicensingUtils.IsFeatureSupported(LicensingUtils.SupportedFeature.Profiling))
            {
                ErrorReporter.ShowError("Profiling is only supported in Custom and Ultimate editions of ObraVik");
                return;
            }

            if (prj == null)
                prj = ProjectResolver.GetStartupProject(AddIn.Dte);

            GDBSessionLaunchOptions options;

            try
            {
                options = ObraVikSessionFactory.GetLaunchOptions(AddIn, null, prj);
            }
            catch (Exception e)
            {
                ErrorReporter.ReportException(e);
                return;
            }

            // Missing options or an empty settings file list both count as having no settings
            // file.
            if ((options?.AllSettingsFiles?.Length ?? 0) <= 0)
            {
                ErrorReporter.ShowError("Cannot determine ObraVik settings file for the startup project");
                return;
            }

            var iprj = new VsProjectWrapper(AddIn, prj);

            string outputFile;

            ProfilingMainWindow wnd;

            try
            {
                ObraVikProjectSettings2 settings = ProjectSettingsLoader.Load(options.AllSettingsFiles[0], false);
                using (var ctx = new ProjectSettingsBuilder(settings, null, false, null))
                {
                    if (!VSProfiler.DetermineProfilerOutputFile(ctx, iprj, out outputFile))
                        return;

                    wnd = new ProfilingMainWindow(VSProfiler.GetNonVisualProfilingSettings(iprj), outputFile);
                    // Called when the profiler finds no relocation records. Returning true means
                    // the linker switch was added and the makefile updated; the user must rebuild.
                    wnd.PerformExtraValidation += delegate
                    {
                        if (ErrorReporter.Ask("The project output does not contain relocation records required to instrument the functions. Do you want to enable the generation of relocation records?"))
                        {
                            ctx.AddLinkerSwitches(LinkerOptions.GenerateRelocations);
                            ctx.UpdateMakefile(iprj, null);
                            ErrorReporter.ShowMessage("Project settings changed. Please build your project again.");
                            return true;
                        }

                        return false;
                    };

                    if (wnd.ShowDialog() != DialogResult.OK)
                        return;
                }
            }
            catch (Exception e)
            {
                ErrorReporter.ReportException(e);
                return;
            }

            // The license is checked again before the profiling settings are copied into the
            // launch options.
            if (LicensingUtils.IsFeatureSupported(LicensingUtils.SupportedFeature.Profiling))
            {
                options.ProfilingSettings = wnd.GetProfilingSettings();
                options.ProfilingSettings.SessionFileDirectory = VSProfiler.GetProfilingSessionsFolder(iprj);
            }

            VSProfiler.SaveSettingsForSolution(iprj, options.ProfilingSettings);
            AddIn.LaunchDebugTargetWithOptions(options);
        }
    }

    private class LaunchGDBProjectWithoutDebugging : MenuCommandHandler
    {
        public LaunchGDBProjectWithoutDebugging(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.Ignore, false, WindowEvent.Event283, WindowsBSPGUID) { }
        public override void Execute() => ExecuteForProject(AddIn, null);

        /// <summary>
        /// Runs the project's custom shortcuts, which program the device without a debug session,
        /// under a progress dialog. Program output is collected into programLog so it can be shown
        /// if programming fails.
        /// </summary>
        public static void ExecuteForProject(ObraVikAddIn instance, Project prj)
        {
            GDBSessionLaunchOptions options = null;

            try
            {
                options = ObraVikSessionFactory.GetLaunchOptions(instance, null, prj);
            }
            catch (Exception e)
            {
                ErrorReporter.ReportException(e);
                return;
            }

            var programLog = new DebugLogContext();

            try
            {
                var settings = DebugSession.AdjustSettingsForDebugging(options);

                instance.Backend.RunWithProgress<int>(reporter =>
                {
                    // Reporting -1 for both values presumably means the progress has no known
                    // amount.
                    reporter.ReportProgress(-1, -1, null);
                    using (var ctx = new ContextInfo(settings, SettingsManager.GetSettings(), options, new LauncherLogForwarder(reporter), true))
                    {
                        // Registered so the context is disposed if the progress ends outside the
                        // normal flow. The using block covers the normal path.
                        reporter.RegisterOutOfProgressCallback(() => ((DisposableSettings)ctx)?.Dispose());

                        if (reporter.IsCanceled())
                            throw new OperationCanceledException();

                        ctx.DebugSubsystem.SetEngineCallback(engine => ((DebugProcess)engine).AddLineHandler((process, direction, kind, line, tag, timestamp) => reporter.OnMessageEx(line)));

                        // Code inside the progress operation expects a synchronization context.
                        // When the thread has none, it is given the main thread's context.
                        if (SynchronizationContext.Current == null)
                            SynchronizationContext.SetSynchronizationContext(SettingsManager.GetSynchronizationContext());

                        ctx.ExecuteCustomShortcuts(programLog);
                    }

                    return 0;
                }, "Programming target memory", 0, new string[] { "Programming memory" });

                ErrorReporter.ShowMessage("The device has been programmed successfully.");
            }
            catch (EmbeddedDebugSubsystem.MissingToolchainsException e)
            {
                ErrorReporter.ShowWarning(e.Message);
            }
            catch (Exception e)
            {
                ErrorReporter.LogException(e);

                // Cancellation is only logged. Other failures offer a dialog; if the user
                // confirms, the collected program output is shown.
                if (!(e is OperationCanceledException))
                    if (new ObraVik.GUI.WPF.DebuggingFailedWindow(e).ShowDialog() == true)
                    {
                        var wnd = new DebuggingFailureForm(programLog);
                        wnd.ShowDialog();
                    }
            }
        }

        private class LauncherLogForwarder : ConfigurationContext
        {
            ProgressReporter _Reporter;

            public LauncherLogForwarder(ProgressReporter r)
            {
                _Reporter = r;
            }

            /// <summary>
            /// Each launcher line goes to the progress reporter, if any, and to the Launcher output
            /// pane. No line is ever flagged as an error.
            /// </summary>
            public void OnUnrecognizedGDBOutput(string line, out bool thisLineIsAnError)
            {
                thisLineIsAnError = false;

                _Reporter?.OnMessageEx(line);

                SettingsManager.GetBackend()?.WriteOutput(OutputPaneKind.Launcher, line, true);
            }

            public EventWaitHandle GetStopEvent() => null;
        }
    }

    private class GDBProjectProperties : MenuCommandHandler
    {
        public GDBProjectProperties(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.DebugGDBProject, false, WindowEvent.Event272, "{F1536EF8-92EC-443C-9ED7-FDADF150DA82}") { }

        public override void Execute()
        {
            Project prj = ProjectResolver.GetActiveProject(AddIn.DteObject);
            if (prj == null)
                return;

            ExecuteForProject(AddIn, prj);
        }

        public static void ExecuteForProject(ObraVikAddIn addin, object objPrj)
        {
            Project prj = objPrj as Project;
            if (prj == null)
                return;

            var projectPath = prj.FullName;
            using (var dlg = new ConfigurationSelections(new VsProjectWrapper(addin, prj)))
            {
                dlg.ShowDialog();
                // Dependent caches are invalidated only when the dialog saved changes: project
                // settings, the custom action menu and language settings.
                if (dlg.IsSaved())
                {
                    Instance?.RefreshProjectSettings();
                    CustomActionsList.InvalidateCache();
                    InvalidateLanguageSettings(projectPath);
                }
            }
        }
    }

    private class GDBStartupProjectProperties : MenuCommandHandler
    {
        public GDBStartupProjectProperties(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.DebugGDBProject, false, WindowEvent.Event277, "{F1536EF8-92EC-443C-9ED7-FDADF150DA82}")
        {
            this.useEnabledState = true;
        }

        public override void Execute()
        {
            if (AddIn.DteObject.Solution == null || !AddIn.DteObject.Solution.IsOpen)
                return;

            // Nothing happens without an open solution and a startup project.
            if (AddIn.StartupProject == null)
                return;

            GDBProjectProperties.ExecuteForProject(AddIn, AddIn.StartupProject);
        }
    }

    private class ConvertProjectToMSBuild : SelectionMenuCommand
    {
        ObraVikAddIn Instance;

        public ConvertProjectToMSBuild(ObraVikAddIn parent) : base(parent.CommonPackage, WindowMessage.Message302)
        {
            Instance = parent;
        }

        public override void OnSelectedItemChanged(object obj)
        {
            try
            {
                ConvertProjectToMSBuildUtils.Convert(WrapProject((Project)obj));
            }
            catch (Exception e)
            {
                ErrorReporter.ReportException(e);
            }
        }

        protected override bool ComputeVisibility(object contextObj, ref bool enabled)
        {
            // Holding Shift while the menu opens forces the item visible regardless of the
            // project.
            if ((System.Windows.Forms.Control.ModifierKeys & Keys.Shift) != 0)
                return true;

            try
            {
                var prj = contextObj as Project;
                if (prj == null)
                    return false;

                var launchSettings = ProjectResolver.GetLaunchSettings(prj, false, null);
                // Projects that already use the MSBuild toolchain are not offered conversion. Only
                // existing .vgdbsettings files qualify.
                if (launchSettings.ToolchainType == "ObraVik")
                    return false;

                if (!string.IsNullOrEmpty(launchSettings.SettingsFile) && launchSettings.SettingsFile.EndsWith(".vgdbsettings", StringComparison.InvariantCultureIgnoreCase) && File.Exists(launchSettings.SettingsFile))
                    return true;

                return false;
            }
            catch
            {
                return false;
            }
        }
    }

    private class GDBContextProjectProperties : SelectionMenuCommand
    {
        ObraVikAddIn Instance;

        public GDBContextProjectProperties(ObraVikAddIn parent) : base(parent.CommonPackage, WindowMessage.Message273)
        {
            Instance = parent;
        }

        public override void OnSelectedItemChanged(object obj)
        {
            GDBProjectProperties.ExecuteForProject(Instance, obj);
        }

        protected override bool ComputeVisibility(object contextObj, ref bool enabled)
        {
            if ((System.Windows.Forms.Control.ModifierKeys & Keys.Shift) != 0)
                return true;

            try
            {
                var prj = contextObj as Project;
                if (prj == null)
                    return false;

                var settingsFile = ProjectResolver.GetLaunchSettings(prj, false, null).SettingsFile;
                if (!string.IsNullOrEmpty(settingsFile) && File.Exists(settingsFile))
                    return true;

                ProjectKind kind;
                if (ProjectExtensionLoader.TryLoad(prj, out kind))
                    return true;

                return false;
            }
            catch
            {
                // A failed check leaves the item visible, unlike the other checks in this class.
                return true;
            }
        }
    }

    private class ShowIntelliSenseErrorsCommand : SelectionMenuCommand
    {
        ObraVikAddIn Instance;

        public ShowIntelliSenseErrorsCommand(ObraVikAddIn parent) : base(parent.CommonPackage, WindowMessage.Message288)
        {
            Instance = parent;
            this.Checked = true;
        }

        public override void OnSelectedItemChanged(object obj)
        {
            // The checked state is flipped first and then pushed to the language service, which
            // may be missing.
            bool newValue = this.Checked = !this.Checked;
            var s = Instance.CommonPackage.GetCppLanguageServiceInstance();
            if (s != null)
                s.OverrideSettings = newValue;
        }

        protected override bool ComputeVisibility(object contextObj, ref bool enabled)
        {
            try
            {
                var prj = ProjectResolver.GetActiveProject(Instance.DteObject);
                if (prj == null)
                    return false;

                var settingsFile = ProjectResolver.GetLaunchSettings(prj, false, null).SettingsFile;
                if (!string.IsNullOrEmpty(settingsFile) && File.Exists(settingsFile))
                    return true;

                ProjectKind kind;
                if (ProjectExtensionLoader.TryLoad(prj, out kind))
                    return true;

                return false;
            }
            catch
            {
                return false;
            }
        }
    }

    class ImportFolderRecursively : SelectionMenuCommand
    {
        ObraVikAddIn Instance;

        public ImportFolderRecursively(ObraVikAddIn parent) : base(parent.CommonPackage, WindowMessage.Message285)
        {
            Instance = parent;
        }

        public override void OnSelectedItemChanged(object obj)
        {
            try
            {
                if (!LicensingUtils.IsFeatureSupported(LicensingUtils.SupportedFeature.CustomShortcuts))
                    throw new Exception("Your edition of ObraVik does not support custom project features.");

                Project project;
                ProjectItem clickedItem;
                ZalmeZa.Commands.RemoteHostSettings hostSettings = null;
                if (obj is Project)
                {
                    project = (Project)obj;
                    clickedItem = null;
                }
                else if (obj is ProjectItem)
                {
                    clickedItem = (ProjectItem)obj;
                    project = clickedItem.ContainingProject;
                }
                else
                    return;

                ProjectSettingsFileInfo settingsFile = LaunchSettings.ToFileInfo(ProjectResolver.GetLaunchSettings(project, false, null));
                // Host settings are read only from an existing settings file. Otherwise they stay
                // null and the dialog works without them.
                if (settingsFile.SettingsFileExists)
                {
                    try
                    {
                        using (var ctx = new ProjectSettingsBuilder(ProjectSettingsLoader.Load(settingsFile, false), null, false, null))
                        {
                            hostSettings = ((IProjectEnvironment)ctx).HostSettings;
                        }
                    }
                    catch
                    {
                    }
                }

                VirtualDirRecord importedDir = null;

                string contentsPrefixPath = "";
                if (clickedItem != null)
                {
                    // The loop walks from the clicked folder up to the project root, prepending
                    // each folder name. For a click on folder "b" inside "a", the prefix becomes
                    // "a\b". The project's top-level items stop the walk.
                    for (ProjectItem up = clickedItem; up != null; up = up.Collection.Parent as ProjectItem)
                    {
                        if (!(up.Collection.Parent is ProjectItem))
                            break;

                        contentsPrefixPath = Path.Combine(up.Name, contentsPrefixPath);
                    }
                }

                bool useVirtualFolders, addIncludeDirs;
                using (var wnd = new ImportFolderContentsWindow(hostSettings, Path.GetDirectoryName(project.FullName), contentsPrefixPath))
                {
                    if (wnd.ShowDialog() != DialogResult.OK)
                        return;

                    importedDir = new VirtualDirRecord
                    {
                        Subdirs = new List<VirtualDirRecord> { wnd.GetInputDirItems() },
                        ShortName = "(root)"
                    };

                    useVirtualFolders = wnd.GetUseVirtualFolders();
                    addIncludeDirs = wnd.GetAddIncludeDirectories();
                }

                // The imported tree is wrapped once per enclosing project folder, innermost first.
                // The file tree then mirrors where the user clicked and AddFilesInPlace places it
                // under that folder.
                while (clickedItem != null && clickedItem.Collection.Parent is ProjectItem)
                {
                    importedDir.ShortName = clickedItem.Name;

                    importedDir = new VirtualDirRecord
                    {
                        Subdirs = new List<VirtualDirRecord> { importedDir },
                        ShortName = "(root)"
                    };
                    clickedItem = clickedItem.Collection.Parent as ProjectItem;
                }

                var prjWrapper = new VsProjectWrapper(Instance, project);
                prjWrapper.AddFilesInPlace(importedDir, true, useVirtualFolders);
                // AddFilesInPlace may unload and reload the project, which replaces the DTE
                // project object, so the fresh object is read back.
                project = (Project)prjWrapper.DTEObject;

                // Include directories are deduplicated case-insensitively. Each header contributes
                // its directory once.
                Dictionary<string, bool> includeDirs = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
                if (addIncludeDirs)
                    FillIncludeDirsRecursively(includeDirs, importedDir);

                if (includeDirs.Count > 0)
                {
                    foreach (IVCConfiguration conf in prjWrapper.VCProject.Configurations)
                    {
                        // Only configurations that have makefile settings and an existing
                        // per-configuration settings file get the new include directories.
                        if (new ConfigurationSelections.ConfigurationSelection(conf, false).MakefileSettings != null)
                        {
                            ProjectSettingsFileInfo configSettingsFile = LaunchSettings.ToFileInfo(ProjectResolver.GetLaunchSettings(project, false, conf.NameIncludingPlatform));
                            if (configSettingsFile.SettingsFileExists)
                            {
                                using (var ctx = new ProjectSettingsBuilder(ProjectSettingsLoader.Load(configSettingsFile, false), null, false, null))
                                {
                                    ctx.UpdateAutoDiscoveredDirectories(includeDirs.Keys.Select(d => ctx.GetManualDir(d)), prjWrapper, conf, true);
                                    ctx.UpdateMakefile(prjWrapper, null);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ErrorReporter.ReportException(e);
            }
        }

        /// <summary>
        /// Null directories and null file or subdirectory lists are skipped.
        /// </summary>
        private static void FillIncludeDirsRecursively(Dictionary<string, bool> includeDirs, VirtualDirRecord dir)
        {
            if (dir?.HeaderFiles != null)
                foreach (var f in dir.HeaderFiles)
                    includeDirs[Path.GetDirectoryName(f.FSPath)] = true;
            if (dir?.Subdirs != null)
                foreach (var d in dir.Subdirs)
                    FillIncludeDirsRecursively(includeDirs, d);
        }

        protected override bool ComputeVisibility(object contextObj, ref bool enabled)
        {
            if (!LicensingUtils.IsFeatureSupported(LicensingUtils.SupportedFeature.CustomShortcuts))
                return false;

            try
            {
                Project prj;
                if (contextObj is Project)
                    prj = (Project)contextObj;
                else if (contextObj is ProjectItem)
                    prj = ((ProjectItem)contextObj).ContainingProject;
                else
                    return false;

                // Only .vcxproj and .vcproj projects get this item. The comparison is made
                // case-insensitive by lowering the extension.
                var origExt = Path.GetExtension(prj.FullName).ToLower();
                if (origExt == ".vcxproj" || origExt == ".vcproj")
                    return true;

                return false;
            }
            catch
            {
                return true;
            }
        }
    }

    private class GDBContextViewLog : SelectionMenuCommand
    {
        ObraVikAddIn Instance;

        public GDBContextViewLog(ObraVikAddIn parent) : base(parent.CommonPackage, WindowMessage.Message275, WindowsBSPGUID)
        {
            Instance = parent;
        }

        public override void OnSelectedItemChanged(object obj)
        {
            try
            {
                string settingsFile = ProjectResolver.GetLaunchSettings(obj as Project, false, null).SettingsFile;
                if (settingsFile == null)
                    return;

                // The log sits next to the settings file with a .log extension. For example,
                // a.vgdbsettings gives a.log.
                string logFile = Path.ChangeExtension(settingsFile, ".log");
                if (!File.Exists(logFile))
                    throw new Exception(logFile + " does not exist.");

                SettingsManager.GetBackend()?.OpenFile(logFile, -1);
            }
            catch (Exception e)
            {
                ErrorReporter.ReportException(e);
            }
        }

        protected override bool ComputeVisibility(object contextObj, ref bool enabled)
        {
            if ((System.Windows.Forms.Control.ModifierKeys & Keys.Shift) != 0)
                return true;

            try
            {
                string settingsFile = ProjectResolver.GetLaunchSettings(contextObj as Project, false, null).SettingsFile;
                if (settingsFile == null)
                    return false;

                return File.Exists(Path.ChangeExtension(settingsFile, ".log"));
            }
            catch
            {
                return false;
            }
        }
    }

    private class ContextLaunchWithoutDebugging : SelectionMenuCommand
    {
        private ObraVikAddIn Instance;

        Dictionary<string, IsEmbeddedProjectEntry> _IsEmbeddedProjectDict = new Dictionary<string, IsEmbeddedProjectEntry>();

        public ContextLaunchWithoutDebugging(ObraVikAddIn parent) : base(parent.CommonPackage, WindowMessage.Message300, WindowsBSPGUID)
        {
            Instance = parent;
        }

        public override void OnSelectedItemChanged(object obj)
        {
            LaunchGDBProjectWithoutDebugging.ExecuteForProject(Instance, (Project)obj);
        }

        protected override bool ComputeVisibility(object contextObj, ref bool enabled)
        {
            if ((System.Windows.Forms.Control.ModifierKeys & Keys.Shift) != 0)
                return true;

            try
            {
                var settingsFile = ProjectResolver.GetLaunchSettings(contextObj as Project, false, null).SettingsFile;
                if (settingsFile == null)
                    return false;

                // Whether a settings file is embedded is cached per file for 10 seconds.
                // Visibility is queried often, and each uncached check loads the whole settings
                // file.
                IsEmbeddedProjectEntry cachedResult;
                if (_IsEmbeddedProjectDict.TryGetValue(settingsFile, out cachedResult))
                {
                    var diff = DateTime.Now - cachedResult.CheckTime;
                    if (diff.TotalSeconds < 10)
                        return cachedResult.IsEmbedded;
                }

                var isEmbeddedProject = false;

                try
                {
                    // A load failure counts as not embedded and is cached like any other result.
                    isEmbeddedProject = ProjectSettingsLoader.Load(new ProjectSettingsFileInfo(settingsFile, (contextObj as Project).FullName), false).Project is EmbeddedProjectSubsystemSettings;
                }
                catch
                {
                }

                _IsEmbeddedProjectDict[settingsFile] = new IsEmbeddedProjectEntry() { IsEmbedded = isEmbeddedProject, CheckTime = DateTime.Now };
                return isEmbeddedProject;
            }
            catch
            {
                return false;
            }
        }

        struct IsEmbeddedProjectEntry
        {
            public bool IsEmbedded;
            public DateTime CheckTime;
        }
    }

    private class CustomGDBSession : MenuCommandHandler
    {
        public CustomGDBSession(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.Custom, false, WindowEvent.Event258, "{48EA4A80-F14E-4107-88FA-8D0016F30B9C}") { }

        public override void Execute()
        {
            // The package index is loaded before the license check, so the Quick Debug window can
            // list packages.
            PackageIndex.EnsureLoaded();

            if (!LicensingUtils.IsFeatureSupported(LicensingUtils.SupportedFeature.CustomShortcuts))
            {
                ErrorReporter.ShowError("You need to upgrade to the Custom Edition to use this feature");
                return;
            }

            QuickDebugWindow wnd = new QuickDebugWindow();
            if (wnd.ShowDialog() != DialogResult.OK)
                return;

            var preset = wnd.GetCurrentPreset();
            if (preset == null)
                return;

            if (wnd.ShouldSaveCurrentPreset())
                preset.Save();

            // Remembered so ResolveLaunchOptions can replay this preset while Quick Debug
            // interception is on.
            QuickDebugPreset.LastUsedPreset = preset;

            AddIn.LaunchDebugTargetWithOptions(new GDBSessionLaunchOptions { QuickDebugPreset = preset, PresetFileName = preset.FileName });
        }
    }

    private class DebugCustomAPKFile : MenuCommandHandler
    {
        public DebugCustomAPKFile(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.Custom, true, WindowEvent.Event522, "{48EA4A80-F14E-4107-88FA-8D0016F30B9C}") { }

        public override void Execute()
        {
            // Allowed when either feature is licensed.
            if (!LicensingUtils.IsFeatureSupported(LicensingUtils.SupportedFeature.CustomShortcuts) && !LicensingUtils.IsFeatureSupported(LicensingUtils.SupportedFeature.Android))
            {
                ErrorReporter.ShowError("You need to upgrade to the Ultimate Edition to use this feature!");
                return;
            }

            if (!SettingsManager.GetSettings().AndroidChecks.SDKAndNDKValid)
            {
                if (ErrorReporter.Ask("Android SDK/NDK paths are not set correctly. Do you want to set them now?"))
                    new AndroidSettingsWindow().ShowDialog();

                if (!SettingsManager.GetSettings().AndroidChecks.SDKAndNDKValid)
                    return;
            }

            AndroidQuickDebugWindow dlg = new AndroidQuickDebugWindow();
            if (dlg.ShowDialog() != DialogResult.OK)
                return;

            var preset = dlg.GetCurrentPreset();
            if (preset == null)
                return;

            if (dlg.ShouldSaveCurrentPreset())
                preset.Save();

            AddIn.LaunchDebugTargetWithOptions(new GDBSessionLaunchOptions { AndroidQuickDebugPreset = preset });
        }
    }

    private class AboutObraVik : MenuCommandHandler
    {
        public AboutObraVik(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.Custom, false, WindowEvent.Event256, null)
        {
            ((SettingsMenuCommand)this).isVisibleOnly = true;
        }

        public override void Execute() => new AboutWindow().ShowDialog();
    }

    private class AboutVisualKernel : MenuCommandHandler
    {
        public AboutVisualKernel(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.Custom, false, WindowEvent.Event1025, null)
        {
            ((SettingsMenuCommand)this).isVisibleOnly = true;
        }

        public override void Execute() => new AboutWindow().ShowDialog();
    }

    private class ManageSourceCache : MenuCommandHandler
    {
        public ManageSourceCache(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.ManageCache, false, WindowEvent.Event274, null) { }

        public override void Execute() => new SymbolCacheManagerWindow().ShowDialog();
    }

    private class ManageSavedHosts : MenuCommandHandler
    {
        public ManageSavedHosts(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.ManageCache, false, WindowEvent.Event278, null) { }

        public override void Execute() => new ManageHostsWindow().ShowDialog();
    }

    private class ManageSharedFolders : MenuCommandHandler
    {
        public ManageSharedFolders(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.ManageCache, false, WindowEvent.Event280, null) { }

        public override void Execute() => new SharedFolderConfigurationWindow().ShowDialog();
    }

    private class ManageEmbeddedTools : MenuCommandHandler
    {
        public ManageEmbeddedTools(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.PackageManager, false, WindowEvent.Event284, null) { }

        public override void Execute()
        {
            AssemblyRegistry.SetupAssemblyToleranceRules(typeof(BoardSupportPackage).Assembly);
            new ObraVik.GUI.WPF.PackageManagerWindow((ObraVik.GUI.WPF.PackageListDataObject)null, default(GalleRio.FixedPackageFilter), default(BSPEngine.ToolchainType)).ShowDialog();
        }
    }

    private class NewWindowsConfiguration : MenuCommandHandler
    {
        public NewWindowsConfiguration(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.Custom, false, WindowEvent.Event281, WindowsBSPGUID) { }

        public override void Execute()
        {
            try
            {
                var activeProject = ProjectResolver.GetActiveProject(AddIn.DteObject);
                if (activeProject == null)
                    throw new Exception("Please select a project in Solution Explorer before running this command.");

                var conf = new WindowsConfigurationForm();

                var prj = AddIn.LoadProjectSettings(activeProject);

                if (prj.GetProjectSubsystem() is CustomProjectSubsystem)
                    throw new Exception("Creating Windows configurations is only supported for Windows, Linux and native Visual C++ projects.");

                var adapter = WrapProject(activeProject);
                var newConfig = conf.CreateConfiguration(prj, adapter, "NewWindowsConfiguration");
                if (newConfig != null)
                {
                    if (newConfig is IMakeConfiguration)
                        ConfigurationSelections.StoreBuildConfiguration(adapter.VCProject, (IMakeConfiguration)newConfig);

                    bool allConfigAdded;
                    SolutionConfigurationHelper.ApplyConfiguration(AddIn.DteObject.Solution, activeProject, newConfig.Name, newConfig.PlatformName, true, out allConfigAdded);
                }

                if (SettingsManager.ShouldWarnAboutUnregisteredPackages())
                    ErrorReporter.WarnAboutUnregisteredPackages();
            }
            catch (Exception e)
            {
                ErrorReporter.ReportException(e);
            }
        }
    }

    private class NewLinuxConfiguration : MenuCommandHandler
    {
        public NewLinuxConfiguration(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.Custom, false, WindowEvent.Event282, WindowsBSPGUID) { }

        public override void Execute()
        {
            try
            {
                var activeProject = ProjectResolver.GetActiveProject(AddIn.DteObject);
                if (activeProject == null)
                    throw new Exception("Please select a project in Solution Explorer before running this command.");

                var conf = new LinuxConfigurationForm();

                var prj = AddIn.LoadProjectSettings(activeProject);

                if (prj.GetProjectSubsystem() is CustomProjectSubsystem)
                    throw new Exception("Creating Linux configurations is only supported for Windows, Linux and native Visual C++ projects.");

                var adapter = WrapProject(activeProject);
                var newConfig = conf.CreateConfiguration(prj, adapter, "NewLinuxConfiguration");
                if (newConfig != null)
                {
                    if (newConfig is IMakeConfiguration)
                        ConfigurationSelections.StoreBuildConfiguration(adapter.VCProject, (IMakeConfiguration)newConfig);

                    bool allConfigAdded;
                    SolutionConfigurationHelper.ApplyConfiguration(AddIn.DteObject.Solution, activeProject, newConfig.Name, newConfig.PlatformName, true, out allConfigAdded);
                }

                if (SettingsManager.ShouldWarnAboutUnregisteredPackages())
                    ErrorReporter.WarnAboutUnregisteredPackages();
            }
            catch (Exception e)
            {
                ErrorReporter.ReportException(e);
            }
        }
    }

    private partial class ProgramArguments : RecentItemsCommand, IWithFinalizer
    {
        private ObraVikAddIn Instance;

        public ProgramArguments(ObraVikAddIn parent) : base(parent.CommonPackage, InputCode.Code768, InputCode.Code769)
        {
            Instance = parent;
        }

        /// <summary>
        /// The combo shows the startup executable's arguments and is disabled when they cannot be
        /// extracted.
        /// </summary>
        public void OnBeforeShowingCommands(ObraVikProjectSettings2 prj)
        {
            if (prj == null)
                return;

            string args;
            if (TryExtractMainExeArgs(prj, out args))
            {
                AddItems(new string[] { args });
                CommandsEnabled = true;
                return;
            }

            CommandsEnabled = false;
        }

        protected override void OnRecentChanged()
        {
            var settingsFile = Instance.GetStartupSettings();

            if (settingsFile == null)
                return;

            // The new arguments are written to the startup settings only when replacement
            // succeeded. Save errors are reported, not thrown.
            if (TryReplaceMainExeArgs(settingsFile, ((PairedMenuCommands)this).selectedValue))
            {
                try
                {
                    settingsFile.SaveOrThrow();
                }
                catch (Exception e)
                {
                    ErrorReporter.ReportException(e);
                }
            }
        }
    }

    private class RunCustomActionListToolbar : CommandGroup
    {
        ObraVikAddIn Instance;

        string _SettingsFileName;
        DateTime _SettingsFileTimestamp;

        ProjectSettingsBuilder _Context;

        public RunCustomActionListToolbar(ObraVikAddIn parent) : base(parent.CommonPackage, InputCode.Code770, InputCode.Code771, WindowEvent.Event532, "{F1536EF8-92EC-443C-9ED7-FDADF150DA82}")
        {
            Instance = parent;
            listCommand.Selected += RefreshValues;
            toggleCommand.Invoked += ExecuteInternal;
            toggleCommand.useEnabledState = true;
        }

        protected void ExecuteInternal(object sender, EventArgs e)
        {
            // The index must be inside the current action list; otherwise the click is ignored.
            if (_Context == null || _Context.CustomActions.GetActionCount() < 0 || listCommand.selectedIndex >= _Context.CustomActions.GetActionCount())
                return;

            _Context.CustomActions.ExecuteAction(listCommand.selectedIndex);
        }

        protected void RefreshValues(object sender, EventArgs e)
        {
            var prj = ProjectResolver.GetActiveProject(Instance.DteObject);
            if (prj == null)
            {
                ((PairedMenuCommands)listCommand).history.Clear();
                ((PairedMenuCommands)listCommand).selectedValue = null;
                toggleCommand.ConfigEnabled = false;
                return;
            }

            var projInfo = LaunchSettings.ToFileInfo(ProjectResolver.GetLaunchSettings(prj, false, null));

            ObraVikProjectSettings2 settings = null;

            // Nothing is reloaded while the same settings file keeps its last-write time. A
            // failure to read the time falls through to a reload.
            if (projInfo.SettingsFile == _SettingsFileName && !string.IsNullOrEmpty(projInfo.SettingsFile))
            {
                try
                {
                    if (File.GetLastWriteTime(projInfo.SettingsFile) == _SettingsFileTimestamp)
                        return;
                }
                catch
                {
                }
            }

            try
            {
                if (projInfo.SettingsFileExists)
                {
                    settings = ProjectSettingsLoader.Load(projInfo, false);
                    _SettingsFileName = projInfo.SettingsFile;
                    _SettingsFileTimestamp = File.GetLastWriteTime(projInfo.SettingsFile);
                }
            }
            catch
            {
            }

            // With no settings, or no shortcuts and no project extension, the list is emptied and
            // the toolbar button disabled.
            if (settings == null || ((settings.CustomShortcuts == null || settings.CustomShortcuts.Shortcuts.Count < 1) && settings.ProjectExtension == null))
            {
                ((PairedMenuCommands)listCommand).history.Clear();
                ((PairedMenuCommands)listCommand).selectedValue = null;
                toggleCommand.ConfigEnabled = false;
                return;
            }

            // The previous context is disposed before being replaced. Dispose errors are ignored.
            if (_Context != null)
                try
                {
                    ((DisposableSettings)_Context).Dispose();
                }
                catch
                {
                }

            _Context = new ProjectSettingsBuilder(settings, null, true, null);
            _SettingsFileName = settings.SavedFileName;

            ((PairedMenuCommands)listCommand).history.Clear();
            for (int i = 0; i < _Context.CustomActions.GetActionCount(); i++)
                ((PairedMenuCommands)listCommand).history.Add(_Context.CustomActions.GetActionName(i));

            // The first action is preselected whenever the list is not empty.
            if (((PairedMenuCommands)listCommand).history != null && ((PairedMenuCommands)listCommand).history.Count > 0)
            {
                ((PairedMenuCommands)listCommand).selectedValue = ((PairedMenuCommands)listCommand).history[0];
                listCommand.selectedIndex = 0;
            }

            toggleCommand.ConfigEnabled = true;
        }
    }

    private class CustomActionsList : SelectionMenuCommand
    {
        ObraVikAddIn Instance;
        List<CommandID> CustomActionCommandIds;

        ProjectSettingsBuilder Context;

        string _LastKnownSettingsFile;
        static bool _CachedStateValid;
        string _CachedFirstCommandText;

        /// <summary>
        /// Static, so one call invalidates every instance's cache.
        /// </summary>
        public static void InvalidateCache()
        {
            _CachedStateValid = false;
        }

        public CustomActionsList(ObraVikAddIn parent) : base(parent.CommonPackage, WindowMessage.Message1280)
        {
            Instance = parent;
        }

        /// <summary>
        /// Without extra actions the item opens project properties. Otherwise it runs action 0,
        /// whose name is the item text.
        /// </summary>
        public override void OnSelectedItemChanged(object obj)
        {
            if (CustomActionCommandIds == null)
            {
                var prj = ProjectResolver.GetActiveProject(Instance.DteObject);
                if (prj == null)
                    return;

                GDBProjectProperties.ExecuteForProject(Instance, prj);
                return;
            }

            Context.CustomActions.ExecuteAction(0);
        }

        protected override bool ComputeVisibility(object contextObj, ref bool enabled)
        {
            var prj = ProjectResolver.GetActiveProject(Instance.DteObject);
            if (prj == null)
                return false;

            var projInfo = ProjectResolver.GetLaunchSettings(prj, false, null);

            // The cached result is reused while the settings file path is unchanged and no
            // invalidation happened. That avoids reloading settings on every menu query.
            if (projInfo.SettingsFile == _LastKnownSettingsFile && _CachedStateValid)
            {
                if (CustomActionCommandIds != null || (projInfo.SettingsFile != null && SettingsManager.GetSettings().Common.GUI.EnableCustomActionsMenuForAllObraVikProjects))
                {
                    Text = _CachedFirstCommandText;
                    return true;
                }
                else
                    return false;
            }

            _LastKnownSettingsFile = projInfo.SettingsFile;
            _CachedStateValid = true;

            var oleMenuCommandService = package.GetOleMenuCommandService();
            if (oleMenuCommandService == null)
                return false;

            if (CustomActionCommandIds != null)
            {
                // Commands added for the previous settings are removed before new ones are
                // registered, so ids are not registered twice.
                for (int i = 0; i < CustomActionCommandIds.Count; i++)
                {
                    var existingCommand = oleMenuCommandService.FindCommand(CustomActionCommandIds[i]);
                    if (existingCommand != null)
                        oleMenuCommandService.RemoveCommand(existingCommand);
                }
            }

            CustomActionCommandIds = null;

            if (!LicensingUtils.IsFeatureSupported(LicensingUtils.SupportedFeature.CustomShortcuts))
                return false;

            if (projInfo.SettingsFile == null)
                return false;

            var settings = ProjectSettingsLoader.Load(LaunchSettings.ToFileInfo(projInfo), false);

            if (settings == null)
                return false;

            bool hasNoCommands;

            // hasNoCommands is true either when there are no shortcuts and no extension, or when
            // the built context reports zero actions.
            if ((settings.CustomShortcuts == null || settings.CustomShortcuts.Shortcuts.Count == 0) && settings.ProjectExtension == null)
                hasNoCommands = true;
            else
            {
                if (Context != null)
                    try
                    {
                        ((DisposableSettings)Context).Dispose();
                    }
                    catch
                    {
                    }

                Context = new ProjectSettingsBuilder(settings, null, true, null);
                hasNoCommands = Context.CustomActions.GetActionCount() == 0;
            }

            if (hasNoCommands)
            {
                if (SettingsManager.GetSettings().Common.GUI.EnableCustomActionsMenuForAllObraVikProjects)
                {
                    Text = _CachedFirstCommandText = "Define custom shortcuts in ObraVik Project Properties";
                    return true;
                }

                return false;
            }

            CustomActionCommandIds = new List<CommandID>();

            Text = _CachedFirstCommandText = Context.CustomActions.GetActionName(0);

            // Action 0 is this item itself. Actions from 1 up get command ids at commandIndex + i.
            // For example, with commandIndex 100, action 2 gets id 102.
            for (int i = 1; i < Context.CustomActions.GetActionCount(); i++)
            {
                var id = new CommandID(PackageGuids.DebugEngineGuidValue, (int)commandIndex + i);
                CustomActionCommandIds.Add(id);
                var mcs = new OleMenuCommand(OnCustomActionExecute, id);
                mcs.BeforeQueryStatus += OnCustomActionQueryStatus;
                oleMenuCommandService.AddCommand(mcs);
            }

            return true;
        }

        private void OnCustomActionQueryStatus(object sender, EventArgs e)
        {
            var command = sender as OleMenuCommand;
            if (command != null)
            {
                // The id is mapped back to its action index. Ids outside 1 to the number of extra
                // commands are ignored.
                var index = command.CommandID.ID - (int)commandIndex;
                if (index >= 1 && index <= CustomActionCommandIds.Count)
                    command.Text = Context.CustomActions.GetActionName(index);
            }
        }

        private void OnCustomActionExecute(object sender, EventArgs e)
        {
            var command = sender as OleMenuCommand;
            if (command != null)
            {
                var index = command.CommandID.ID - (int)commandIndex;
                if (index >= 1 && index <= CustomActionCommandIds.Count)
                    Context.CustomActions.ExecuteAction(index);
            }
        }
    }

    private class ShowCppEngineStatus : MenuCommandHandler
    {
        public ShowCppEngineStatus(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.Custom, false, WindowEvent.Event287, null) { }
        public override void Execute() => AddIn._EngineStatusTWFactory.ShowToolWindow(null, false);
    }

    private class ShowDiagnosticsConsole : MenuCommandHandler
    {
        public ShowDiagnosticsConsole(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.Custom, false, WindowEvent.Event294, null) { }
        public override void Execute() => AddIn._DiagnosticsTWFactory.ShowToolWindow(null, true);
    }

    private class ExportProjectTemplate : MenuCommandHandler
    {
        public ExportProjectTemplate(ObraVikAddIn parent) : base(parent, SubgroupCommandCategory.DebugGDBProject, false, WindowEvent.Event296, null) { }

        /// <summary>
        /// Unsaved solution items are saved only if dirty. Any nonzero result, such as a user
        /// cancel, aborts the export and is logged in hex.
        /// </summary>
        static bool SaveUnsavedProjects(DTE dte)
        {
            var sp = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)dte);
            int err0 = ((IVsSolution)sp.GetService(typeof(SVsSolution))).SaveSolutionElement((uint)__VSSLNSAVEOPTIONS.SLNSAVEOPT_SaveIfDirty, null, 0);
            if (err0 == 0)
                return true;

            Logging.Logger.Log(string.Format("Canceling project template export, SaveSolutionElement() returned 0x{0:x8}", err0));
            return false;
        }

        public override void Execute()
        {
            try
            {
                if (!LicensingUtils.IsFeatureSupported(LicensingUtils.SupportedFeature.CustomShortcuts))
                    throw new Exception("This feature requires the Custom edition or higher");

                if (!SaveUnsavedProjects(AddIn.Dte))
                    return;

                using (var dlg = new ExportProjectTemplateWindow())
                    dlg.ShowDialog();
            }
            catch (Exception e)
            {
                ErrorReporter.ReportException(e);
            }
        }

        public override bool Available
        {
            get => base.Available;
            // Setting this to true has no effect unless custom shortcuts are licensed.
            set => base.Available = value && LicensingUtils.IsFeatureSupported(LicensingUtils.SupportedFeature.CustomShortcuts);
        }
    }

    class AddVisualWatch : SelectionMenuCommand
    {
        internal bool Available;

        public AddVisualWatch(ObraVikAddIn parent) : base(parent.CommonPackage, WindowMessage.Message297)
        {
        }

        /// <summary>
        /// Visibility and enabled state both follow the Available flag that session attach and end
        /// set.
        /// </summary>
        protected override bool ComputeVisibility(object contextObj, ref bool enabled)
        {
            enabled = Available;
            return Available;
        }

        public override void OnSelectedItemChanged(object obj)
        {
            var expr = package.GetExpressionUnderCursor(obj as ProjectItem);
            if (expr != null)
                Instance._VisualWatchTWFactory.ShowToolWindow(w => w.AddWatch(expr, null), true);
        }
    }

    class AddLiveVariableCmd : SelectionMenuCommand
    {
        internal bool Available;

        public AddLiveVariableCmd(ObraVikAddIn parent) : base(parent.CommonPackage, WindowMessage.Message298)
        {
        }

        protected override bool ComputeVisibility(object contextObj, ref bool enabled)
        {
            enabled = Available;
            return Available;
        }

        public override void OnSelectedItemChanged(object obj)
        {
            var expr = package.GetExpressionUnderCursor(obj as ProjectItem);
            if (expr != null)
            {
                Instance._LiveVariablesTWFactory.ShowToolWindow(w =>
                {
                    try
                    {
                        w.AddNewVariableFromExpression(expr);
                    }
                    catch (Exception e)
                    {
                        ErrorReporter.ReportException(e);
                    }
                }, true);
            }

            // The base handler still runs even when no expression is under the cursor.
            base.OnSelectedItemChanged(obj);
        }
    }

    /// <summary>
    /// Bridges the backend to the IDE: debugger state, output panes, documents, projects and tool
    /// windows.
    /// </summary>
    internal class ProgramHost : IBackend, IBackendServices, IDebuggerBackend, ISolutionInformation
    {
        readonly ObraVikAddIn _Instance;
        SynchronizationContext _MainThread;
        int _MainThreadID;
        SessionCleanup _SessionCleanup;
        System.Windows.Forms.Timer _CleanupTimer;
        readonly ObraVikSettings _Settings;
        int _CppServiceThreadID;
        VersionAdapterFactory _Host;
        bool _IsInBreakMode;

        public ProgramHost(ObraVikAddIn instance)
        {
            _Instance = instance;
            _MainThread = instance._MainThread;
            _MainThreadID = System.Threading.Thread.CurrentThread.ManagedThreadId;
            _Settings = SettingsManager.GetSettings();
            _Host = new EngineHost();
            _SessionCleanup = new SessionCleanup();
            _CleanupTimer = new System.Windows.Forms.Timer { Interval = 60000 };
            _CleanupTimer.Tick += OnCleanupTimer;
            _CleanupTimer.Start();

            instance._DebugEvents.OnEnterDesignMode += OnEnterDesignMode;
            instance._DebugEvents.OnEnterRunMode += OnEnterRunMode;
            instance._DebugEvents.OnEnterBreakMode += OnEnterBreakMode;
        }

        public event ValueCallback<string> ProgramOutputWritten;
        public event ThreadStart SessionStarted;
        public event ThreadStart DebuggerPaused;
        public event ThreadStart DebuggerResumed;

        private void OnEnterDesignMode(dbgEventReason reason)
        {
            IsInBreakMode = false;
        }

        private void OnEnterRunMode(dbgEventReason reason)
        {
            IsInBreakMode = false;
            DebuggerResumed?.Invoke();
        }

        private void OnEnterBreakMode(dbgEventReason reason, ref dbgExecutionAction action)
        {
            IsInBreakMode = true;
            DebuggerPaused?.Invoke();
        }

        private void OnSessionStarting()
        {
            SessionStarted?.Invoke();
        }

        public ObraVikSettings UserSettingsStore => _Settings;
        public bool IsInOnAddInReady => _Instance._InOnAddInReady;
        public SynchronizationContext MainThreadSync => _MainThread;

        public int CppLanguageServiceThreadID
        {
            get { return _CppServiceThreadID; }
            private set { _CppServiceThreadID = value; }
        }

        public bool IsMainThread => _MainThreadID == System.Threading.Thread.CurrentThread.ManagedThreadId;

        public SessionCleanup SessionCleanup => _SessionCleanup;

        public VersionAdapterFactory Host
        {
            get { return _Host; }
            private set { _Host = value; }
        }

        public IBackendServices Services => this;

        /// <summary>
        /// Projects of this kind are containers. Their project items are searched recursively and
        /// only real projects are yielded. A sub-item whose cast fails is skipped.
        /// </summary>
        IEnumerable<IGeneratedProject> JoinProjects(Project tmp)
        {
            if (tmp.Kind.Equals("{66A26720-8FB5-11D2-AA7E-00C04F688DDE}", StringComparison.OrdinalIgnoreCase))
            {
                foreach (ProjectItem subItem in tmp.ProjectItems)
                {
                    if (!(subItem.Object is Project))
                        continue;

                    Project subPrj = null;
                    try
                    {
                        subPrj = (Project)subItem.Object;
                    }
                    catch
                    {
                    }

                    if (subPrj == null)
                        continue;

                    foreach (var r in JoinProjects(subPrj))
                        yield return r;
                }

                yield break;
            }

            yield return new VsProjectWrapper(_Instance, tmp);
        }

        public IEnumerable<IGeneratedProject> AllProjects
        {
            get
            {
                // DTE project collections are 1-based, so i + 1 is used. A project that fails to
                // load is skipped.
                int count = _Instance.DteObject.Solution.Projects.Count;
                for (int i = 0; i < count; i++)
                {
                    Project tmp = null;
                    try
                    {
                        tmp = _Instance.DteObject.Solution.Projects.Item(i + 1);
                    }
                    catch
                    {
                    }
                    if (tmp == null)
                        continue;
                    foreach (var r in JoinProjects(tmp))
                        yield return r;
                }
            }
        }

        public IDebuggerBackend DebuggerBackend => this;

        public string GetStartupProjectGuid()
        {
            Project startup = ProjectResolver.GetStartupProject(_Instance.DteObject);
            return startup == null ? null : GetProjectGuid(startup);
        }

        public IGeneratedProject GetProjectInformation(string projectGuid)
        {
            return AllProjects.FirstOrDefault(p => GetProjectGuid((Project)((VsProjectWrapper)p).DTEObject) == projectGuid);
        }

        /// <summary>The project's GUID as the solution knows it, e.g. "{11111111-2222-3333-4444-555555555555}"</summary>
        string GetProjectGuid(Project project)
        {
            IVsHierarchy hierarchy = null;
            _Instance.CommonPackage.GetService<SVsSolution, IVsSolution>()?.GetProjectOfUniqueName(project.UniqueName, out hierarchy);
            Guid guid = Guid.Empty;
            hierarchy?.GetGuidProperty(Microsoft.VisualStudio.VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ProjectIDGuid, out guid);
            return guid.ToString("B").ToUpperInvariant();
        }

        /// <summary>
        /// The project wrappers that a caller keeps for a while (the C/C++ engine's include-directory
        /// updates), by project file, until it removes them again.
        /// </summary>
        readonly Dictionary<string, IGeneratedProject> _Wraps = new Dictionary<string, IGeneratedProject>(StringComparer.OrdinalIgnoreCase);

        public IGeneratedProject GetWrapFromFile(string projectPath)
        {
            lock (_Wraps)
            {
                if (!_Wraps.TryGetValue(projectPath, out IGeneratedProject wrap))
                    _Wraps[projectPath] = wrap = GetProjectByPath(projectPath);
                return wrap;
            }
        }

        public void RemoveWrapFromTable(string projectPath)
        {
            lock (_Wraps)
                _Wraps.Remove(projectPath);
        }

        /// <summary>A project's settings file was saved: the add-in and the C/C++ engine read it again</summary>
        public void ReloadProjectSettingsInIDE(string projectPath)
        {
            _Instance.RefreshProjectSettings();
            CustomActionsList.InvalidateCache();
            InvalidateLanguageSettings(projectPath);
        }

        public Type ContextType => typeof(ObraVikAddIn);

        public string CurrentFunctionName => _Instance.Dte.Debugger.CurrentStackFrame.FunctionName;

        public FrameAndThreadID CurrentFrameAndThread
        {
            get
            {
                try
                {
                    // Outside break mode, and on any failure, both ids are -1.
                    if (!IsInBreakMode)
                        return new FrameAndThreadID { ThreadID = -1, FrameID = -1 };

                    // The engine answers this expression as "frame:thread". For example, "3:12"
                    // gives FrameID 3 and ThreadID 12. Fewer than two parts count as unknown.
                    var parts = _Instance.DteObject.Debugger.GetExpression("$FRAMEANDTHREAD", false, -1)?.Value?.Split(':');
                    if (parts == null || parts.Length < 2)
                        return new FrameAndThreadID { FrameID = -1, ThreadID = -1 };

                    return new FrameAndThreadID { FrameID = int.Parse(parts[0]), ThreadID = int.Parse(parts[1]) };
                }
                catch
                {
                    return new FrameAndThreadID { ThreadID = -1, FrameID = -1 };
                }
            }
        }

        public bool IsInBreakMode
        {
            get { return _IsInBreakMode; }
            private set { _IsInBreakMode = value; }
        }

        public string CurrentProject => _Instance.StartupProject?.FullName;

        public IProgressPresenter ProgressPresenter => _Instance._GDBSessionTWFactory?.GetControl()?.Control?.ProgressPresenter;

        public IProgressPresenter GetProgressHost() => ProgressPresenter;

        /// <summary>The debugged program has reached its entry point: the session has started, so the session window's progress gives way</summary>
        public void OnEntryPointReached()
        {
            var presenter = ProgressPresenter;
            if (presenter != null)
                _Instance._MainThread.Post(state => presenter.IsActive = false, null);
        }

        public void EnableAllMenuCommands()
        {
            _Instance.CommonPackage.EnableAllCommands();
        }

        /// <summary>
        /// Writing is thread-safe. A disabled pane is null, so its message is dropped.
        /// </summary>
        public void WriteOutput(OutputPaneKind pane, string message, bool appendNewLine)
        {
            if (appendNewLine)
                message += "\n";

            switch (pane)
            {
                case OutputPaneKind.Launcher:
                    _Instance._LauncherOutput?.OutputStringThreadSafe(message);
                    break;
                case OutputPaneKind.Program:
                    _Instance._ProgramOutput?.OutputStringThreadSafe(message);
                    break;
                case OutputPaneKind.CustomActions:
                    _Instance._CustomActionsOutput?.OutputStringThreadSafe(message);
                    break;
            }
        }

        public _ResultType RunWithProgress<_ResultType>(ProgressOperation<_ResultType> operation, string title, ProgressContext context, params string[] details)
        {
            // The title is echoed to program output. A foreground progress host gets first try,
            // and the main-thread progress dialog is used only when none accepts the operation.
            WriteProgramOutput("--- " + title + " ---");
            _ResultType result = default(_ResultType);

            IBackendServices services = Services;
            bool handled;
            if (services == null)
                handled = false;
            else
                handled = services.GetProgressHost()?.TryRunInForeground(r => result = operation(r), title, context, details) == true;

            if (handled)
                return result;

            return PackageHost.RunOnMainThread<_ResultType>(() => ProgressRunner.Run<_ResultType>(operation, "ObraVik", title, context, 0, details));
        }

        public _ResultType RunWithProgress<_ResultType>(ProgressOperation<_ResultType> operation, string title, int flags, params string[] details)
        {
            WriteProgramOutput("--- " + title + " ---");
            _ResultType result = default(_ResultType);

            IBackendServices services = Services;
            bool handled;
            if (services == null)
                handled = false;
            else
                handled = services.GetProgressHost()?.TryRunInForeground(r => result = operation(r), title, null, details) == true;

            if (handled)
                return result;

            return PackageHost.RunOnMainThread<_ResultType>(() => ProgressRunner.Run<_ResultType>(operation, "ObraVik", title, null, flags, details));
        }

        public void ShowErrorAsync(string message)
        {
            _Instance._MainThread.Post(state => ErrorReporter.ShowWarning(message), null);
        }

        public void WriteProgramOutput(string text)
        {
            ProgramOutputWritten?.Invoke(text);
        }

        public void UnhandledExceptionOccured(Exception e, string strSource)
        {
            WriteProgramOutput(strSource + ": " + e.Message);
        }

        public void CheckOutFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                    return;

                if (_Instance.DteObject.SourceControl.IsItemUnderSCC(path))
                    _Instance.DteObject.SourceControl.CheckOutItem(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Assigning the current hex mode back to itself is how the debugger windows are made to
        /// refresh.
        /// </summary>
        public void RefreshDebugger()
        {
            _Instance.DteObject.Debugger.HexDisplayMode = _Instance.DteObject.Debugger.HexDisplayMode;
        }

        public void ExecuteMenuCommand(string command, string arg)
        {
            _Instance.DteObject.ExecuteCommand(command, arg);
        }

        public void PerformDebuggerOperation(DebuggerOperation operation, bool wait)
        {
            switch (operation)
            {
                case DebuggerOperation.StepInto:
                    _Instance.Dte.Debugger.StepInto(wait);
                    break;
                case DebuggerOperation.StepOut:
                    _Instance.Dte.Debugger.StepOut(wait);
                    break;
                case DebuggerOperation.StepOver:
                    _Instance.Dte.Debugger.StepOver(wait);
                    break;
                default:
                    _Instance.DteObject.Debugger.Go(false);
                    break;
            }
        }

        public string Preprocess(string content)
        {
            return _Instance.DteObject.Debugger.GetExpression("$PREPROCESS:" + content, false, -1)?.Value;
        }

        public ObraVikProjectSettings2 GetStartupProjectSettings()
        {
            var prj = _Instance.StartupProject;
            if (prj == null)
                return null;

            ObraVikProjectSettings2 res;
            ProjectExtensionLoader.TryLoadSettings(_Instance.DteObject, prj, out res);
            return res;
        }

        public string SelectedConfigurationName()
        {
            var prj = _Instance.StartupProject;
            if (prj == null)
                return null;
            return prj.ConfigurationManager.ActiveConfiguration.ConfigurationName;
        }

        /// <summary>
        /// Save options passed to IVsWindowFrame.CloseFrame. A null save closes without saving,
        /// true saves if dirty, and false prompts.
        /// </summary>
        const uint CloseWithoutSaving = 0x10400;
        const uint CloseSavingIfDirty = 0x10200;
        const uint CloseWithPrompt = 0x10100;

        public DocumentCloseResult CloseDocument(string path, bool? save)
        {
            IVsUIHierarchy hierarchy; uint id; IVsWindowFrame frame;

            if (VsShellUtilities.IsDocumentOpen(new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)_Instance.Dte), path, Guid.Empty, out hierarchy, out id, out frame) && hierarchy != null)
            {
                uint saveOptions = CloseWithoutSaving;

                if (save.HasValue)
                    saveOptions = save.Value ? CloseSavingIfDirty : CloseWithPrompt;

                // Any result other than 0 from CloseFrame counts as a failure.
                if (frame.CloseFrame(saveOptions) == 0)
                    return DocumentCloseResult.Success;
                else
                    return DocumentCloseResult.Failed;
            }

            return DocumentCloseResult.DocumentNotFound;
        }

        public IGeneratedProject GetProjectByPath(string path)
        {
            var tmp = ProjectResolver.FindProjectByFullName(_Instance.DteObject, path);
            if (tmp == null)
                return null;
            return new VsProjectWrapper(_Instance, tmp);
        }

        public IDocumentEditor OpenFile(string path, int lineToScrollTo = -1)
        {
            // The all-zero view GUID asks for the default view. Scrolling acts on the active
            // document, and a failure to scroll is ignored.
            var wnd = _Instance.DteObject.ItemOperations.OpenFile(path, "{00000000-0000-0000-0000-000000000000}");

            if (lineToScrollTo != -1)
                try
                {
                    (_Instance.DteObject.ActiveDocument.Selection as TextSelection).GotoLine(lineToScrollTo, false);
                }
                catch
                {
                }

            if (wnd?.Document == null)
                return null;
            return new DocumentSourceWrapper(wnd.Document);
        }

        public void RefreshLiveVariables()
        {
            _Instance._LiveVariablesTWFactory.InvokeOnControl(c => c.Refresh());
        }

        public void ShowProfilingReport(string reportFile, string projectPath)
        {
            _Instance._ProfilingReportsTWFactory?.InvokeOnControl(c => c.LoadReport(reportFile, projectPath));
        }

        public void RefreshRegisters()
        {
            _Instance._EmbeddedRegistersTWFactory?.InvokeOnControl(c => c.Refresh());
        }

        public void TryFocusOnLiveVariable(string name, string mangledName, ulong address, ScalarVariableType scType)
        {
            _Instance._LiveVariablesTWFactory?.ShowToolWindow(c => c.ActivateVariable(name, mangledName, address, scType), true);
        }

        /// <summary>
        /// Each listener is resumed and then suspended, leaving it in the suspended state until the
        /// next session starts it.
        /// </summary>
        public void OnSessionEnded()
        {
            _Instance._MainThread.Post(_Instance.SetViewLogAvailable, false);
            _Instance._MemoryAccessor = null;

            foreach (var listener in _Instance._LifecycleListeners)
            {
                // The order matters: Suspend runs last, so the final state is suspended.
                listener.Resume();
                listener.Suspend();
            }

            _Instance._AddVisualWatchCommand.Available = false;
            _Instance._AddLiveVariableCommand.Available = false;
            _Instance.CommonPackage.GetCppLanguageServiceInstance()?.RescanProject(null);

            var sessionControl = _Instance._GDBSessionTWFactory.GetControl();
            if (sessionControl != null)
                sessionControl.Control.ProgressPresenter.IsActive = false;
        }

        public void SetText(string text)
        {
            if (_Instance._StatusBar != null)
                _Instance._StatusBar.SetText(text);
        }

        public void ReloadProjectInLanguageService(string projectPath)
        {
            _Instance.CommonPackage.GetCppLanguageServiceInstance().ResetProject(projectPath);
        }

        public void LaunchSession(GDBSessionLaunchOptions options)
        {
            _Instance.LaunchDebugTargetWithOptions(options);
        }

        public void OnEngineSettingsChanged()
        {
            ObraVikPackageCommon.EngineEnabledPropertyInstance?.OnValueChanged();
            InvalidateLanguageSettings(null);
        }

        public GalleRio.CppEngine.ICppLanguageService GetCppLanguageService()
        {
            return CppEngine2.Instance;
        }

        public void SelectStackFrame(int index)
        {
            // index is 0-based and StackFrames is 1-based. Index 0 selects Item(1).
            _Instance.Dte.Debugger.CurrentStackFrame = _Instance.Dte.Debugger.CurrentThread.StackFrames.Item(index + 1);
        }

        public void AddVisualWatch(string expression, object tag = null)
        {
            ObraVikAddIn.Instance._VisualWatchTWFactory.ShowToolWindow(c => c.AddWatch(expression, tag), true);
        }

        public IGeneratedProject GetProjectBySettingsFile(string settingsFile)
        {
            Project prj = ProjectResolver.FindProjectBySettingsFile(_Instance.Dte, settingsFile);
            if (prj == null)
                throw new Exception("No project in the solution corresponds to " + settingsFile);
            return WrapProject(prj);
        }

        public void AddExplicitWatch(RealtimeWatchRequest request)
        {
            ToolWindowHost<ToolWindowAdapter<RealTimeWatchToolControl>, RealTimeWatchToolWindow>.ControlAction addWatch = c =>
            {
                try
                {
                    c.Control.AddExplicitWatch(request);
                }
                catch (Exception e)
                {
                    ErrorReporter.ReportException(e);
                }
            };

            // On the main thread the window is shown directly. Elsewhere Send blocks until the
            // main thread has run it. Errors are reported on both paths.
            if (IsMainThread)
            {
                ObraVikAddIn.Instance._RealTimeWatchTWFactory.ShowToolWindow(addWatch, true);
                return;
            }

            MainThreadSync.Send(state =>
            {
                try
                {
                    ObraVikAddIn.Instance._RealTimeWatchTWFactory.ShowToolWindow(addWatch, true);
                }
                catch (Exception e)
                {
                    ErrorReporter.ReportException(e);
                }
            }, null);
        }

        public void AddBreakpoint(ulong address)
        {
            try
            {
                // The breakpoint is set by address, formatted as at least 8 hex digits. For
                // example, 0x8000100 becomes "0x08000100".
                _Instance.Dte.Debugger.Breakpoints.Add("", "", 1, 1, "", dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue, "", string.Format("0x{0:x8}", address), 1, "", 0, dbgHitCountType.dbgHitCountTypeNone);
                ErrorReporter.ShowMessage("Breakpoint added. You can use the Breakpoints window to view it.");
            }
            catch (Exception e)
            {
                ErrorReporter.ReportException(e);
            }
        }

        public IProjectWizardHost CreateProjectWizardHost()
        {
            return new SolutionWizardBase(_Instance.Dte, false);
        }

        public string[] GetOpenDocuments()
        {
            return _Instance.Dte.Documents.OfType<Document>().Select(d => d.FullName).ToArray();
        }

        /// <summary>
        /// A document that fails to reopen is logged and skipped, so the rest are still opened.
        /// </summary>
        public void ReopenDocuments(string[] paths)
        {
            if (paths != null)
                foreach (var path in paths)
                    try
                    {
                        OpenFile(path, -1);
                    }
                    catch (Exception e)
                    {
                        Logging.Logger.LogException(e, "Failed to open " + path);
                    }
        }

        public void ShowGDBSession()
        {
            _Instance._GDBSessionTWFactory.ShowToolWindow(null, true);
        }

        public void OnServerConsoleStarting(ServerConsoleInfo info)
        {
            if (info != null && _MainThread != null)
                _MainThread.Post(state => _Instance._GDBServerCTWFactory.ShowToolWindow(c => c.Attach(info.Output, null, false), false), null);
        }

        /// <summary>
        /// The solution is rebuilt with the platform first. When activate is set, the configuration
        /// with the same name on the new platform becomes active, if one exists.
        /// </summary>
        public void AddPlatform(string platform, IEnumerable<string> configurations, bool activate, params IGeneratedProject[] projects)
        {
            new SolutionWizardBase(_Instance.DteObject, false).RebuildSolutionWithConfigurations(platform, configurations, projects);
            if (activate)
            {
                DTE dte = _Instance.Dte;
                string activeName = dte.Solution.SolutionBuild.ActiveConfiguration.Name;
                foreach (SolutionConfiguration2 configuration in dte.Solution.SolutionBuild.SolutionConfigurations)
                {
                    if (configuration.Name == activeName && configuration.PlatformName == platform)
                    {
                        configuration.Activate();
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Idle SSH sessions are cleaned up using the timeout from the user settings, in minutes.
        /// </summary>
        private void OnCleanupTimer(object sender, EventArgs e)
        {
            _SessionCleanup.CleanupIdleSessions(UserSettingsStore.Common.SSH.SSHSessionCleanupTimeoutMinutes);
        }

        private class DocumentSourceWrapper : IDocumentEditor
        {
            private Document _Document;

            public DocumentSourceWrapper(Document document)
            {
                _Document = document;
            }

            public string GetText()
            {
                var selection = _Document.Selection as TextSelection;
                selection.SelectAll();
                return selection.Text;
            }

            /// <summary>
            /// line is 0-based and GotoLine is 1-based. The current line's text is replaced, with a
            /// newline added.
            /// </summary>
            public void ReplaceLine(int line, string text)
            {
                var selection = _Document.Selection as TextSelection;
                selection.GotoLine(line + 1, false);
                selection.Text = text + "\n";
            }
        }
    }

    /// <summary>
    /// Wraps a DTE project for the backend. The DTE object is replaced when the project reloads,
    /// but the original full path is kept so ReloadProperties can find it again.
    /// </summary>
    public class VsProjectWrapper : IGeneratedProject
    {
        private Project _PRJ;
        private readonly ObraVikAddIn _Instance;
        IVCProject _VCP;
        string _FullPath;
        private int _ProjChangedStamp;

        public VsProjectWrapper(ObraVikAddIn b, Project a)
        {
            _PRJ = a;
            _Instance = b;
            _FullPath = _PRJ.FullName;
        }

        public bool IsStartupProject => _Instance.StartupProject == _PRJ;

        public string ProjectName => _PRJ.Name;
        public string SolutionPath => Path.GetDirectoryName(_Instance.DteObject.Solution.FullName);

        public string ActiveConfiguration
        {
            get
            {
                var sln = ProjectResolver.GetSolutionContext(_Instance.DteObject, _PRJ);
                if (sln == null)
                    return null;
                // Formatted as "Configuration|Platform", for example "Debug|Win32", to match
                // NameIncludingPlatform.
                return sln.ConfigurationName + "|" + sln.PlatformName;
            }
        }

        public string TODTargetPath
        {
            get
            {
                object tmp = _PRJ.ConfigurationManager.ActiveConfiguration.Object;
                return tmp.GetType().GetProperty("OutputPath").GetValue(tmp, new object[0]) as string;
            }
        }

        public IEnumerable<IGeneratedProject> ReferencedProjects
        {
            get
            {
                var vsProject = _PRJ.Object as VSLangProj.VSProject;
                if (vsProject == null)
                    yield break;

                foreach (VSLangProj.Reference reference in vsProject.References)
                {
                    // Reference paths are resolved relative to the project directory. References
                    // that match no loaded project are skipped.
                    string path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(_PRJ.FullName), reference.Path));
                    Project referencedProject = ProjectResolver.FindProjectByFullName(_Instance.DteObject, path);
                    if (referencedProject == null)
                        continue;
                    yield return new VsProjectWrapper(_Instance, referencedProject);
                }
            }
        }

        public object DTEObject => _PRJ;

        public string FullPath => _PRJ.FullName;

        public string ActiveConfigurationName
        {
            get
            {
                var sln = ProjectResolver.GetSolutionContext(_Instance.DteObject, _PRJ);
                if (sln == null)
                    return null;
                return sln.ConfigurationName;
            }
        }

        public string UniqueName => _PRJ.UniqueName;

        public bool HasMixedPlatforms => ProjectResolver.HasMixedPlatforms(VCProject);

        public ProjectSettingsFileInfo GetSettingsFileInfo()
        {
            return LaunchSettings.ToFileInfo(ProjectResolver.GetLaunchSettings(_PRJ, false, null));
        }

        public void LaunchProfiler()
        {
            LaunchPerformanceSession.CommandInstance?.DoExecute(_PRJ);
        }

        public IVCProject VCProject
        {
            get
            {
                // The adapter is created lazily and cached. Reloads clear it so a new one is built
                // for the new project object.
                if (_VCP == null)
                {
                    if (_Instance == null) throw new NullReferenceException("VSProjectWrapper: _Instance not set");
                    if (_Instance.Dte == null) throw new NullReferenceException("VSProjectWrapper: DTE object not found");
                    if (_Instance.Dte.Solution == null) throw new NullReferenceException("VSProjectWrapper: solution object not defined");
                    if (_PRJ == null) throw new NullReferenceException("VSProjectWrapper: project object not found");

                    _VCP = EngineHost.GetProjectAdapter(_Instance.DteObject.Solution, _PRJ);
                }

                return _VCP;
            }
        }

        public void AddFilesInPlace(VirtualDirRecord files, bool createSubfolders, bool useVirtualFolders = false)
        {
            int fileCount = files.CountFilesRecursively();
            // At or above the fast import threshold, the project is unloaded, edited directly as
            // MSBuild and reloaded. That avoids adding files one by one through the IDE.
            if (fileCount >= SettingsManager.GetSettings().Common.GUI.FastFileImportThreshold)
            {
                try
                {
                    var dest = CloseProject();

                    try
                    {
                        AddFolderContentFromFileSystem(dest, files, useVirtualFolders);
                    }
                    finally
                    {
                        // The reload runs even when the import fails. Reload failures are ignored
                        // here, and the project is looked up again by path below.
                        try
                        {
                            _Instance.DteObject.ExecuteCommand("Project.ReloadProject", "");
                        }
                        catch
                        {
                        }
                    }

                    _PRJ = ProjectResolver.FindProjectByFullName(_Instance.DteObject, dest);
                    _VCP = null;
                }
                catch (Exception e)
                {
                    // A fast-import failure is shown to the user. The files are not then added the
                    // slow way.
                    ErrorReporter.ShowError("Failed to import project files using fast interface: {0}. Please increase the fast import threshold in Tools->Options->ObraVik.", e, MessageBoxButtons.OK);
                }
            }
            else
            {
                var p = VCProject;

                IProjectFolder incomingFilesContainer;
                IProjectFolder incomingHdrFilesContainer;
                if (!useVirtualFolders)
                {
                    incomingFilesContainer = p.SourceFilesFolder;
                    incomingHdrFilesContainer = p.HeaderFilesFolder;
                }
                else
                    incomingFilesContainer = incomingHdrFilesContainer = p.RootPseudofolder;

                var prjFolder = Path.GetDirectoryName(p.FullPath);

                // More than 10 files get a cancellable progress window. Smaller imports run
                // directly.
                if (fileCount > 10)
                {
                    AwaitableProgress.Execute(r => AddFolderContent(r, files, incomingFilesContainer, incomingHdrFilesContainer, createSubfolders, prjFolder), fileCount);
                    return;
                }

                AddFolderContent(null, files, incomingFilesContainer, incomingHdrFilesContainer, createSubfolders, prjFolder);
            }
        }

        private string CloseProject()
        {
            // The project is saved and selected in Solution Explorer first, because the unload
            // command acts on the selected project.
            _PRJ.Save("");

            var dest = _PRJ.FullName;
            var sln = Path.Combine((string)_Instance.DteObject.Solution.Properties.Item("Name").Value, _PRJ.Name);

            ((DTE2)_Instance.DteObject).ToolWindows.SolutionExplorer.Parent.Activate();
            ((DTE2)_Instance.DteObject).ToolWindows.SolutionExplorer.UIHierarchyItems.Item((string)_PRJ.DTE.Solution.Properties.Item("Name").Value).UIHierarchyItems.Item(_PRJ.Name).Select(vsUISelectionType.vsUISelectionTypeSelect);

            DateTime timeStart = DateTime.Now;
            int retries = 0;

            // Unloading can fail while the IDE is busy. The loop retries, pumping messages between
            // tries. It rethrows only when both limits are passed: more than 5 seconds and more
            // than 10 retries.
            while (true)
            {
                try
                {
                    _PRJ.DTE.ExecuteCommand("Project.UnloadProject", "");
                }
                catch
                {
                    if ((DateTime.Now - timeStart).TotalSeconds > 5 && retries > 10)
                        throw;

                    Application.DoEvents();

                    retries++;
                    continue;
                }

                break;
            }

            return dest;
        }

        /// <summary>
        /// Drops the cached adapter and finds the project again by its original path. If it is
        /// missing and throwIfProjectIsNotReloaded is set, the whole solution is reopened and
        /// polled for up to 10 seconds.
        /// </summary>
        public void ReloadProperties(bool throwIfProjectIsNotReloaded)
        {
            _VCP = null;
            _PRJ = ProjectResolver.FindProjectByFullName(_Instance.DteObject, _FullPath);

            if (_PRJ == null && throwIfProjectIsNotReloaded)
            {
                var slnPath = _Instance.DteObject.Solution.FullName;
                _Instance.DteObject.Solution.Close(true);
                _Instance.DteObject.ExecuteCommand("File.OpenProject", slnPath);

                var start = DateTime.Now;

                while ((DateTime.Now - start).TotalSeconds < 10)
                {
                    Application.DoEvents();
                    _PRJ = ProjectResolver.FindProjectByFullName(_Instance.DteObject, _FullPath);
                    if (_PRJ != null)
                        break;
                }
            }

            // Throws only when the project is still missing, which includes the case where
            // reopening was not attempted.
            if (_PRJ == null)
                throw new Exception(string.Format("Failed to find {0} after reopening solution", _FullPath));

            // Incremented on every successful reload so callers can tell the wrapped project
            // object changed.
            ProjectChangeStamp++;
        }

        private static void AddFolderContentFromFileSystem(string projectPath, VirtualDirRecord files, bool useVirtualFolders)
        {
            var builder = PackageImportMSBuild.BeginProjectImport(projectPath, null, null);
            var instructions = new List<ProjectImportBuilder.Instruction>();
            files.BuildListOfAllFilesRecursively(instructions, "");
            builder.ImportFilesFromCustomSource(instructions, useVirtualFolders);
            builder.FinishProjectImport();
        }

        /// <summary>
        /// Sources go to the source container and headers to the header container. Subfolders are
        /// created only when virtual folders are used; otherwise the same containers are reused.
        /// Cancellation stops the walk.
        /// </summary>
        protected static void AddFolderContent(AwaitableProgress e, VirtualDirRecord files, IProjectFolder hSourceContainer, IProjectFolder hHeaderContainer, bool useVirtualDirsInsteadOfPhysical, string prjFolder)
        {
            foreach (var f in files.SourceFiles)
            {
                if (e != null)
                {
                    if (e.IsCanceled())
                        return;

                    e.OnMessageEx(f.FSPath);
                }

                // File references are stored relative to the project folder.
                hSourceContainer.AddFile(ObraVik.Wizard.FileInfoHelper.CreatePseudoRelativeName(prjFolder, f.FSPath, false));
            }

            foreach (var f in files.HeaderFiles)
            {
                if (e != null)
                {
                    if (e.IsCanceled())
                        return;

                    e.OnMessageEx(f.FSPath);
                }

                hHeaderContainer.AddFile(ObraVik.Wizard.FileInfoHelper.CreatePseudoRelativeName(prjFolder, f.FSPath, false));
            }

            foreach (var d in files.Subdirs)
            {
                if (e != null && e.IsCanceled())
                    return;

                var cSrcContainer = hSourceContainer;
                var cIncContainer = hHeaderContainer;
                if (useVirtualDirsInsteadOfPhysical)
                {
                    cSrcContainer = hSourceContainer.AddFolder(d.ShortName, null);
                    cIncContainer = hHeaderContainer.AddFolder(d.ShortName, null);
                }
                AddFolderContent(e, d, cSrcContainer, cIncContainer, useVirtualDirsInsteadOfPhysical, prjFolder);
            }
        }

        public bool TryGetProjectKind(out ProjectKind kind)
        {
            return ProjectExtensionLoader.TryLoad(_PRJ, out kind);
        }

        public IDeletableConfiguration GetSolutionConfiguration(string name)
        {
            try
            {
                SolutionConfiguration configuration = _PRJ.DTE.Solution.SolutionBuild.SolutionConfigurations.Item(name);
                if (configuration == null)
                    return null;
                return new SolutionConfigurationHandle(configuration);
            }
            catch
            {
                return null;
            }
        }

        public void ApplyConfiguration(string configuration, string platform, bool addToAll, out bool projectReloaded)
        {
            SolutionConfigurationHelper.ApplyConfiguration(_Instance.DteObject.Solution, _PRJ, configuration, platform, addToAll, out projectReloaded);
            // The wrapper is refreshed only when applying the configuration reloaded the project.
            // It does not force a solution reopen.
            if (projectReloaded)
                ReloadProperties(false);
        }

        public void AddConfigurationRow(string name, string copyFrom)
        {
            _PRJ.ConfigurationManager.AddConfigurationRow(name, copyFrom, true);
        }

        public void Save()
        {
            _PRJ.Save("");
        }

        public void Reload()
        {
            CloseProject();
            try
            {
                _Instance.DteObject.ExecuteCommand("Project.ReloadProject", "");
            }
            catch
            {
            }
            ReloadProperties(true);
        }

        public int ProjectChangeStamp
        {
            get { return _ProjChangedStamp; }
            private set { _ProjChangedStamp = value; }
        }

        public string ExpandMacros(string text)
        {
            IVCProject project = VCProject;
            // Macros are expanded against the configuration matching the active
            // "Configuration|Platform". If none matches, this throws.
            IVCConfiguration vcc = project == null || project.Configurations == null ? null : project.Configurations.FirstOrDefault(IsConfigurationNameMatching);

            if (vcc == null)
                throw new Exception("No such configuration: " + ActiveConfiguration);

            return vcc.ExpandMacros(text);
        }

        private bool IsConfigurationNameMatching(IVCConfiguration c)
        {
            return c.NameIncludingPlatform == ActiveConfiguration;
        }

        private class SolutionConfigurationHandle : IDeletableConfiguration
        {
            private SolutionConfiguration _Configuration;

            public SolutionConfigurationHandle(SolutionConfiguration configuration)
            {
                _Configuration = configuration;
            }

            public void Delete()
            {
                _Configuration.Delete();
            }
        }
    }

    /// <summary>
    /// The BStr marshalling has to match what the native hook expects. optionsXml is returned to
    /// native code as a BSTR.
    /// </summary>
    private delegate bool LaunchPatchCallback([In, MarshalAs(UnmanagedType.BStr)] string projectFile, [In, MarshalAs(UnmanagedType.BStr)] string globalObraVikArgs, [MarshalAs(UnmanagedType.BStr)] out string optionsXml);
}
