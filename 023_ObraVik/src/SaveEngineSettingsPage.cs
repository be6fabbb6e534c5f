/*
 * Holds two unrelated groups of types. The first is a document pane that edits a .vgdbsettings
 * file in a WinForms settings control. LoadDocument uses the IDE automation object to find the
 * project and configuration the file belongs to, then shows the settings in the control. The
 * control's change events set a dirty flag. Each save writes the file and asks the settings
 * backend to reload the project. The second group is a tree of debug events: each leaf returns its
 * interface type through EventType, and its base class fixes the Attributes value that
 * GetAttributes reports.
 */
using System;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio;
using ObraVik;
using System.Linq;

class ProjectSettingsPane: DocumentEditorPane
{
    ProjectSettingsControl settingsEditor;
    readonly DTE m_Dte;
    /// <summary>
    /// Dirty flag set by ValueChanged and cleared after each load and each save; IsDocDataDirty
    /// reports it as 1 or 0.
    /// </summary>
    bool m_anyChange = false;
    /// <summary>
    /// Set together with m_PlatformDiscoverer, and only by a LoadDocument that succeeds; while it
    /// is null, DoSaveTo writes nothing.
    /// </summary>
    IGeneratedProject m_hproject;
    VSVersionAdapter.IVCConfiguration m_PlatformDiscoverer;
    /// <summary>
    /// The path that SaveDocData writes back to and reports as the document's moniker.
    /// </summary>
    string m_LoadedFileDesc;
    public ProjectSettingsPane(IServiceProvider sp) : base (sp, typeof(ResourceEditorFactory), ".vgdbsettings")
    {
        settingsEditor = new ProjectSettingsControl();
        settingsEditor.ValueChanged += new EventHandler(OnSettingsChanged);
        settingsEditor.onPreviewChange += new SettingsChanged(OnPreviewChange);
        // Used by LoadDocument to match the settings file to a project in the open solution.
        m_Dte = (DTE)sp.GetService(typeof(DTE));
    }

    void OnSettingsChanged(object sender, EventArgs e)
    {
        m_anyChange = true;
    }

    /// <summary>
    /// Returns the WinForms settings control, so that control is what the pane displays.
    /// </summary>
    public override System.Windows.Forms.IWin32Window Window
    {
        get
        {
            return settingsEditor;
        }
    }

    protected override void ResetDocument()
    {
    }

    protected override void LoadDocument(string pszMkDocument)
    {
        // Any exception thrown here reaches LoadDocData in the base pane, which logs it and
        // returns a failure code instead of opening the editor.
        var sln = ProjectResolver.FindConfigurationBySettingsFile(m_Dte, pszMkDocument);
        if(sln.Project == null)
            throw new Exception(string.Format("No project in the current solution corresponds to {0}. Cannot edit settings visually.", pszMkDocument));


        var settings = ProjectSettingsLoader.Load(new ProjectSettingsFileInfo(pszMkDocument, sln.Project.FullName), false);
        var envProj = ObraVikAddIn.WrapProject(sln.Project);
        // For configuration "Debug" and platform "Win32" this gives "Debug|Win32", which is
        // compared with each configuration's NameIncludingPlatform.
        string configName = sln.Configuration.ConfigurationName + "|" + sln.Configuration.PlatformName;
        var selectedConfig = envProj.VCProject.Configurations.FirstOrDefault(c => c.NameIncludingPlatform == configName);
        if(selectedConfig == null)
            throw new Exception(string.Format("Could not find configuration '{0}' in {1}", configName, envProj.FullPath));

        // The fields are assigned only after both lookups succeed, so a load that throws leaves
        // the earlier project and configuration in place.
        m_hproject = envProj;
        m_PlatformDiscoverer = selectedConfig;
        settingsEditor.SetConfigurationSelection(new ConfigurationSelections.ConfigurationSelection(selectedConfig, false));
        m_LoadedFileDesc = pszMkDocument;
        settingsEditor.ShowProjectSettings(settings, envProj, selectedConfig);
        // Cleared after ShowProjectSettings, so any ValueChanged raised while the settings are
        // being displayed does not mark the document dirty.
        m_anyChange = false;
    }

    public override int IsDocDataDirty(out int pfDirty)
    {
        pfDirty = m_anyChange ? 1 : 0;
        return VSConstants.S_OK;
    }

    void DoSaveTo(string filename)
    {
        // Before a successful load there is nothing to write, yet Save and SaveDocData still
        // report success.
        if (m_hproject == null)
            return;

        settingsEditor.SaveToFile(filename, m_hproject, m_PlatformDiscoverer, false, null);
        // If GetBackend returns null the reload is skipped; otherwise the project at its full path
        // is reloaded so the IDE picks up the written settings.
        PackageHost.SettingsManager.GetBackend()?.ReloadProjectSettingsInIDE(m_hproject.FullPath);
        m_anyChange = false;
    }

    public override int Save(string pszFileName, int fRemember, uint nFormatIndex)
    {
        // Writes to the name given, but m_LoadedFileDesc stays unchanged, so a later SaveDocData
        // still targets the originally loaded path; fRemember and the format index are ignored.
        DoSaveTo(pszFileName);
        return VSConstants.S_OK;
    }

    public override int SaveDocData(VSSAVEFLAGS dwSave, out string pbstrMkDocumentNew, out int pfSaveCanceled)
    {
        // Always saves to the loaded path, returns that path as the new moniker, and never reports
        // the save as cancelled.
        DoSaveTo(m_LoadedFileDesc);
        pbstrMkDocumentNew = m_LoadedFileDesc;
        pfSaveCanceled = 0;
        return VSConstants.S_OK;
    }

    void OnPreviewChange(object sender, SettingsChangedEventArgs newSettingState)
    {
        // Passes a null file name together with the pending state, instead of the loaded path, and
        // does not touch the dirty flag.
        settingsEditor.SaveToFile(null, m_hproject, m_PlatformDiscoverer, false, newSettingState);
    }
}

/// <summary>
/// Root of the debug event tree: subclasses provide Attributes and EventType, and GetAttributes
/// returns Attributes.
/// </summary>
abstract class DebugEventBase : IDebugEvent2
{
    abstract public uint Attributes { get; }
    abstract public Type EventType { get; }
    /// <summary>
    /// Public and writable; the constructors that take a DebugThread store it here, and every other
    /// event leaves it null.
    /// </summary>
    public IDebugThread2 thread;
    /// <summary>
    /// Null for the engine-create event and for the breakpoint bound, unbound and error events,
    /// because they pass null to the base constructor.
    /// </summary>
    public readonly IDebugProgram2 program;

    protected DebugEventBase(IDebugProgram2 program)
    {
        this.program = program;
    }

    public int GetAttributes(out uint eventAttributes)
    {
        eventAttributes = Attributes;
        return VSConstants.S_OK;
    }
}

/// <summary>
/// Adds nothing beyond its constructor; it only separates the program-level and stopping branches
/// from the asynchronous branch.
/// </summary>
abstract class ProgramEventBase : DebugEventBase
{
    protected ProgramEventBase(IDebugProgram2 program) : base(program)
    { }
}

abstract class AsynchronousEventBase : DebugEventBase
{
    protected AsynchronousEventBase(IDebugProgram2 program) : base(program)
    { }
}

abstract class ProgramLevelEventBase : ProgramEventBase
{
    protected ProgramLevelEventBase(IDebugProgram2 program) : base(program)
    {
    }

    public override uint Attributes
    {
        // Every event derived from this reports EVENT_ASYNCHRONOUS.
        get { return (uint)enum_EVENTATTRIBUTES.EVENT_ASYNCHRONOUS; }
    }
}

abstract class AsynchronousProgramEvent : AsynchronousEventBase
{
    protected AsynchronousProgramEvent(IDebugProgram2 program) : base(program)
    {
    }

    public override uint Attributes
    {
        // Every event derived from this reports EVENT_SYNCHRONOUS.
        get { return (uint)enum_EVENTATTRIBUTES.EVENT_SYNCHRONOUS; }
    }
}

abstract class StoppingEventBase : ProgramEventBase
{
    protected StoppingEventBase(IDebugProgram2 program) : base(program)
    {
    }

    public override uint Attributes
    {
        // Break, step-complete, entry-point, load-complete, breakpoint-hit and exception events
        // all derive from this and report EVENT_STOPPING.
        get { return (uint)enum_EVENTATTRIBUTES.EVENT_STOPPING; }
    }
}

class EngineCreateEvent : ProgramLevelEventBase, IDebugEngineCreateEvent2
{
    public readonly IDebugEngine2 engine;

    public EngineCreateEvent(IDebugEngine2 engine) : base ((IDebugProgram2)null)
    {
        this.engine = engine;
    }

    public int GetEngine(out IDebugEngine2 engine)
    {
        engine = this.engine;
        return VSConstants.S_OK;
    }

    public override Type EventType
    {
        get { return typeof(IDebugEngineCreateEvent2); }
    }
}

class ProgramCreateEvent : ProgramLevelEventBase, IDebugProgramCreateEvent2
{
    public ProgramCreateEvent(IDebugProgram2 program) : base (program)
    {
    }

    public override Type EventType
    {
        get { return typeof(IDebugProgramCreateEvent2); }
    }
}

class AsynchronousProgramCreateEvent : AsynchronousProgramEvent, IDebugProgramCreateEvent2
{
    public AsynchronousProgramCreateEvent(IDebugProgram2 program) : base(program)
    {
    }

    public override Type EventType
    {
        get { return typeof(IDebugProgramCreateEvent2); }
    }
}


class ProcessCreateEvent: ProgramLevelEventBase, IDebugProcessCreateEvent2
{
    public ProcessCreateEvent(IDebugProgram2 program): base (program)
    { }

    public override Type EventType
    {
        get { return typeof(IDebugProcessCreateEvent2); }
    }
}

class ProgramDestroyEvent: ProgramLevelEventBase, IDebugProgramDestroyEvent2
{
    /// <summary>
    /// Stored at construction and returned unchanged by GetExitCode.
    /// </summary>
    uint m_nExitCode;
    public ProgramDestroyEvent(IDebugProgram2 program, uint exitCode): base (program)
    {
        m_nExitCode = exitCode;
    }

    public override Type EventType
    {
        get { return typeof(IDebugProgramDestroyEvent2); }
    }

    public int GetExitCode(out uint exitCode)
    {
        exitCode = m_nExitCode;
        return VSConstants.S_OK;
    }
}

class ThreadCreateEvent : ProgramLevelEventBase, IDebugThreadCreateEvent2
{
    /// <summary>
    /// The argument is a DebugThread; its Program property becomes the event's program, and the
    /// thread itself fills the inherited thread field.
    /// </summary>
    public ThreadCreateEvent(DebugThread process) : base(process.Program)
    {
        thread = process;
    }

    public override Type EventType
    {
        get { return typeof(IDebugThreadCreateEvent2); }
    }
}

class ThreadDestroyEvent: ProgramLevelEventBase, IDebugThreadDestroyEvent2
{
    uint m_nExitCode;

    public override Type EventType
    {
        get { return typeof(IDebugThreadDestroyEvent2); }
    }

    public ThreadDestroyEvent(DebugThread process, uint exitCode): base(process.Program)
    {
        thread = process;
        m_nExitCode = exitCode;
    }

    public int GetExitCode(out uint exitCode)
    {
        exitCode = m_nExitCode;
        return VSConstants.S_OK;
    }
}

class BreakEvent : StoppingEventBase, IDebugBreakEvent2
{
    public BreakEvent(DebugThread process) : base(process.Program)
    {
        thread = process;
    }

    public override Type EventType
    {
        get { return typeof(IDebugBreakEvent2); }
    }
}

class StepCompleteEvent : StoppingEventBase, IDebugStepCompleteEvent2
{
    public StepCompleteEvent(DebugThread process) : base(process.Program)
    {
        thread = process;
    }
    public override Type EventType
    {
        get { return typeof(IDebugStepCompleteEvent2); }
    }
}

class EntryPointEvent : StoppingEventBase, IDebugEntryPointEvent2
{
    public EntryPointEvent(DebugThread process) : base(process.Program)
    {
        thread = process;
    }

    public override Type EventType
    {
        get { return typeof(IDebugEntryPointEvent2); }
    }
}

class LoadCompleteEvent : StoppingEventBase, IDebugLoadCompleteEvent2
{
    public LoadCompleteEvent(IDebugProgram2 program) : base(program)
    {
    }

    public override Type EventType
    {
        get { return typeof(IDebugLoadCompleteEvent2); }
    }
}

class BreakpointHitEvent : StoppingEventBase, IDebugBreakpointEvent2
{
    public BreakpointHitEvent(DebugThread process) : base(process.Program)
    {
        thread = process;
    }

    public override Type EventType
    {
        get { return typeof(IDebugBreakpointEvent2); }
    }

    /// <summary>
    /// Set by whoever raises the event after construction; EnumBreakpoints wraps the array through
    /// PendingBreakpoint2.CreateBoundEnum.
    /// </summary>
    public BoundBreakpoint[] breakpoints;
    public int EnumBreakpoints(out IEnumDebugBoundBreakpoints2 breakpointsEnum)
    {
        breakpointsEnum = PendingBreakpoint2.CreateBoundEnum(breakpoints);
        return VSConstants.S_OK;
    }
}

class ExceptionEvent : StoppingEventBase, IDebugExceptionEvent2
{
    public ExceptionEvent(DebugThread process) : base(process.Program)
    {
        thread = process;
    }

    /// <summary>
    /// Set after construction; GetException reads a signal name from it, and
    /// GetExceptionDescription returns it with line endings normalized.
    /// </summary>
    public string exceptionMessage;

    public override Type EventType
    {
        get { return typeof(IDebugExceptionEvent2); }
    }

    public int CanPassToDebuggee()
    {
        // Reports S_FALSE here, and PassToDebuggee returns E_NOTIMPL.
        return VSConstants.S_FALSE;
    }

    /// <summary>
    /// Fills only element 0. The state is always a first-chance stop. The name and the type GUID
    /// are set only when the message names a listed signal; otherwise they keep whatever the caller
    /// put there.
    /// </summary>
    public int GetException(EXCEPTION_INFO[] pExceptionInfo)
    {
        var re = new System.Text.RegularExpressions.Regex("Received a (SIG[A-Z0-9]+):");

        pExceptionInfo[0].dwState = enum_EXCEPTION_STATE.EXCEPTION_STOP_FIRST_CHANCE;
        // A null message is matched as an empty string, which cannot match, so only the state is
        // filled in.
        var result = re.Match(this.exceptionMessage ?? string.Empty);
        if(result.Success)
        {
            string signame = result.Groups[1].ToString();
            // "Received a SIGSEGV: ..." captures "SIGSEGV", which equals a list entry, so the name
            // and the engine GUID are written and the loop stops.
            foreach(var signalScope in "SIGHUP,SIGQUIT,SIGILL,SIGABRT,SIGEMT,SIGFPE,SIGKILL,SIGBUS,SIGSEGV,SIGSYS,SIGPIPE,!SIGALRM,SIGTERM,!SIGURG,SIGSTOP,SIGTSTP,SIGCONT,!SIGCHLD,SIGTTIN,SIGTTOU,!SIGIO,SIGXCPU,SIGXFSZ,!SIGVTALRM,!SIGPROF,!SIGWINCH,SIGLOST,SIGUSR1,SIGUSR2,SIGPWR,!SIGPOLL,SIGWIND,SIGPHONE,!SIGWAITING,!SIGLWP,SIGDANGER,SIGGRANT,SIGRETRACT,SIGMSG,SIGSOUND,SIGSAK,!SIGPRIO,!SIGCANCEL,SIGINFO".Split(new char[] { ',' }))
            {
                // A leading '!' is removed before the comparison, so "SIGALRM" matches the entry
                // "!SIGALRM" in the same way an unmarked entry matches.
                bool isOptional = signalScope[0] == '!';
                if(signalScope.Substring(isOptional ? 1 : 0) == signame)
                {
                    pExceptionInfo[0].bstrExceptionName = signame;
                    pExceptionInfo[0].guidType = GDBDebugEngine.engineId;
                    break;
                }
            }
        }

        return VSConstants.S_OK;
    }

    public int GetExceptionDescription(out string description)
    {
        // Makes every line break a bare carriage return: "a\r\nb\nc" becomes "a\rb\rc"; a null
        // message stays null.
        description = this.exceptionMessage?.Replace("\r\n", "\r")?.Replace('\n', '\r');
        return VSConstants.S_OK;
    }

    public int PassToDebuggee(int passToDebuggee)
    {
        return VSConstants.E_NOTIMPL;
    }
}

class MessageEvent : ProgramLevelEventBase, IDebugMessageEvent2
{
    public MessageEvent(IDebugProgram2 program) : base(program)
    {
    }

    public string message;

    public override Type EventType
    {
        get { return typeof(IDebugMessageEvent2); }
    }

    public int GetMessage(enum_MESSAGETYPE[] messageType, out string message, out uint messageWidth, out string pugingVar, out uint nSeverity)
    {
        // Always an output string, with width and severity zero and no help variable; SetResponse
        // ignores any response.
        messageType[0] = enum_MESSAGETYPE.MT_OUTPUTSTRING;
        message = this.message;
        messageWidth = 0;
        pugingVar = null;
        nSeverity = 0;
        return VSConstants.S_OK;
    }

    public int SetResponse(uint dwResponse)
    {
        return VSConstants.S_OK;
    }
}

class BreakpointBoundEvent : ProgramLevelEventBase, IDebugBreakpointBoundEvent2
{
	IDebugPendingBreakpoint2 m_hPendingBreakpoint;

	public BreakpointBoundEvent(IDebugProgram2 program, IDebugPendingBreakpoint2 pendingBreakpoint) : base(program)
	{
		this.m_hPendingBreakpoint = pendingBreakpoint;
	}

	public override Type EventType
	{
		get { return typeof(IDebugBreakpointBoundEvent2); }
	}

	/// <summary>
	/// Forwards to the pending breakpoint, so the enumeration reflects that breakpoint's bindings
	/// at the time of the call.
	/// </summary>
	public int EnumBoundBreakpoints(out IEnumDebugBoundBreakpoints2 enumerator)
	{
		return m_hPendingBreakpoint.EnumBoundBreakpoints(out enumerator);
	}

	public int GetPendingBreakpoint(out IDebugPendingBreakpoint2 pendingBreakpoint)
	{
		pendingBreakpoint = m_hPendingBreakpoint;
		return VSConstants.S_OK;
	}
}

class AsynchronousBreakpointBoundEvent: AsynchronousProgramEvent, IDebugBreakpointBoundEvent2
{
	PendingBreakpoint2 m_hPendingBreakpoint;
	BoundBreakpoint[] m_hBoundBreakpoints;

	public AsynchronousBreakpointBoundEvent(PendingBreakpoint2 pendingBreakpoint, BoundBreakpoint[] bound) : base(null)
	{
		this.m_hPendingBreakpoint = pendingBreakpoint;
		this.m_hBoundBreakpoints = bound;
	}

	public override Type EventType
	{
		get { return typeof(IDebugBreakpointBoundEvent2); }
	}

	/// <summary>
	/// Unlike the synchronous variant, enumerates the fixed array passed to the constructor.
	/// </summary>
	public int EnumBoundBreakpoints(out IEnumDebugBoundBreakpoints2 enumerator)
	{
		enumerator = PendingBreakpoint2.CreateBoundEnum(m_hBoundBreakpoints);
		return VSConstants.S_OK;
	}

	public int GetPendingBreakpoint(out IDebugPendingBreakpoint2 pendingBreakpoint)
	{
		pendingBreakpoint = m_hPendingBreakpoint;
		return VSConstants.S_OK;
	}
}

class BreakpointUnboundEvent: AsynchronousProgramEvent, IDebugBreakpointUnboundEvent2
{
	BoundBreakpoint m_bp;

	public BreakpointUnboundEvent(BoundBreakpoint bp) : base (null)
	{
		this.m_bp = bp;
	}

	public override Type EventType
	{
		get { return typeof(IDebugBreakpointUnboundEvent2); }
	}

	public int GetBreakpoint(out IDebugBoundBreakpoint2 bp)
	{
		bp = m_bp;
		return VSConstants.S_OK;
	}

	public int GetReason(enum_BP_UNBOUND_REASON[] reason)
	{
		// Always reports the code-unloaded reason, whatever caused the unbinding.
		reason[0] = enum_BP_UNBOUND_REASON.BPUR_CODE_UNLOADED;
		return VSConstants.S_OK;
	}
}

class BreakpointErrorEvent: ProgramLevelEventBase, IDebugBreakpointErrorEvent2
{
	IDebugErrorBreakpoint2 m_ErrorBreakpoint;

	public BreakpointErrorEvent(IDebugErrorBreakpoint2 errorBreakpoint): base(null)
	{
		this.m_ErrorBreakpoint = errorBreakpoint;
	}

	public override Type EventType
	{
		get { return typeof(IDebugBreakpointErrorEvent2); }
	}

	public int GetErrorBreakpoint(out IDebugErrorBreakpoint2 errorBreakpoint)
	{
		errorBreakpoint = m_ErrorBreakpoint;
		return VSConstants.S_OK;
	}
}

class AsynchronousBreakpointErrorEvent : AsynchronousProgramEvent, IDebugBreakpointErrorEvent2
{
    PendingBreakpoint2 pendingBreakpoint;
    public AsynchronousBreakpointErrorEvent(PendingBreakpoint2 pendingBreakpoint) : base(null)
    {
        this.pendingBreakpoint = pendingBreakpoint;
    }

    public override Type EventType
    {
        get { return typeof(IDebugBreakpointErrorEvent2); }
    }

    public int GetErrorBreakpoint(out IDebugErrorBreakpoint2 errorBreakpoint)
    {
        // The pending breakpoint object itself is returned as the error breakpoint.
        errorBreakpoint = pendingBreakpoint;
        return VSConstants.S_OK;
    }
}
