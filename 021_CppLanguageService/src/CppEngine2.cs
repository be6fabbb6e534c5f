/*
 * Hosts a C/C++ language engine inside the Visual Studio IDE. The constructor loads settings from
 * the registry and the IDE's language-service keys, and it fills one color item per
 * TokenFormatKind. It also chooses an ExecutionManager that runs the MemoryMonitor engine either
 * in a separate host process over IPC remoting or in-process on a worker executor. Engine calls go
 * through engineHost.Run, while a dedicated thread polls the engine for log entries until Dispose
 * sets stopping. Parse contexts are resolved per file through SolutionTracker, with fallbacks to
 * the active project, and most UI-facing members go through the ColorizerSink that SetSource
 * stores.
 */
using System;
using System.IO;
using System.Collections.Generic;

using System.Diagnostics;

using System.Runtime.InteropServices;
using System.Threading;

using System.Drawing;
using System.Windows.Forms;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.Win32;

using GalleRio.CppEngine;
using GalleRio.IntelliSense;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Reflection;

/// <summary>
/// Implementing IVsExpansionEvents lets GetSnippets advise this object on the expansion manager, so
/// snippet changes reach OnAfterSnippetsUpdate and OnAfterSnippetsKeyBindingChange, which both
/// clear the snippet cache.
/// </summary>
[Guid("F92A9961-F535-4F5C-A350-3C929D33C8F8")]
public class CppEngine2 : LanguageBase, IDisposable, BackEndFactory, IVsExpansionEvents, ICppLanguageService, ICodeVisualSettingsProvider
{
    public const string LanguageName = "C/C++ (ObraVik)";
    /// <summary>
    /// These three names are the exact names given to the ReferenceNormal, ReferenceWrite and
    /// ReferenceMacro color items in the constructor, so the constants and the registered formats
    /// stay in step.
    /// </summary>
    public const string NormalReferenceFormatName = "DravidorCppNormalRef";
    public const string WriteReferenceFormatName = "DravidorCppWriteRef";
    public const string MacroReferenceFormatName = "DravidorCppMacroRef";

    private readonly IParseService parseService;
    private readonly CommentSettings commentStyle;
    /// <summary>
    /// Holds one entry per TokenFormatKind at index (int)kind - 1, because the enum starts at 1.
    /// For example, Keyword = 2 lands in formats[1].
    /// </summary>
    private readonly ColorItem[] formats;
    /// <summary>
    /// Assigned only in the out-of-process branch of the constructor, which is also the only place
    /// IsCreatorThread is subscribed as a thread filter.
    /// </summary>
    private readonly Thread creatorThread;
    internal readonly SolutionTracker projectManager;
    internal readonly Logger logger;
    /// <summary>
    /// Wraps the MemoryMonitor built by the factory delegate chosen in the constructor. Every
    /// engine call in this class goes through its Run method, and it is released when the solution
    /// closes and on Dispose.
    /// </summary>
    internal readonly ManagedInstance<MemoryMonitor> engineHost;
    internal readonly ClipboardHistory hostBridge;
    private readonly ExecutionManager executionManager;
    /// <summary>
    /// Captured from whichever thread runs the constructor. If that thread has no
    /// SynchronizationContext, this is null and PostToUiThread and SendToUiThread do nothing.
    /// </summary>
    private readonly SynchronizationContext uiContext;
    public int Revision;
    private Thread workerThread;

    /// <summary>
    /// Loop condition for PollEngineErrors on workerThread. Only Dispose sets it.
    /// </summary>
    bool stopping;

    public readonly EnvDTE.DTE Dte;
    private readonly DocumentCache documentCache;
    private readonly r3 headerDiscovery;
    public readonly VersionAdapterFactory SolutionServices;
    long requestCount;
    /// <summary>
    /// Built on the first IsListed call from FetchListText, then kept for the life of the object.
    /// </summary>
    Dictionary<string, bool> listedEntries;
    /// <summary>
    /// Stops StartEngineProcess from registering an IPC channel again on later calls.
    /// </summary>
    bool ipcChannelRegistered;
    ColorizerSink hostServices;
    /// <summary>
    /// Index of the first image that SetImageList appended. GetImageIndex adds ImageIndex values to
    /// it.
    /// </summary>
    int imageBase;
    /// <summary>
    /// Created on demand by GetCompletionEngine and disposed by CloseView. Both access it under
    /// listLock.
    /// </summary>
    SmartSuggestionListForm completionList;
    internal readonly IImageListProvider statusImageList;
    public readonly Guid Id;
    /// <summary>
    /// Cache for FetchListText. A failed fetch stores null, so the next call tries the engine
    /// again.
    /// </summary>
    string cachedListText;
    /// <summary>
    /// Assigned as the constructor's last step, so it refers to the most recently constructed
    /// engine.
    /// </summary>
    public static CppEngine2 Instance;
    public bool DebuggerAttached;
    private EnvDTE.DebuggerEvents debuggerEvents;
    public const string GdbLanguageName = "C/C++ (gdb)";
    public readonly int VsMajorVersion;
    /// <summary>
    /// When true, ShouldHandleFile refuses every file before any project lookup.
    /// </summary>
    public static bool Disabled;
    internal readonly IObservableValue<bool> enabledState;
    /// <summary>
    /// Sorted snippet list filled by GetSnippets. The IVsExpansionEvents callbacks reset it to null
    /// so that the next request enumerates again.
    /// </summary>
    private List<VsExpansion> snippets;
    private IVsExpansionManager expansionManager;
    /// <summary>
    /// Makes OfferMefCacheReset prompt at most once per instance.
    /// </summary>
    private bool mefResetOffered;

    /// <summary>
    /// Win32 GetModuleHandle returns the handle of a module already loaded in this process, or
    /// zero, without loading it. ShowStartupDialogs uses it only as a presence check.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = CharSet.Auto)]
    public static extern IntPtr GetModuleHandle(string moduleName);

    /// <summary>
    /// The three Define helpers differ only in the last ColorItem arguments. Classic formats pass
    /// the name twice, no custom colors and null twice. DefineFormat passes the name and an
    /// optional base format. DefineCustomFormat passes its base format followed by null, plus
    /// explicit default colors.
    /// </summary>
    private void DefineClassicFormat(TokenFormatKind kind, string name, ColorKeys foreground, ColorKeys background)
    {
        formats[(int)kind - 1] = new ColorItem(name, name, foreground, background, Color.Empty, Color.Empty, ColorFlags.FF_DEFAULT, null, null);
    }

    private void DefineFormat(TokenFormatKind kind, string name, string displayName, ColorKeys foreground = ColorKeys.CI_USERTEXT_FG, ColorKeys background = ColorKeys.CI_USERTEXT_BK, string baseFormat = null)
    {
        formats[(int)kind - 1] = new ColorItem(name, displayName, foreground, background, Color.Empty, Color.Empty, ColorFlags.FF_DEFAULT, name, baseFormat);
    }

    /// <summary>
    /// Callers that pass default(Color) get the same value DefineFormat uses, because
    /// default(Color) equals Color.Empty.
    /// </summary>
    private void DefineCustomFormat(TokenFormatKind kind, string name, string displayName, ColorKeys foreground = ColorKeys.CI_USERTEXT_FG, ColorKeys background = ColorKeys.CI_USERTEXT_BK, string baseFormat = null, Color defaultForeground = default(Color), Color defaultBackground = default(Color))
    {
        formats[(int)kind - 1] = new ColorItem(name, displayName, foreground, background, defaultForeground, defaultBackground, ColorFlags.FF_DEFAULT, baseFormat, null);
    }

    /// <summary>
    /// Write-only. It stores 1 or 0 in the same CppEngine settings key that ShowStartupDialogs
    /// reads; CreateSubKey opens the key if it exists and creates it otherwise.
    /// </summary>
    internal bool WelcomeMessageEnabled
    {
        set
        {
            Registry.CurrentUser.CreateSubKey("SOFTWARE\\Dravidor\\ObraVik\\Settings\\CppEngine").SetValue("ShowWelcomeMessage", value ? 1 : 0);
        }
    }

    /// <summary>
    /// engineEnabled is both input and output. Each dialog shown starts from the current value and
    /// writes back the user's choice, so the second dialog sees the result of the first. details is
    /// passed only to the second dialog.
    /// </summary>
    public void ShowStartupDialogs(ref bool engineEnabled, string details)
    {
        bool showWelcome = true;
        bool showVaxWarning = true;
        RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Dravidor\\ObraVik\\Settings\\CppEngine");
        if (key != null)
        {
            object value = key.GetValue("ShowWelcomeMessage");
            // Registry values that are missing or not stored as integers leave the default true,
            // so the dialog is shown.
            if (value is int)
                showWelcome = (int)value != 0;

            value = key.GetValue("ShowVAXWarning");
            if (value is int)
                showVaxWarning = (int)value != 0;
        }

        if (showWelcome)
        {
            using (WelcomeDialog dlg = new WelcomeDialog(this) { EngineEnabled = engineEnabled })
            {
                dlg.ShowDialog();
                engineEnabled = dlg.EngineEnabled;
            }
        }

        // The second dialog appears only when a module named va_x.dll is already loaded. After it
        // has been shown once, ShowVAXWarning is written as 0 so later sessions skip it. The
        // welcome flag is not cleared here; only the WelcomeMessageEnabled setter writes it.
        if (showVaxWarning && GetModuleHandle("va_x.dll") != IntPtr.Zero)
        {
            using (EngineChoiceDialog dlg = new EngineChoiceDialog(details) { UseClang = engineEnabled })
            {
                dlg.ShowDialog();
                engineEnabled = dlg.UseClang;
                if (key != null)
                    key.SetValue("ShowVAXWarning", 0);
            }
        }
    }

    /// <summary>
    /// Parses the text before the first dot. For example, "14.0" gives 14 and "15" gives 15. Null,
    /// empty or non-numeric input such as "x.1" gives 0, because TryParse sets result to 0 when it
    /// fails.
    /// </summary>
    public static int ParseMajorVersion(string version)
    {
        int result = 0;
        if (string.IsNullOrEmpty(version))
            return result;

        int index = version.IndexOf('.');
        if (index >= 0)
            version = version.Substring(0, index);

        int.TryParse(version, out result);
        return result;
    }

    /// <summary>
    /// Maps ".ext" to true for source extensions and false for header extensions, ignoring case,
    /// and is filled at the end of the constructor. So ".CPP" counts as source, while ".H" is known
    /// but not source.
    /// </summary>
    private readonly Dictionary<string, bool> fileExtensions = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
    /// <summary>
    /// Always true here, so the constructor always starts the PollEngineErrors thread.
    /// </summary>
    public readonly bool UseWorkerThread = true;
    /// <summary>
    /// Loaded from the registry in the constructor. Other members read its sub-settings at call
    /// time, except the completion list, which copies its preferences once when it is created.
    /// </summary>
    public readonly CppLanguageService.CppLanguageServiceSettings Settings = new CppLanguageService.CppLanguageServiceSettings();
    /// <summary>
    /// Guards creation and disposal of completionList between GetCompletionEngine and CloseView.
    /// </summary>
    private object listLock = new object();
    public yn Bindings = new yn();

    /// <summary>
    /// The order of steps matters. The logger exists before the settings block so its catch can
    /// log. formats is sized before the Define calls fill it. executionManager and engineHost exist
    /// before the polling thread starts, because PollEngineErrors calls engineHost.Run straight
    /// away.
    /// </summary>
    public CppEngine2(EnvDTE.DTE rootApp, VersionAdapterFactory solutionServices, IProjectArgumentExtractor argumentExtractor, int vsVersion, bool runInSeparateProcess, Guid guid, StreamWriter logFile, IObservableValue<bool> engineEnabled)
    {
        SolutionServices = solutionServices;
        if (logFile != null)
            lock (logFile)
                logFile.WriteLine("Initializing CppEngine...");
        logger = new Logger(logFile);
        enabledState = engineEnabled;
        hostBridge = new ClipboardHistory(this);

        // Parsed the same way as ParseMajorVersion: "12.0" gives 12. TryParse writes straight into
        // the readonly field, which a constructor may do, and leaves it 0 if the text is not
        // numeric.
        string v = rootApp.Version;
        int index = v.IndexOf('.');
        if (index != -1)
            v = v.Substring(0, index);

        int.TryParse(v, out VsMajorVersion);

        // Any failure while loading or attaching settings is logged, and construction continues.
        try
        {
            RegistryKey llr = Registry.CurrentUser.CreateSubKey("SOFTWARE\\Dravidor\\ObraVik\\Settings\\CppEngine");
            RegistrySerializer.LoadFromRegistry(Settings, llr, typeof(CppEngine.Statements.StatementFormattingSettings).Assembly);
            // From major version 14 on, settings are attached under ApplicationPrivateSettings
            // with true. Older versions use the Languages\Language Services key with false.
            if (VsMajorVersion >= 14)
                Settings.AttachToVsProperties(rootApp.RegistryRoot + "\\ApplicationPrivateSettings\\LanguageService\\C/C++\\Roaming", true);
            else
                Settings.AttachToVsProperties(rootApp.RegistryRoot + "\\Languages\\Language Services\\C/C++", false);
        }
        catch (Exception E)
        {
            logger.CreateContext(Logger.Component.CppEngine, null, false).LogException(E, "while trying to load settings");
        }

        documentCache = new DocumentCache(Settings);
        headerDiscovery = new r3(this);
        Id = guid;
        parseService = new CppParseController(this);
        Dte = rootApp;
        debuggerEvents = rootApp.Events.DebuggerEvents;
        uiContext = SynchronizationContext.Current;
        statusImageList = new StatusImageProvider();
        commentStyle = new CommentSettings { LineStart = "//", UseLineComments = true, BlockStart = "/*", BlockEnd = "*/" };

        // Sized from the count of TokenFormatKind values, which is 27. Each value gets exactly one
        // Define call below, so every slot from 0 to 26 is filled.
        formats = new ColorItem[Enum.GetValues(typeof(TokenFormatKind)).Length];
        DefineClassicFormat(TokenFormatKind.Identifier, "Identifier", ColorKeys.CI_SYSPLAINTEXT_FG, ColorKeys.CI_USERTEXT_BK);
        DefineClassicFormat(TokenFormatKind.Keyword, "Keyword", ColorKeys.CI_BLUE, ColorKeys.CI_USERTEXT_BK);
        DefineClassicFormat(TokenFormatKind.Comment, "Comment", ColorKeys.CI_DARKGREEN, ColorKeys.CI_USERTEXT_BK);
        DefineClassicFormat(TokenFormatKind.StringLiteral, "String", ColorKeys.CI_MAROON, ColorKeys.CI_USERTEXT_BK);
        DefineClassicFormat(TokenFormatKind.ExcludedCode, "Excluded Code", ColorKeys.CI_LIGHTGRAY, ColorKeys.CI_USERTEXT_BK);
        DefineFormat(TokenFormatKind.ClassTemplate, "CppClassTemplateSemanticTokenFormat", "C++ Class Templates", ColorKeys.CI_AQUAMARINE, ColorKeys.CI_USERTEXT_BK, null);
        DefineFormat(TokenFormatKind.EnumConstant, "CppEnumSemanticTokenFormat", "C++ Enumerators", ColorKeys.CI_USERTEXT_FG, ColorKeys.CI_USERTEXT_BK, null);
        DefineFormat(TokenFormatKind.MemberField, "CppMemberFieldSemanticTokenFormat", "C++ Fields", ColorKeys.CI_USERTEXT_FG, ColorKeys.CI_USERTEXT_BK, null);
        DefineFormat(TokenFormatKind.FunctionTemplate, "CppFunctionTemplateSemanticTokenFormat", "C++ Function Templates", ColorKeys.CI_MAROON, ColorKeys.CI_USERTEXT_BK, null);
        DefineFormat(TokenFormatKind.Function, "CppFunctionSemanticTokenFormat", "C++ Functions", ColorKeys.CI_MAROON, ColorKeys.CI_USERTEXT_BK, null);
        DefineFormat(TokenFormatKind.Label, "CppLabelSemanticTokenFormat", "C++ Labels", ColorKeys.CI_USERTEXT_FG, ColorKeys.CI_USERTEXT_BK, null);
        DefineFormat(TokenFormatKind.LocalVariable, "CppLocalVariableSemanticTokenFormat", "C++ Local Variables", ColorKeys.CI_USERTEXT_FG, ColorKeys.CI_USERTEXT_BK, null);
        DefineFormat(TokenFormatKind.Macro, "CppMacroSemanticTokenFormat", "C++ Macros", ColorKeys.CI_PURPLE, ColorKeys.CI_USERTEXT_BK, null);
        DefineFormat(TokenFormatKind.MemberFunction, "CppMemberFunctionSemanticTokenFormat", "C++ Member Functions", ColorKeys.CI_MAROON, ColorKeys.CI_USERTEXT_BK, null);
        // The last argument is the registered name of the UserType format, which is defined
        // further down. Only the name string is linked, so the order of the calls does not matter.
        DefineFormat(TokenFormatKind.MemberOperator, "CppMemberOperatorSemanticTokenFormat", "C++ Member Operator Functions", ColorKeys.CI_AQUAMARINE, ColorKeys.CI_USERTEXT_BK, "CppTypeSemanticTokenFormat");
        DefineFormat(TokenFormatKind.Namespace, "CppNamespaceSemanticTokenFormat", "C++ Namespaces", ColorKeys.CI_USERTEXT_FG, ColorKeys.CI_USERTEXT_BK, null);
        DefineFormat(TokenFormatKind.Parameter, "CppParameterSemanticTokenFormat", "C++ Parameters", ColorKeys.CI_LIGHTGRAY, ColorKeys.CI_USERTEXT_BK, null);
        DefineFormat(TokenFormatKind.StaticField, "CppStaticMemberFieldSemanticTokenFormat", "C++ Static Fields", ColorKeys.CI_USERTEXT_FG, ColorKeys.CI_USERTEXT_BK, null);
        DefineFormat(TokenFormatKind.StaticFunction, "CppStaticMemberFunctionSemanticTokenFormat", "C++ Static Member Functions", ColorKeys.CI_MAROON, ColorKeys.CI_USERTEXT_BK, null);
        DefineFormat(TokenFormatKind.UserType, "CppTypeSemanticTokenFormat", "C++ User Types", ColorKeys.CI_AQUAMARINE, ColorKeys.CI_USERTEXT_BK, null);
        DefineFormat(TokenFormatKind.GlobalVariable, "CppGlobalVariableSemanticTokenFormat", "C++ Variables", ColorKeys.CI_USERTEXT_FG, ColorKeys.CI_USERTEXT_BK, null);
        // The base formats given here are the registered names of the Function and Parameter
        // formats defined above.
        DefineCustomFormat(TokenFormatKind.Structor, "DravidorCppStructors", "C++ Constructors and Destructors", ColorKeys.CI_MAROON, ColorKeys.CI_USERTEXT_BK, "CppFunctionSemanticTokenFormat", default(Color), default(Color));
        DefineCustomFormat(TokenFormatKind.TemplateTypeParameter, "DravidorCppTypeParams", "C++ Template Type Parameters", ColorKeys.CI_AQUAMARINE, ColorKeys.CI_USERTEXT_BK, "CppParameterSemanticTokenFormat", default(Color), default(Color));
        DefineCustomFormat(TokenFormatKind.TemplateNonTypeParameter, "DravidorCppNonTypeParams", "C++ Template Non-Type Parameters", ColorKeys.CI_LIGHTGRAY, ColorKeys.CI_USERTEXT_BK, "CppParameterSemanticTokenFormat", default(Color), default(Color));
        // The reference formats also carry explicit default backgrounds as RGB values, for example
        // (253, 251, 172) for normal references, alongside their CI_* color keys.
        DefineCustomFormat(TokenFormatKind.ReferenceNormal, NormalReferenceFormatName, "Code reference", ColorKeys.CI_SYSPLAINTEXT_FG, ColorKeys.CI_YELLOW, null, default(Color), Color.FromArgb(253, 251, 172));
        DefineCustomFormat(TokenFormatKind.ReferenceWrite, WriteReferenceFormatName, "Code reference (write)", ColorKeys.CI_SYSPLAINTEXT_FG, ColorKeys.CI_RED, null, default(Color), Color.FromArgb(253, 174, 172));
        DefineCustomFormat(TokenFormatKind.ReferenceMacro, MacroReferenceFormatName, "Code reference (C/C++ macro)", ColorKeys.CI_SYSPLAINTEXT_FG, ColorKeys.CI_LIGHTGRAY, null, default(Color), Color.FromArgb(212, 212, 212));

        // Out of process, the process executor reports host exits to OnEngineConnectionLost and
        // filters threads with IsCreatorThread, and StartEngineProcess is the engine factory. In
        // process, a worker-thread executor constructs a MemoryMonitor directly.
        if (runInSeparateProcess)
        {
            ExecutionManager.ProcessExecutionManager processManager = new ExecutionManager.ProcessExecutionManager();
            processManager.ProcessExited += new ExecutionManager.ProcessExecutionManager.ProcessExitHandler(OnEngineConnectionLost);
            // Assigned before IsCreatorThread is subscribed, so the filter never runs while
            // creatorThread is still null.
            creatorThread = Thread.CurrentThread;
            processManager.ThreadFilterChanged += new ExecutionManager.ProcessExecutionManager.ThreadPredicate(IsCreatorThread);
            executionManager = processManager;
            engineHost = new ManagedInstance<MemoryMonitor>(executionManager, new ExecutionManager.WorkFunc<MemoryMonitor>(() => StartEngineProcess(processManager)), false);
        }
        else
        {
            executionManager = new ExecutionManager.WorkerThreadExecutor();
            engineHost = new ManagedInstance<MemoryMonitor>(executionManager, new ExecutionManager.WorkFunc<MemoryMonitor>(() => new MemoryMonitor()), true);
        }

        // Wraps the DTE as an OLE service provider to get the IVsSolution and
        // IVsSolutionBuildManager services that SolutionTracker takes.
        Microsoft.VisualStudio.Shell.ServiceProvider services = new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)rootApp);
        projectManager = new SolutionTracker(argumentExtractor, rootApp, solutionServices, this, logger.CreateContext(Logger.Component.ProjectLifetimeTracker, null, false), this,
            (IVsSolution)services.GetService(typeof(SVsSolution)), (IVsSolutionBuildManager)services.GetService(typeof(SVsSolutionBuildManager)), ((EnvDTE80.Events2)rootApp.Events).ProjectItemsEvents, true);
        // Releases the engine instance whenever the tracker raises SolutionClosed.
        projectManager.SolutionClosed += new EventHandler(OnSolutionClosed);

        if (UseWorkerThread)
        {
            // This thread runs PollEngineErrors until stopping is set. Dispose sets the flag,
            // waits up to one second for the thread, and then aborts it.
            workerThread = new Thread(new ThreadStart(PollEngineErrors));
            workerThread.Start();
        }

        // Keys are stored with a leading dot, so lookups must include it, for example ".cpp"
        // rather than "cpp".
        foreach (string ext in CodeExtensions)
            fileExtensions["." + ext] = true;

        foreach (string ext in HeaderExtensions)
            fileExtensions["." + ext] = false;

        // Published only after every earlier step has succeeded, so a constructor that throws
        // leaves Instance unchanged.
        Instance = this;
    }

    /// <summary>
    /// Only IncrementRequestCount writes this value, adding one per call.
    /// </summary>
    public long RequestCount
    {
        get
        {
            return requestCount;
        }
        private set
        {
            requestCount = value;
        }
    }

    public void IncrementRequestCount(string affectedFile)
    {
        RequestCount++;
    }

    /// <summary>
    /// On the first call, splits FetchListText on '\n' and keys each line by everything after its
    /// first character, skipping lines shorter than two characters. For example, a line "+foo"
    /// makes IsListed("foo") true. Lookups are case-sensitive, and the set is never rebuilt.
    /// </summary>
    public bool IsListed(string a)
    {
        if (listedEntries == null)
        {
            Dictionary<string, bool> rv = new Dictionary<string, bool>();
            foreach (string st in FetchListText().Split('\n'))
                if (st.Length >= 2)
                    rv[st.Substring(1)] = true;
            listedEntries = rv;
        }

        return listedEntries.ContainsKey(a);
    }

    public void RefreshHeaderDiscovery()
    {
        headerDiscovery.d();
    }

    /// <summary>
    /// Each pass calls engine.b(100) through engineHost.Run. A pass whose delegate did not complete
    /// sleeps 100 ms before retrying, while a successful pass loops again at once. An exception
    /// thrown by Run or by logging is swallowed by the outer catch, and the loop continues without
    /// sleeping.
    /// </summary>
    private void PollEngineErrors()
    {
        while (!stopping)
        {
            try
            {
                // Starts false, so if Run returns without invoking the delegate the pass still
                // counts as failed.
                bool succeeded = false;
                i41[] errors = engineHost.Run<i41[]>(engine =>
                {
                    succeeded = true;
                    try
                    {
                        return engine.b(100);
                    }
                    catch
                    {
                        succeeded = false;
                        return null;
                    }
                }, true);

                if (!succeeded)
                {
                    Thread.Sleep(100);
                    continue;
                }

                if (errors != null)
                {
                    // Each entry is logged as Info by default. Only entries that are i41.b get
                    // mapped: severity 0 becomes Error, 1 becomes Warning, and any other value
                    // stays Info.
                    foreach (i41 entry in errors)
                    {
                        Logger.EntryType type = Logger.EntryType.Info;
                        i41.b detailed = entry as i41.b;
                        if (detailed != null)
                        {
                            switch ((int)detailed.Severity)
                            {
                                case 0:
                                    type = Logger.EntryType.Error;
                                    break;
                                case 1:
                                    type = Logger.EntryType.Warning;
                                    break;
                            }
                        }
                        logger.LogAt(type, Logger.Component.CodeDatabase, entry.ToString(), entry.a);
                    }
                }
            }
            catch
            {
            }
        }
    }

    private void OnSolutionClosed(object sender, EventArgs args)
    {
        engineHost.Release();
    }

    /// <summary>
    /// Logs only when the exit is reported as external and carries an exception. Any other exit is
    /// not logged.
    /// </summary>
    private void OnEngineConnectionLost(Exception engineError, bool externalError)
    {
        if (externalError && engineError != null)
        {
            logger.Log(Logger.EntryType.Exception, Logger.Component.RemotingEngine, "Connection to C++ engine host lost: " + engineError.Message + ". Attempting to reconnect...", engineError, null);
        }
    }

    /// <summary>
    /// Registers a client IpcChannel once per instance, and skips registration if a channel named
    /// "ipc" (IpcChannel's default name) already exists, because registering a duplicate name
    /// throws. It then passes "CppEngineHost.exe" to MemoryMonitor.r, which returns a Process and a
    /// channel name, and connects to that process through the manager.
    /// </summary>
    private MemoryMonitor StartEngineProcess(ExecutionManager.ProcessExecutionManager manager)
    {
        if (!ipcChannelRegistered)
        {
            if (ChannelServices.GetChannel("ipc") == null)
                ChannelServices.RegisterChannel(new IpcChannel(), false);
            ipcChannelRegistered = true;
        }

        string channelName;
        Process process = MemoryMonitor.r("CppEngineHost.exe", out channelName);
        MemoryMonitor engine = manager.ConnectToProcess<MemoryMonitor>(process, channelName);
        // When crash-dump uploading is enabled, engine.p receives a dump file path under
        // LocalApplicationData and the path of EngineCrashReporter.exe, which sits next to this
        // assembly.
        if (Settings.Other.SuggestUploadingCrashDumps)
        {
            string dumpDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\ObraVik\\CppEngineDumps";
            // Directory.CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(dumpDir);
            string reporter = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "EngineCrashReporter.exe");
            engine.p(dumpDir + "\\minidump.dmp", reporter);
        }
        return engine;
    }

    /// <summary>
    /// Expects the extension with its dot and ignores case. Header extensions also count as known.
    /// </summary>
    internal bool IsKnownExtension(string ext)
    {
        return fileExtensions.ContainsKey(ext);
    }

    /// <summary>
    /// The non-short-circuit &amp; still reads isSource after TryGetValue, which sets it to false
    /// for unknown keys. So ".cc" gives true, ".hpp" gives false, and "cpp" without a dot gives
    /// false.
    /// </summary>
    public bool IsSourceExtension(string ext)
    {
        bool isSource;
        return fileExtensions.TryGetValue(ext, out isSource) & isSource;
    }

    public IParseService Parser
    {
        get { return parseService; }
    }

    public CommentSettings CommentSettings
    {
        get { return commentStyle; }
    }

    public ColorItem[] ColorItems
    {
        get { return formats; }
    }

    /// <summary>
    /// Returns a new CppCompletionSource on every call, as CreateCompletionHelper and
    /// GetCompletionHelper also do.
    /// </summary>
    public IScanner CreateScanner()
    {
        return new CppCompletionSource(this);
    }

    internal CppCompletionSource CreateCompletionHelper()
    {
        return new CppCompletionSource(this);
    }

    string LanguageBase.LanguageName
    {
        get { return LanguageName; }
    }

    /// <summary>
    /// The description and the pattern list are separated by newlines. Only the four source
    /// extensions are listed, not the header extensions.
    /// </summary>
    public string FileFilter
    {
        get { return "C/C++ files\n*.c;*.cpp;*.cc;*.cxx\n"; }
    }

    /// <summary>
    /// Tries, in order, the back end that owns fullPath, then the first active solution project,
    /// then SolutionTracker's active back end. A back end counts only if it is a SourceFileManager.
    /// If none qualifies, an error is logged and null is returned.
    /// </summary>
    public ITextViewFilter GetParseContext(string fullPath)
    {
        if (fullPath == null)
            return null;

        SourceFileManager prj = projectManager.FindBackEndForFile(fullPath) as SourceFileManager;

        if (prj == null)
        {
            // ActiveSolutionProjects comes back as an object array. Only its first element is
            // tried, and only if it is an EnvDTE.Project.
            object[] projects = Dte.ActiveSolutionProjects as object[];
            if (projects != null && projects.Length > 0 && projects[0] is EnvDTE.Project)
                prj = projectManager.GetBackEndForProject(((EnvDTE.Project)projects[0]).FullName) as SourceFileManager;

            if (prj == null)
                prj = projectManager.GetActiveBackEnd() as SourceFileManager;

            if (prj == null)
            {
                logger.LogAt(Logger.EntryType.Error, Logger.Component.ProjectBackend, "Cannot find a project that can handle the source file (" + fullPath + ")", DateTime.Now);
                return null;
            }
        }

        return prj.GetTranslationUnit(fullPath, false);
    }

    public ColorizerSink HostServices
    {
        get { return hostServices; }
    }

    /// <summary>
    /// A file owned by a known back end is accepted and logged. Any other file is accepted only
    /// once AllProjectsReady returns true; until then it is refused.
    /// </summary>
    public bool ShouldHandleFile(string a)
    {
        if (Disabled)
            return false;

        if (projectManager.FindBackEndForFile(a) != null)
        {
            logger.Log(Logger.EntryType.Info, Logger.Component.CppFileServiceHook, string.Format("{0} belongs to a compatible project and will be handled by our engine", a), null, null);
            return true;
        }

        if (projectManager.AllProjectsReady())
            return true;

        return false;
    }

    /// <summary>
    /// Each back end created through this factory is a SourceFileManager bound to this engine,
    /// which is what GetParseContext and the expression helpers cast back ends to.
    /// </summary>
    CodeSenseBackEnd BackEndFactory.CreateProjectBackend(string path, string name, string[] firstList, string[] secondList, CaseInsensitiveFlagMap flags, Dictionary<string, string[]> fileArguments, string[] files, PerProjectCodeSenseSettings codeSenseSettings, string[] extraArguments)
    {
        return new SourceFileManager(this, name, path, firstList, secondList, flags, fileArguments, files, codeSenseSettings, extraArguments);
    }

    /// <summary>
    /// First stops the polling thread, then disposes the tracker and releases the engine. The
    /// executor that engineHost was built on is disposed last.
    /// </summary>
    public void Dispose()
    {
        stopping = true;
        if (workerThread != null && !workerThread.Join(1000))
            workerThread.Abort();

        projectManager.Dispose();

        if (engineHost != null)
            engineHost.TryRelease();

        executionManager.Dispose();
    }

    public void ResetProject(string project)
    {
        projectManager.InvalidateProject(project);
    }

    /// <summary>
    /// Resolves uniqueName to an IVsHierarchy and refreshes the project only if the HRESULT signals
    /// success. Exceptions are logged and not rethrown.
    /// </summary>
    public void ReattachProject(string uniqueName)
    {
        try
        {
            IVsHierarchy hierarchy;
            IVsSolution solution = (IVsSolution)new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)Dte).GetService(typeof(SVsSolution));
            if (ErrorHandler.Succeeded(solution.GetProjectOfUniqueName(uniqueName, out hierarchy)))
                projectManager.RefreshProject(hierarchy);
        }
        catch (Exception E)
        {
            logger.CreateContext(Logger.Component.CppEngine, null, false).LogException(E, "while trying to re-attach to project");
        }
    }

    public bool IsEnabled
    {
        get
        {
            return true;
        }
    }

    public void LogInfo(string text)
    {
        logger.Log(Logger.EntryType.Info, Logger.Component.CppEngine, text, null, null);
    }

    public bool IsAvailable
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// Stores the host sink. Most host-facing members, such as NavigateTo, IsWindowOwned, IsReady
    /// and the visual-settings getters, dereference hostServices without a null check, so this must
    /// be called before them.
    /// </summary>
    public void SetSource(ColorizerSink sink)
    {
        hostServices = sink;
    }

    /// <summary>
    /// A line or column of -1 means no position, and a null span is passed. Otherwise the span is
    /// empty: (10, 4) gives StartLine and EndLine 10, StartIndex and EndIndex 4.
    /// </summary>
    public void NavigateTo(string fileName, int line, int column)
    {
        hostServices.OpenDocumentAt(fileName, (line == -1 || column == -1) ? null : new SourceSpan { StartLine = line, StartIndex = column, EndLine = line, EndIndex = column }, true);
    }

    public bool IsWindowOwned(IntPtr handle)
    {
        return hostServices.IsPreviewWindow(handle);
    }

    internal ThemeColors GetDefaultFont()
    {
        return hostServices.GetInfo();
    }

    /// <summary>
    /// Appends six images in ImageIndex order and records where they start. For example, if the
    /// list already holds 12 images, Bulb (2) maps to 14 in GetImageIndex. The order of the Add
    /// calls must match the ImageIndex enum.
    /// </summary>
    public void SetImageList(ImageList imageList)
    {
        imageBase = imageList.Images.Count;
        imageList.Images.Add(CppLanguageService.Properties.Resources.file16);
        imageList.Images.Add(CppLanguageService.Properties.Resources.folder16);
        imageList.Images.Add(CppLanguageService.Properties.Resources.bulb16);
        imageList.Images.Add(CppLanguageService.Properties.Resources.reference);
        imageList.Images.Add(CppLanguageService.Properties.Resources.warn16);
        imageList.Images.Add(CppLanguageService.Properties.Resources.snippet16);
    }

    public int GetImageIndex(ImageIndex n)
    {
        return imageBase + (int)n;
    }

    public bool AutoBracesEnabled
    {
        get { return Settings.TypingAssist.InsertBracesAroundSelection; }
    }

    internal MemoryMonitor.MemoryStatus GetEngineInfo()
    {
        return engineHost.Run<MemoryMonitor.MemoryStatus>(engine => engine.j(), true);
    }

    /// <summary>
    /// Creates the list once under listLock, copying the current completion preferences;
    /// HideInaccessibleEntries is inverted into ShowInaccessibleEntries. Later setting changes
    /// reach the list only after CloseView disposes it and the next call recreates it.
    /// </summary>
    internal SmartSuggestionListForm GetCompletionEngine()
    {
        lock (listLock)
        {
            if (completionList == null)
            {
                completionList = new SmartSuggestionListForm(this);
                CppLanguageService.CppLanguageServiceSettings.CodeCompletionPreferences preferences = Settings.CodeCompletion.Preferences;
                completionList.PrioritizeNonInherited = preferences.PrioritizeNonInherited;
                completionList.PrioritizeTypeMatch = preferences.PrioritizeTypeMatch;
                completionList.FilterByName = preferences.FilterByName;
                completionList.ShowInaccessibleEntries = !preferences.HideInaccessibleEntries;

                // If reading the theme colors throws, the error is logged and ApplyTheme receives
                // default(ThemeColors).
                ThemeColors colors = default(ThemeColors);
                try
                {
                    colors = GetDefaultFont();
                }
                catch (Exception E)
                {
                    logger.CreateContext(Logger.Component.ProjectBackend, null, false).LogException(E, "while trying to query default Visual Studio font");
                }
                completionList.ApplyTheme(colors);
            }
            return completionList;
        }
    }

    /// <summary>
    /// Disposes the shared completion list so the next GetCompletionEngine builds a fresh one. Then
    /// it moves node to the front of the document cache, which may unload the least recently used
    /// contexts, and passes the view and the node's ParseContext to headerDiscovery.z.
    /// </summary>
    internal void CloseView(IVsTextView view, LinkedListNode<ParseContext> node)
    {
        lock (listLock)
        {
            if (completionList != null)
                completionList.Dispose();
            completionList = null;
        }

        documentCache.Touch(node);
        headerDiscovery.z(view, node.Value);
    }

    /// <summary>
    /// Removes the node only if it is in the cache. The context is not unloaded here.
    /// </summary>
    internal void UntrackDocument(LinkedListNode<ParseContext> node)
    {
        documentCache.Remove(node);
    }

    /// <summary>
    /// Write-only. The same value goes to all three filter flags.
    /// </summary>
    public bool OverrideSettings
    {
        set
        {
            ErrorFilterOptions overrides = new ErrorFilterOptions { ShowMessages = value, ShowWarnings = value, ShowErrors = value };
            hostServices.UpdateErrorFilter(overrides);
        }
    }

    public IImageListProvider Checker
    {
        get { return statusImageList; }
    }

    /// <summary>
    /// Returns path with the file name's on-disk case, using Directory.GetFiles with the name as
    /// the pattern. The match is accepted only if the first hit equals path ignoring case, and the
    /// directory part comes back as given.
    /// </summary>
    internal static string ResolveFileCase(string path)
    {
        if (string.IsNullOrEmpty(path))
            return path;

        try
        {
            // Any exception, such as a missing directory or a relative name whose directory part
            // is empty, leaves path unchanged. So does a missing file or a first hit that differs.
            string[] files = Directory.GetFiles(Path.GetDirectoryName(path), Path.GetFileName(path));
            if (files.Length != 0 && StringComparer.InvariantCultureIgnoreCase.Compare(files[0], path) == 0)
                path = files[0];
        }
        catch
        {
        }
        return path;
    }

    /// <summary>
    /// A service that does not implement TInterface throws InvalidCastException. A null service
    /// stays null for reference-type interfaces.
    /// </summary>
    public TInterface GetTypedService<TService, TInterface>()
    {
        return (TInterface)hostServices.GetService(typeof(TService));
    }

    /// <summary>
    /// Post queues the action and returns at once, while Send blocks until the UI thread has run
    /// it. Both do nothing when no context was captured.
    /// </summary>
    public void PostToUiThread(ThreadStart action)
    {
        if (uiContext != null)
            uiContext.Post(state => action(), null);
    }

    public void SendToUiThread(ThreadStart action)
    {
        if (uiContext != null)
            uiContext.Send(state => action(), null);
    }

    /// <summary>
    /// Only a non-null result stays cached. Exceptions from engine.o are swallowed and give null,
    /// so the engine is asked again on the next call.
    /// </summary>
    internal string FetchListText()
    {
        if (cachedListText != null)
            return cachedListText;

        string text = null;
        try
        {
            text = engineHost.Run<string>(engine => engine.o(), false);
        }
        catch
        {
        }
        cachedListText = text;
        return text;
    }

    /// <summary>
    /// The expression text is wrapped in a SourceBuffer and tokenized by the context's file
    /// manager, positioned at fileName (made absolute) and line, and the tokens are rebuilt into
    /// text. A null handle, null tokens or any exception gives null, and exceptions are logged.
    /// </summary>
    public string PreprocessExpression(string expression, string fileName, int line)
    {
        try
        {
            if (fileName == null)
                return null;

            // Context lookup order: the active code map, then the code map for fileName, then the
            // translation unit of the back end that owns the file. The active code map wins even
            // if it belongs to a different file.
            ParseContext context = hostServices.GetActiveCodeMap() as ParseContext;
            if (context == null)
            {
                context = hostServices.GetCodeMapForFile(fileName) as ParseContext;
                if (context == null)
                    context = (projectManager.FindBackEndForFile(fileName) as SourceFileManager)?.GetTranslationUnit(fileName, false) as ParseContext;
            }

            if (context == null)
                return null;

            fileName = Path.GetFullPath(fileName);
            SourceFileManager.SourceBuffer buffer = new SourceFileManager.SourceBuffer(expression);
            // The using disposes the handle on every return path inside the block.
            using (SearchContext.SearchContextHandle handle = context.AcquireSearchContext(ParseContext.AccessMode.Read))
            {
                if (handle == null)
                    return null;

                SourceTokens.SourceToken[] tokens = context.FileManager.GetPreprocessorTokens(handle.Owner, null, buffer, new ReferenceQuery(TextPoint.Invalid, TextPoint.Invalid), new SourceFileManager.NameOffset { Name = fileName, Index = line }, true);
                if (tokens == null)
                    return null;

                return SourceTextBuilder.Build(tokens, true);
            }
        }
        catch (Exception E)
        {
            logger.CreateContext(Logger.Component.Preprocessor, null, false).LogException(E, "while trying to preprocess a debugger expression");
            return null;
        }
    }

    /// <summary>
    /// Uses the same context lookup as PreprocessExpression, then looks up symbols at (line,
    /// column) and returns k() of the first symbol's Info. It returns null if there is no match or
    /// on failure; failures are logged.
    /// </summary>
    public string GetFullExpressionName(string fileName, int line, int column, string lineText)
    {
        try
        {
            if (fileName == null)
                return null;

            ParseContext context = hostServices.GetActiveCodeMap() as ParseContext;
            if (context == null)
            {
                context = hostServices.GetCodeMapForFile(fileName) as ParseContext;
                if (context == null)
                    context = (projectManager.FindBackEndForFile(fileName) as SourceFileManager)?.GetTranslationUnit(fileName, false) as ParseContext;
            }

            if (context == null)
                return null;

            if (lineText != null)
            {
                // Moves column left while it sits on an identifier character, stopping at 0 or at
                // the end of the line. For example, in "foo.bar" a column of 5 on 'a' steps to 4
                // and stops at 3 on '.'.
                while (column < lineText.Length && column > 0 && CompletionMode.IsIdentifierChar(lineText[column]))
                    column--;
            }

            SourceFileManager.SymbolEntry[] symbols = context.FindSymbolsAt(new TextPoint(line, column), CompletionMode.TokenKind.Expression, null, true, ScanMode.Default, ScanOptions.None, true, ParseContext.SymbolLookupMode.Normal);
            if (symbols != null && symbols.Length != 0)
                return symbols[0].Info.k();

            return null;
        }
        catch (Exception E)
        {
            logger.CreateContext(Logger.Component.Preprocessor, null, false).LogException(E, "while trying to extract full expression name");
            return null;
        }
    }

    internal CppCompletionSource GetCompletionHelper()
    {
        return CreateCompletionHelper();
    }

    public bool IsReady
    {
        get { return hostServices.IsCompletionEnabled; }
    }

    /// <summary>
    /// Creates the engine now (out of process: starts CppEngineHost.exe and connects to it) and
    /// waits until it answers, instead of on the first request.
    /// </summary>
    public void WaitForOutOfProcServerConnection()
    {
        try
        {
            // The delegate does nothing, so this call only forces the engine to exist. A failure
            // is logged and shown in a message box.
            engineHost.Run<int>(engine => 0, false);
        }
        catch (Exception ex)
        {
            ReportException(ex, true);
        }
    }

    /// <summary>
    /// Compares FullName with ==, which is case-sensitive. Returns null if no project matches or if
    /// the VC project adapter throws.
    /// </summary>
    internal string[] GetReferencedProjects(string projectPath)
    {
        foreach (EnvDTE.Project prj in Dte.Solution.Projects)
        {
            if (prj.FullName == projectPath)
            {
                try
                {
                    return SolutionServices.GetIVCProject(Dte.Solution, prj).ReferencedProjectFullPaths;
                }
                catch
                {
                    return null;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// OperationCanceledException and its subclasses are dropped silently. Any other exception
    /// shows a message box, and the log flag decides whether it also goes to the diagnostics
    /// console first.
    /// </summary>
    internal static void ReportException(Exception ex, bool log)
    {
        if (ex is OperationCanceledException)
            return;

        if (log)
            DiagnosticsConsole.WriteEntries(Logger.EntryType.Exception, Logger.Component.Unknown, ex.Message, DateTime.Now, null, ex);

        MessageBox.Show(ex.Message, "Clang IntelliSense", MessageBoxButtons.OK, MessageBoxIcon.Hand);
    }

    /// <summary>
    /// isError selects Error or Info, and the entry is filed under the External component with the
    /// current time.
    /// </summary>
    public void ReportLogLine(bool isError, string text)
    {
        DiagnosticsConsole.WriteEntries(isError ? Logger.EntryType.Error : Logger.EntryType.Info, Logger.Component.External, text, DateTime.Now, null, null);
    }

    public void RefreshSettings()
    {
        projectManager.LoadOpenProjects();
    }

    /// <summary>
    /// Creates a new provider on every read.
    /// </summary>
    public CompletionSource ProjectSettingsProvider
    {
        get { return new CodeMapCommandProvider(this); }
    }

    public bool SupportsCodeNavigation
    {
        get { return true; }
    }

    /// <summary>
    /// The setter persists the settings straight away with Save.
    /// </summary>
    public bool EnableHeaderDiscovery
    {
        get
        {
            return Settings.Other.EnableHeaderDiscovery;
        }
        set
        {
            Settings.Other.EnableHeaderDiscovery = value;
            Settings.Save();
        }
    }

    public HeaderDiscoveryState DiscoveryState
    {
        get { return headerDiscovery.CurrentState; }
    }

    public void ReportError(Exception ex)
    {
        ReportException(ex, true);
    }

    /// <summary>
    /// Creates a new filter from the current ErrorReporting settings on every call.
    /// </summary>
    public CFLAGSFilters GetCFLAGSFilters(string a)
    {
        return new CFLAGSFilters(Settings.ErrorReporting.RelevantCFLAGS, Settings.ErrorReporting.RelevantCFLAGSWithArg, Settings.ErrorReporting.RelevantCFLAGPrefixes, a);
    }

    /// <summary>
    /// Builds the snippet list once and keeps it in snippets until an expansion-events callback
    /// clears it. On first use it gets the expansion manager from IVsTextManager2 and advises this
    /// object on the manager's IVsExpansionEvents connection point. Early failures return an empty
    /// list without caching it, so the next call tries again.
    /// </summary>
    internal IEnumerable<VsExpansion> GetSnippets(ParseContext context)
    {
        List<VsExpansion> result = new List<VsExpansion>();
        if (snippets == null)
        {
            using (context.Logger.BeginOperation("Retrieving snippet list", new object[0]))
            {
                try
                {
                    if (expansionManager == null)
                    {
                        IVsTextManager2 textManager = GetTypedService<SVsTextManager, IVsTextManager2>();
                        if (textManager == null)
                            return result;

                        textManager.GetExpansionManager(out expansionManager);
                        if (expansionManager == null)
                            return new List<VsExpansion>();

                        IConnectionPointContainer container = expansionManager as IConnectionPointContainer;
                        if (container != null)
                        {
                            Guid eventsGuid = typeof(IVsExpansionEvents).GUID;
                            IConnectionPoint connectionPoint;
                            container.FindConnectionPoint(ref eventsGuid, out connectionPoint);
                            if (connectionPoint != null)
                            {
                                uint cookie;
                                connectionPoint.Advise(this, out cookie);
                            }
                        }
                    }

                    IVsExpansionEnumeration enumeration = null;
                    // CppLanguageGuid restricts the enumeration to snippets registered under that
                    // language id.
                    expansionManager.EnumerateExpansions(CppLanguageGuid, 0, null, 0, 0, 0, out enumeration);
                    if (enumeration == null)
                        return result;

                    uint count = 0;
                    uint fetched = 0;
                    VsExpansion expansion = default(VsExpansion);
                    IntPtr[] buffer = new IntPtr[1];
                    // A single buffer sized for VsExpansion is reused for every Next call. Each
                    // struct is copied out with PtrToStructure before the next fetch overwrites
                    // the buffer.
                    buffer[0] = Marshal.AllocCoTaskMem(Marshal.SizeOf(expansion));
                    enumeration.GetCount(out count);
                    // Asks for one item at a time, GetCount times in all. A pass with fetched = 0
                    // adds nothing, and entries with an empty shortcut are dropped.
                    for (uint i = 0; i < count; i++)
                    {
                        enumeration.Next(1, buffer, out fetched);
                        if (fetched > 0)
                        {
                            expansion = (VsExpansion)Marshal.PtrToStructure(buffer[0], typeof(VsExpansion));
                            if (!string.IsNullOrEmpty(expansion.shortcut))
                                result.Add(expansion);
                        }
                    }
                    Marshal.FreeCoTaskMem(buffer[0]);

                    // Uses ordinal order, so uppercase sorts before lowercase. For example, "For"
                    // comes before "class".
                    result.Sort((x, y) => StringComparer.Ordinal.Compare(x.shortcut, y.shortcut));
                    snippets = result;
                }
                catch (Exception E)
                {
                    context.Logger.LogException(E, "while trying to enumerate C++ code snippets");
                    return result;
                }
            }
        }

        if (snippets == null)
            return new List<VsExpansion>();
        return snippets;
    }

    /// <summary>
    /// Both callbacks clear the cache so the next GetSnippets enumerates again, and both return 0
    /// (S_OK).
    /// </summary>
    public int OnAfterSnippetsKeyBindingChange(uint dwCmdGuid, uint dwCmdId, int fBound)
    {
        snippets = null;
        return 0;
    }

    public int OnAfterSnippetsUpdate()
    {
        snippets = null;
        return 0;
    }

    /// <summary>
    /// The title and description go on separate CRLF lines. A third line with the double-TAB hint
    /// is added only when RequireExtraTabForSnippets is set.
    /// </summary>
    internal string FormatSnippetTooltip(VsExpansion expansion)
    {
        if (Settings.CodeCompletion.RequireExtraTabForSnippets)
            return string.Format("{0}\r\n{1}\r\nPress TAB twice to insert snippet", expansion.title, expansion.description);
        return string.Format("{0}\r\n{1}\r\n", expansion.title, expansion.description);
    }

    /// <summary>
    /// Prompts once per instance. On Yes, deletes every *.cache file in all subfolders of
    /// LocalApplicationData\Microsoft\VisualStudio\&lt;last segment of the DTE
    /// RegistryRoot&gt;\ComponentModelCache; for example, a root ending in "\12.0" selects folder
    /// "12.0". Files that cannot be deleted are skipped.
    /// </summary>
    internal void OfferMefCacheReset()
    {
        if (mefResetOffered)
            return;

        mefResetOffered = true;
        if (MessageBox.Show("Cannot connect to the smart tag backend. Do you want to attempt fixing this by resetting the MEF cache?", "Clang IntelliSense", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes)
        {
            EnvDTE.DTE dte = hostServices.GetService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
            foreach (string file in Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Microsoft\\VisualStudio\\" + Path.GetFileName(dte.RegistryRoot) + "\\ComponentModelCache", "*.cache", SearchOption.AllDirectories))
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {
                }
            }
            MessageBox.Show("MEF cache has been reset. Please restart Visual Studio.", "Clang IntelliSense", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
    }

    public void RescanProject(string project)
    {
        projectManager.SetStartupProject(project);
    }

    internal void RegisterProject(SourceFileManager manager)
    {
        projectManager.PrepareMultiFileSearch(manager.FilePath);
    }

    public CodeVisualSettings GetCodeVisualSettings()
    {
        return hostServices.GetCodeVisualSettings();
    }

    /// <summary>
    /// If the engine returns no data, default(eg) is returned without calling MemoryMonitor.a.
    /// </summary>
    internal eg LoadState()
    {
        byte[] data = engineHost.Run<byte[]>(engine => engine.c(), true);
        if (data == null)
            return default(eg);
        return MemoryMonitor.a(data);
    }

    public MemoryVisualSettings GetMemoryVisualSettings()
    {
        return hostServices.GetMemoryVisualSettings();
    }

    /// <summary>
    /// Listed without dots. The constructor adds the leading dot when it fills fileExtensions, and
    /// FileFilter lists the same four source extensions.
    /// </summary>
    public static readonly string[] CodeExtensions = new string[] { "cpp", "c", "cc", "cxx" };
    public static readonly string[] HeaderExtensions = new string[] { "h", "hpp", "hxx" };
    public static readonly Guid CppLanguageGuid = new Guid("{B2F072B0-ABC1-11D0-9D62-00C04FD9DFD9}");

    /// <summary>
    /// Compares managed thread ids. It is only subscribed in the out-of-process branch, where
    /// creatorThread has been assigned.
    /// </summary>
    private bool IsCreatorThread(Thread thread)
    {
        return thread.ManagedThreadId == creatorThread.ManagedThreadId;
    }

    /// <summary>
    /// Most-recently-used list of loaded ParseContexts, capped by
    /// Indexing.Other.MaximumLoadedFiles. Callers keep the LinkedListNode and hand it back to Touch
    /// and Remove.
    /// </summary>
    private class DocumentCache
    {
        private readonly CppLanguageService.CppLanguageServiceSettings settings;
        private LinkedList<ParseContext> documents = new LinkedList<ParseContext>();

        public DocumentCache(CppLanguageService.CppLanguageServiceSettings settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// Moves node to the front and evicts from the back beyond the cap, but always keeps at
        /// least one entry, even when the cap is 0. For example, with a cap of 3, cache A,B,C and D
        /// touched, the list becomes D,A,B,C and C is unloaded. Unload runs outside the lock, and
        /// each failure is swallowed.
        /// </summary>
        public void Touch(LinkedListNode<ParseContext> node)
        {
            try
            {
                List<ParseContext> evicted = new List<ParseContext> { Capacity = 10 };
                lock (documents)
                {
                    // LinkedList.AddFirst throws if the node is still in a list, so a node already
                    // cached is removed first. This lets Touch handle both new and cached nodes.
                    if (node.List == documents)
                        documents.Remove(node);
                    documents.AddFirst(node);
                    // Checking Count > 1 keeps the node just touched, even when the cap is 0 or 1.
                    while (documents.Count > 1 && documents.Count > settings.Indexing.Other.MaximumLoadedFiles)
                    {
                        evicted.Add(documents.Last.Value);
                        documents.RemoveLast();
                    }
                }

                foreach (ParseContext context in evicted)
                {
                    try
                    {
                        context.Unload();
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing for a node that is not in this cache, and never unloads the context.
        /// </summary>
        public void Remove(LinkedListNode<ParseContext> node)
        {
            lock (documents)
            {
                if (node.List == documents)
                    documents.Remove(node);
            }
        }
    }

    /// <summary>
    /// Every GetImageList call creates a new 16x16 list holding the error, warning and info images
    /// in that order. WarningIconIndex 1 and InfoIconIndex 2 are positions in that order.
    /// </summary>
    private class StatusImageProvider : IImageListProvider
    {
        public int IconWidth
        {
            get { return 0; }
        }

        public int WarningIconIndex
        {
            get { return 1; }
        }

        public int InfoIconIndex
        {
            get { return 2; }
        }

        public ImageList GetImageList()
        {
            return new ImageList()
                {
                    ImageSize = new Size(16, 16),
                    Images = { CppLanguageService.Properties.Resources.doc_err, CppLanguageService.Properties.Resources.doc_warn, CppLanguageService.Properties.Resources.doc_info }
                };
        }
    }

    /// <summary>
    /// Values start at 1 and index formats at value - 1. A new value also needs its own Define call
    /// in the constructor, or its slot stays null.
    /// </summary>
    public enum TokenFormatKind
    {
        Identifier = 1,
        Keyword = 2,
        Comment = 3,
        StringLiteral = 4,
        ExcludedCode = 5,
        ClassTemplate = 6,
        EnumConstant = 7,
        MemberField = 8,
        FunctionTemplate = 9,
        Function = 10,
        Label = 11,
        LocalVariable = 12,
        Macro = 13,
        MemberFunction = 14,
        MemberOperator = 15,
        Namespace = 16,
        Parameter = 17,
        StaticField = 18,
        StaticFunction = 19,
        UserType = 20,
        GlobalVariable = 21,
        Structor = 22,
        TemplateTypeParameter = 23,
        TemplateNonTypeParameter = 24,
        ReferenceNormal = 25,
        ReferenceWrite = 26,
        ReferenceMacro = 27,
    }

    /// <summary>
    /// These values are offsets from imageBase. Their order must match the Add calls in
    /// SetImageList.
    /// </summary>
    public enum ImageIndex
    {
        File = 0,
        Folder = 1,
        Bulb = 2,
        Reference = 3,
        Warning = 4,
        Snippet = 5,
    }

    /// <summary>
    /// A value with a change event. The constructor stores the engineEnabled instance in
    /// enabledState.
    /// </summary>
    public interface IObservableValue<T>
    {
        T Value { get; set; }

        event Action<T> ValueChanged;
    }
}
