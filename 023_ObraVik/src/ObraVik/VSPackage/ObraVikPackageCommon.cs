/*
 * Hosts the extension's Visual Studio package and starts it in two stages, each guarded by a flag
 * so it runs once. The early stage needs only DTE: it registers the editor factories and the
 * Makefile, CMake and optional C++ language services, then may install native text-manager hooks.
 * The main stage, DoInitialize, subscribes to selection and build events, creates the add-in, and
 * gathers menu commands from the Create*Commands events. If the shell is still in its zombie state
 * when Initialize runs, the main stage waits until OnShellPropertyChange reports that state
 * cleared. Commands tied to a UI context are kept in a map by context cookie, and
 * OnCmdUIContextChanged toggles them.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.Win32;
using EnvDTE;
using System.Collections.Generic;
using System.Linq;
using GalleRio.CppEngine;
using System.IO;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.Remoting;
using System.ComponentModel.Design;

namespace ObraVik.VSPackage
{
	public class ObraVikPackageCommon : Microsoft.VisualStudio.Shell.Package, IVsSelectionEvents, IVsShellPropertyEvents, IVsUpdateSolutionEvents
	{
		private ObraVikAddIn _AddInInstance;

		internal IVsMonitorSelection _SelectionMonitor;
		internal IVsSolutionBuildManager _SolutionBuildManager;
		IVsShell _ShellService;
		/// <summary>
		/// Cookies returned by the Advise* calls; zero means no subscription, and the unadvise code
		/// checks for nonzero before releasing one.
		/// </summary>
		uint _ZombieEventCookie, _SelectionMonitorCookie, _SolutionBuildCookie;
		/// <summary>
		/// Set at the start of DoInitialize, so the main stage never runs twice, even if it stopped
		/// early on a missing service.
		/// </summary>
		bool _ActualInitializationPerformed = false;
		/// <summary>
		/// Set only at the end of AttemptEarlyDTEDependentInitialization, so a call that found no
		/// DTE leaves it false and a later call retries.
		/// </summary>
		bool _EarlyDTEDependentInitializationPerformed = false;

		/// <summary>
		/// Keeping the delegate in a field keeps it reachable after the native hook call returns; a
		/// delegate referenced only from native code could be collected.
		/// </summary>
		CppFilePathFilter _CppFilePathFilter;

		//returns true if the file is managed by the current instance of CppEngine
		public delegate bool CppFilePathFilter([MarshalAs(UnmanagedType.LPWStr)] string filePath);
		/// <summary>
		/// Native export that receives the DTE service provider, the three language GUIDs, a
		/// ';'-joined list of C++ extensions and the path filter callback.
		/// </summary>
		[DllImport("HookEngine", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		static extern int SetupLanguageServiceHooks([MarshalAs(UnmanagedType.Interface)] Microsoft.VisualStudio.OLE.Interop.IServiceProvider serviceProvider,
			[MarshalAs(UnmanagedType.LPStruct)] Guid guidLanguageService, [MarshalAs(UnmanagedType.LPStruct)]Guid guidCMakeService, [MarshalAs(UnmanagedType.LPStruct)]Guid guidCppService, [MarshalAs(UnmanagedType.BStr)] string cppExtensions,
			[MarshalAs(UnmanagedType.FunctionPtr)] CppFilePathFilter pathFilter);

		internal static ServiceProvider ServiceProvider;
		LanguageServiceBase _MakefileLanguageService;
		LanguageServiceBase _CMakeLanguageService;
		LanguageServiceBase _CppLanguageService;
		ComponentHost _LanguageServiceContainer;
		internal static EngineEnabledProperty EngineEnabledPropertyInstance;

		enum CppLanguageServiceMode { Disabled, OutOfProc, InProc, }
		/// <summary>
		/// Defaults to OutOfProc; the constructor replaces it with an int read from the
		/// CppLanguageServiceSupport registry value, taken as the enum ordinal (0 Disabled, 1
		/// OutOfProc, 2 InProc).
		/// </summary>
		readonly CppLanguageServiceMode _CppLanguageServiceMode = CppLanguageServiceMode.OutOfProc;

		public delegate void MenuCommandsCreator<_CommandClass>(ObraVikPackageCommon package, List<_CommandClass> commands);

		List<SettingsMenuCommand> _ToggleableCommands = new List<SettingsMenuCommand>();
		/// <summary>
		/// Maps a UI-context cookie to every command whose CommandGuid resolved to that cookie;
		/// several commands can share one cookie.
		/// </summary>
		Dictionary<uint, List<IEnableable>> _ContextDependentCommands = new Dictionary<uint, List<IEnableable>>();

		protected ObraVikPackageCommon()
		{
			AssemblyRegistry.SetupAssemblyToleranceRules(typeof(ObraVikPackageCommon).Assembly);
			AssemblyRegistry.SetupAssemblyToleranceRules(typeof(VersionAdapterFactory).Assembly);
			VsBrushKeyBinder.BindBrushKeys();
			try
			{
				// Loads an optional assembly that sits beside this one; any failure is swallowed
				// so the package still constructs.
				string probePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "AlviVia.dll");
				if (File.Exists(probePath))
					AssemblyRegistry.SetupAssemblyToleranceRules(Assembly.LoadFrom(probePath));
			}
			catch {}

			var mode = PackageHost.GetVisualStudioInstanceRegistryKey().GetValue("CppLanguageServiceSupport");
			// Values that are not int, including a missing value, leave the default mode in place.
			if (mode is int)
				_CppLanguageServiceMode = (CppLanguageServiceMode)(int)mode;
		}

		void DoHookTextManager(DTE dte)
		{
			try
			{
				// When the C++ engine is disabled or was not created, the C++ slot gets Guid.Empty
				// and null extensions, and the filter argument is whatever _CppFilePathFilter
				// already holds.
				Guid grammarGuid = Guid.Empty;
				string engineExtensions = null;
				if (_CppLanguageServiceMode != CppLanguageServiceMode.Disabled && _CppLanguageService != null)
				{
					_CppFilePathFilter = fn => ((CppEngine2)_CppLanguageService.Host).ShouldHandleFile(fn);
					grammarGuid = typeof(CppEngine2).GUID;
					// For example, code extensions {cpp, c} and header extensions {h} would give
					// "cpp;c;h".
					engineExtensions = string.Join(";", CppEngine2.CodeExtensions) + ";" + string.Join(";", CppEngine2.HeaderExtensions);
				}
				SetupLanguageServiceHooks((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)dte, typeof(MakefileLanguage).GUID, typeof(CMakeLanguage).GUID, grammarGuid, engineExtensions, _CppFilePathFilter);
			}
			catch (Exception ex) { ErrorReporter.ReportException(ex); }
		}

		internal void InvalidateLangaugeServiceSettingsForProject(string prjPath)
		{
			if (_CppLanguageServiceMode != CppLanguageServiceMode.Disabled && _CppLanguageService != null)
				((CppEngine2)_CppLanguageService.Host).ResetProject(prjPath);
		}
		/// <summary>
		/// The early stage runs first, so language services exist even when the main stage is
		/// deferred by the zombie check below.
		/// </summary>
		protected override void Initialize()	//Called on the main thread
		{
			base.Initialize();
			if (!_EarlyDTEDependentInitializationPerformed)
				AttemptEarlyDTEDependentInitialization();

			_SelectionMonitor = (IVsMonitorSelection)GetService(typeof(SVsShellMonitorSelection));
			if (_SelectionMonitor != null)
				_SelectionMonitor.AdviseSelectionEvents(this, out _SelectionMonitorCookie);

			_ShellService = GetService(typeof(SVsShell)) as IVsShell;
			if (_ShellService != null)
			{
				object _value;
				_ShellService.GetProperty((int)__VSSPROPID.VSSPROPID_Zombie, out _value);
				// In the zombie state, the package subscribes to shell property changes and
				// returns; OnShellPropertyChange later calls DoInitialize(true).
				if (_value is bool && ((bool)_value))
				{
					ErrorHandler.ThrowOnFailure(_ShellService.AdviseShellPropertyChanges(this, out _ZombieEventCookie));
					return;
				}
			}
			DoInitialize(false);
		}

		/// <summary>
		/// Each event is raised once inside DoInitialize; subscribers add their commands to the
		/// list they are given.
		/// </summary>
		internal event MenuCommandsCreator<SettingsMenuCommand> CreateNormalCommands;
		internal event MenuCommandsCreator<SelectionMenuCommand> CreateContextCommands;
		internal event MenuCommandsCreator<PairedMenuCommands> CreateComboCommands;
		internal event MenuCommandsCreator<CommandGroup> CreateDropDownComboWithButtonCommands;

		public OleMenuCommandService GetOleMenuCommandService()
		{
			return GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
		}

		/// <summary>
		/// Keeps only the part before the first dot: "15.0" gives 15, "abc" fails TryParse and
		/// gives 0, and null or "" gives 0.
		/// </summary>
		public static int ParseVSVersionToInt(string version)
		{
			int vsval = 0;
			if (string.IsNullOrEmpty(version))
				return vsval;
			int firstDot = version.IndexOf('.');
			if (firstDot >= 0)
				version = version.Substring(0, firstDot);
			int.TryParse(version, out vsval);
			return vsval;
		}

		private delegate LanguageBase LanguageServiceCreator();
		/// <summary>
		/// Returns null when the service type is already registered or DTE is unavailable; after an
		/// exception it returns whatever ls held, which is the created service if the failure came
		/// during container registration.
		/// </summary>
		LanguageServiceBase RegisterLanguageService(Type serviceType, LanguageServiceCreator serviceCreator)
		{
			LanguageServiceBase ls = null;
			try
			{
				if (GetService(serviceType) != null)	//Already registered
					return null;

				using (new MessageFilterScope())
				{
					if (GetService(typeof(DTE)) == null)
						return null;

					var mls = new CodeLanguageService(serviceCreator.Invoke());
					mls.SetSite(this);
					mls.InitializeServices();
					ls = mls;
				}

				var cm = GetService(typeof(Microsoft.VisualStudio.OLE.Interop.SOleComponentManager)) as Microsoft.VisualStudio.OLE.Interop.IOleComponentManager;
				if (cm != null)
				{
					// One ComponentHost is created lazily and shared by all language services;
					// Dispose releases it.
					if (_LanguageServiceContainer == null)
						_LanguageServiceContainer = new ComponentHost(cm, this);
					_LanguageServiceContainer.RegisterService(ls);
				}
			}
			catch (Exception ex)
			{
				ErrorReporter.ShowError("Failed to register language service: {0}", ex, MessageBoxButtons.OK);
			}
			return ls;
		}

		/// <summary>
		/// Reached from Initialize, OnElementValueChanged and OnShellPropertyChange, whichever
		/// first finds DTE available.
		/// </summary>
		void AttemptEarlyDTEDependentInitialization()
		{
			if (_EarlyDTEDependentInitializationPerformed)
				return;
			DTE dte = GetService(typeof(DTE)) as DTE;
			if (dte == null)
				return;
			ServiceProvider = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)dte);

			StreamWriter globalEngineLog = null;
			try
			{
				// A CppEngineLogDir registry value turns on an engine log, named after the current
				// time as a file-time number, with AutoFlush so lines reach disk at once.
				string logDir = PackageHost.GetVisualStudioInstanceRegistryKey().GetValue("CppEngineLogDir") as string;
				if (logDir != null)
					try
					{
						Directory.CreateDirectory(logDir);
						string logFile = string.Format("{0}\\{1}.log", logDir, DateTime.Now.ToFileTime());
						globalEngineLog = File.CreateText(logFile);
						globalEngineLog.AutoFlush = true;
					}
					catch (Exception ex) { ErrorReporter.ReportException(ex); }
			}
			catch { }


			RegisterEditorFactory(new SettingsEditorFactory());
			RegisterEditorFactory(new ProjectEditorFactory());
			RegisterEditorFactory(new ResourceEditorFactory());
			
			// The lambdas run only if the service is not yet registered; a DTE version such as
			// "16.0" reaches the constructors as 16.
			_MakefileLanguageService = RegisterLanguageService(typeof(MakefileLanguage), () => new MakefileLanguage(ParseVSVersionToInt(dte.Version)));
			_CMakeLanguageService = RegisterLanguageService(typeof(CMakeLanguage), () => new CMakeLanguage(ParseVSVersionToInt(dte.Version)));

			AssemblyRegistry.SetupAssemblyToleranceRules(typeof(MemoryMonitor).Assembly);

			// Command-line builds (/build, /rebuild, /deploy, /clean) skip the C++ engine.
			if (_CppLanguageServiceMode != CppLanguageServiceMode.Disabled && ! IsDTELaunchedInCommandLineMode(dte))
			{
				EngineEnabledPropertyInstance = new EngineEnabledProperty();

				if (globalEngineLog != null)
					globalEngineLog.WriteLine("Creating CppEngine...");

				var argumentExtractor = new CodeSenseProfileProvider();
				// The out-of-process flag is true only in OutOfProc mode; InProc passes false.
				_CppLanguageService = RegisterLanguageService(typeof(CppEngine2),
					() => new CppEngine2(dte, new EngineHost(), argumentExtractor, ParseVSVersionToInt(dte.Version), _CppLanguageServiceMode == CppLanguageServiceMode.OutOfProc,
					new Guid(@"24892767-7D59-453F-81A3-8839FF9D3E7C"), globalEngineLog, EngineEnabledPropertyInstance));

				if (globalEngineLog != null)
					globalEngineLog.WriteLine("CppEngine created...");

				(_CppLanguageService?.Host as CppEngine2)?.WaitForOutOfProcServerConnection();
			}

			// Runs after C++ registration, so DoHookTextManager can pass the engine's filter, GUID
			// and extensions.
			if (PackageHost.SettingsManager.GetSettings().Common.IntelliSense.PatchTextManager)
				DoHookTextManager(dte);

			_EarlyDTEDependentInitializationPerformed = true;
		}

		private static bool IsDTELaunchedInCommandLineMode(DTE dte)
		{
			try
			{
				string cli = dte.CommandLineArguments;
				if (cli == null)
					return false;

				// Splits on single spaces and compares case-insensitively, so "x.sln /Build Debug"
				// returns true; any exception returns false.
				foreach (string arg in cli.Split(' '))
				{
					string lowerCase = arg.ToLower();
					if (lowerCase == "/build" || lowerCase == "/rebuild" || lowerCase == "/deploy" || lowerCase=="/clean")
						return true;
				}
				return false;
			}
			catch { return false; }
		}

		/// <summary>The add-in's bridge between the backend and the IDE; null until the add-in is created</summary>
		internal ObraVikAddIn.ProgramHost GetBackend()
		{
			return _AddInInstance?.Backend;
		}

		internal CppEngine2 GetCppLanguageServiceInstance()
		{
			if (_CppLanguageService == null)
				return null;
			// Assumes the host of the registered C++ service is a CppEngine2.
			return (CppEngine2)_CppLanguageService.Host;
		}

		void DoInitialize(bool deferred)
		{
			// Because the flag is set before the service checks, a missing DTE or command service
			// shows one message and initialization is not retried.
			if (_ActualInitializationPerformed)
				return;
			_ActualInitializationPerformed = true;
			DateTime startup = DateTime.Now;

			ChecksumHost.DataCallback = new ValueCallback<byte[]>(bytes => { ByteStore.Data = bytes; });

			DTE dte = (DTE)GetService(typeof(DTE));
			if (dte == null)
			{
				MessageBox.Show("Cannot access DTE!", "ObraVik", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				return;
			}

			OleMenuCommandService oleCmd = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
			if (oleCmd == null)
			{
				MessageBox.Show("Cannot access command service!", "ObraVik", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				return;
			}

			// Covers the case where Initialize could not get the selection monitor.
			if (_SelectionMonitor == null)
			{
				_SelectionMonitor = GetService(typeof(SVsShellMonitorSelection)) as IVsMonitorSelection;
				if (_SelectionMonitor == null)
				{
					MessageBox.Show("Cannot access selection monitor!", "ObraVik", MessageBoxButtons.OK, MessageBoxIcon.Stop);
					return;
				}
				_SelectionMonitor.AdviseSelectionEvents(this, out _SelectionMonitorCookie);
			}

			_SolutionBuildManager = GetService(typeof(SVsSolutionBuildManager)) as IVsSolutionBuildManager;
			if (_SolutionBuildManager != null)
				_SolutionBuildManager.AdviseUpdateSolutionEvents(this, out _SolutionBuildCookie);

			// Installs callbacks that store byte arrays in static holders.
			ProtocolHooks.DataCallback = new ValueCallback<byte[]>(bytes => { CallbackRegistry.Data = bytes; });
			CallbackRegistry.Holder = new ValueHolder(ChecksumSource.Default);

			// The add-in exists before the command events fire and before the event handlers below
			// can reach it.
			_AddInInstance = new ObraVikAddIn(dte, this);

			List<SettingsMenuCommand> normalCommands = new List<SettingsMenuCommand>();
			List<SelectionMenuCommand> contextCommands = new List<SelectionMenuCommand>();
			List<PairedMenuCommands> comboCommands = new List<PairedMenuCommands>();
			List<CommandGroup> comboCommandsWithButton = new List<CommandGroup>();
			if (CreateNormalCommands != null)
				CreateNormalCommands(this, normalCommands);
			if (CreateContextCommands != null)
				CreateContextCommands(this, contextCommands);
			if (CreateComboCommands != null)
				CreateComboCommands(this, comboCommands);
			if (CreateDropDownComboWithButtonCommands != null)
				CreateDropDownComboWithButtonCommands(this, comboCommandsWithButton);

			foreach (SettingsMenuCommand cmd in normalCommands)
			{
				oleCmd.AddCommand(cmd);
				// Only commands that are not visible-only join the set that DisableAllCommands and
				// EnableAllCommands switch.
				if (!cmd.isVisibleOnly)
					_ToggleableCommands.Add(cmd);
				// A non-empty CommandGuid is read as a UI context; the command is filed under its
				// cookie and starts enabled only if that context is active now. An HRESULT of zero
				// or more counts as success.
				if (cmd.CommandGuid != Guid.Empty)
				{
					uint cookie;
					Guid g = cmd.CommandGuid;
					if (_SelectionMonitor.GetCmdUIContextCookie(ref g, out cookie) >= 0)
					{
						if (_ContextDependentCommands.ContainsKey(cookie))
							_ContextDependentCommands[cookie].Add((IEnableable)cmd);
						else _ContextDependentCommands[cookie] = new List<IEnableable>(new IEnableable[] { (IEnableable)cmd });
						int active;
						if (_SelectionMonitor.IsCmdUIContextActive(cookie, out active) >= 0)
							cmd.ConfigEnabled = (active != 0);
					}
				}
			}

			foreach (SelectionMenuCommand cmd in contextCommands)
			{
				oleCmd.AddCommand(cmd);
				// Same context wiring as the normal commands, but here the current activity sets
				// Available2 instead of ConfigEnabled.
				if (cmd.CommandGuid != Guid.Empty)
				{
					uint cookie;
					Guid g = cmd.CommandGuid;
					if (_SelectionMonitor.GetCmdUIContextCookie(ref g, out cookie) >= 0)
					{
						if (_ContextDependentCommands.ContainsKey(cookie))
							_ContextDependentCommands[cookie].Add((IEnableable)cmd);
						else _ContextDependentCommands[cookie] = new List<IEnableable>(new IEnableable[] { (IEnableable)cmd });
						int active;
						if (_SelectionMonitor.IsCmdUIContextActive(cookie, out active) >= 0)
							cmd.Available2 = (active != 0);
					}
				}
			}

			foreach (PairedMenuCommands cmd in comboCommands)
				cmd.RegisterCommands(oleCmd);
			foreach (CommandGroup cmd in comboCommandsWithButton)
				cmd.RegisterCommands(oleCmd);

			// Monitoring starts with no project and is re-pointed below to the current startup
			// project's automation object, if any.
			_AddInInstance.SetupProjectSelectionMonitoring(null);
			// Only the deferred path, reached after the zombie state ends, calls InitializeAddIn
			// here.
			if (deferred)
				_AddInInstance.InitializeAddIn();

			object projectVariant, eventCtx = null;
			_SelectionMonitor.GetCurrentElementValue((uint)VSConstants.VSSELELEMID.SEID_StartupProject, out projectVariant);
			if (projectVariant is IVsHierarchy)
				((IVsHierarchy)projectVariant).GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out eventCtx);
			_AddInInstance.SetupProjectSelectionMonitoring(eventCtx);

			StartupTasks.Run();
			// Binaries are deleted only when the license manager asks for it and the license has
			// not expired.
			if (LicenseManager.ShouldDeleteBinaries() && !PackageHost.SettingsManager.IsLicenseExpired())
				LicenseManager.DeleteBinaries();

			TimeSpan startupTime = DateTime.Now - startup;
			Logging.Logger.Log(string.Format("{0} build {1}", "ObraVik", "5.2.15.1452"));
			Logging.Logger.Log(string.Format("Startup initialization took {0:f0} msec", startupTime.TotalMilliseconds));
		}

		public IVsOutputWindow VSOutputWindow
		{
			get
			{
				return GetService(typeof(SVsOutputWindow)) as IVsOutputWindow;
			}
		}

		/// <summary>
		/// Releases the language-service container and both event subscriptions before the base
		/// class disposes; zeroed cookies prevent a second unadvise.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (_LanguageServiceContainer != null)
			{
				_LanguageServiceContainer.Dispose();
				_LanguageServiceContainer = null;
			}

			if (_SelectionMonitor != null && _SelectionMonitorCookie != 0)
			{
				_SelectionMonitor.UnadviseSelectionEvents(_SelectionMonitorCookie);
				_SelectionMonitorCookie = 0;
			}
			if (_SolutionBuildManager != null && _SolutionBuildCookie != 0)
			{
				_SolutionBuildManager.UnadviseUpdateSolutionEvents(_SolutionBuildCookie);
				_SolutionBuildCookie = 0;
			}
			base.Dispose(disposing);
		}

		#region IVsSelectionEvents Members

		/// <summary>
		/// Cookies with no registered commands are ignored; exceptions are swallowed and S_OK (0)
		/// is always returned.
		/// </summary>
		public int OnCmdUIContextChanged(uint dwCmdUICookie, int fActive)
		{
			try
			{
				List<IEnableable> l;
				if (_ContextDependentCommands.TryGetValue(dwCmdUICookie, out l) && l != null)
					foreach (IEnableable cmd in l)
						cmd.Enabled = fActive != 0;
			}
			catch { }
			return 0;
		}

		public int OnElementValueChanged(UInt32 elementid, Object varValueOld, Object varValueNew)
		{
			// Only startup-project changes matter; they also give the early stage another chance
			// if DTE was unavailable before.
			if (elementid == (uint)VSConstants.VSSELELEMID.SEID_StartupProject)
			{
				if (!_EarlyDTEDependentInitializationPerformed)
					AttemptEarlyDTEDependentInitialization();

				object eventCtx = null;
				// A non-hierarchy value, such as no startup project, passes null to the add-in.
				if (varValueNew is IVsHierarchy)
					((IVsHierarchy)varValueNew).GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out eventCtx);
				if (_AddInInstance != null)
					_AddInInstance.SetupProjectSelectionMonitoring(eventCtx);
			}

			return VSConstants.S_OK;
		}

		public int OnSelectionChanged(IVsHierarchy pHierOld, uint itemidOld, IVsMultiItemSelect pMISOld, ISelectionContainer pSCOld, IVsHierarchy pHierNew, uint itemidNew, IVsMultiItemSelect pMISNew, ISelectionContainer pSCNew)
		{
			return VSConstants.S_OK;
		}
		#endregion

		public ControlClass GetToolWindow<ControlClass>(bool createIfMissing = true) where ControlClass : ToolWindowPane
		{
			return FindToolWindow(typeof(ControlClass), 0, createIfMissing) as ControlClass;
		}

		/// <summary>
		/// Unlike GetToolWindow, creates the window if needed, throws if it has no frame, and shows
		/// it without activating it.
		/// </summary>
		public ControlClass ShowToolWindow<ControlClass>() where ControlClass : ToolWindowPane
		{
			ControlClass toolWindow = FindToolWindow(typeof(ControlClass), 0, true) as ControlClass;
			if (toolWindow == null || toolWindow.Frame == null)
				throw new Exception("Cannot create tool window of type " + typeof(ControlClass).Name);
			((IVsWindowFrame)toolWindow.Frame).ShowNoActivate();
			return toolWindow;
		}

		#region IVsShellPropertyEvents Members

		public int OnShellPropertyChange(int propid, object var)
		{
			try
			{
				// A non-bool value makes the cast throw; the exception is reported and S_OK
				// returned.
				if ((int)__VSSPROPID.VSSPROPID_Zombie == propid && !((bool)var))
				{
					if (!_EarlyDTEDependentInitializationPerformed)
						AttemptEarlyDTEDependentInitialization();

					DoInitialize(true);
					if (_ShellService != null && _ZombieEventCookie != 0)
					{
						_ShellService.UnadviseShellPropertyChanges(_ZombieEventCookie);
						// Even if this event came again, DoInitialize's own flag would stop a
						// second run.
						_ZombieEventCookie = 0; //Only handle this event the first time
					}
				}
			}
			catch (Exception ex) { ErrorReporter.ReportException(ex); }
			return VSConstants.S_OK;
		}

		#endregion

		/// <summary>
		/// Touches only the commands collected in _ToggleableCommands, not context-only commands.
		/// </summary>
		internal void DisableAllCommands()
		{
			foreach (SettingsMenuCommand cmd in _ToggleableCommands)
				cmd.Enabled = false;
		}
		internal void EnableAllCommands()
		{
			foreach (SettingsMenuCommand cmd in _ToggleableCommands)
				cmd.Enabled = true;
		}

		/// <summary>
		/// The cast throws if GetDialogPage returns a page of another type.
		/// </summary>
		public PageClassType GetSettingsPage<PageClassType>() where PageClassType:DialogPage
		{
			return (PageClassType)this.GetDialogPage(typeof(PageClassType));
		}

		#region IVsUpdateSolutionEvents Members

		/// <summary>
		/// Every solution configuration change is forwarded to the add-in.
		/// </summary>
		public int OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
		{
			_AddInInstance.SolutionStateChanged();
			return VSConstants.S_OK;
		}

		/// <summary>
		/// The other build events are accepted without action.
		/// </summary>
		public int UpdateSolution_Begin(ref int pfCancelUpdate)
		{
			return VSConstants.S_OK;
		}

		public int UpdateSolution_Cancel()
		{
			return VSConstants.S_OK;
		}

		public int UpdateSolution_Done(int fSucceeded, int fModified, int fCancelCommand)
		{
			return VSConstants.S_OK;
		}

		public int UpdateSolution_StartUpdate(ref int pfCancelUpdate)
		{
			return VSConstants.S_OK;
		}

		#endregion

		/// <summary>
		/// Does nothing without a C++ service. The feature checkout runs once, until the
		/// FeatureCheckoutComplete registry flag is set; the startup dialogs run on every call.
		/// </summary>
		public void CheckoutFeaturesAndShowWelcomeMessages()
		{
			if (_CppLanguageService != null)
			{
				RegistryKey regRoot = PackageHost.GetVisualStudioInstanceRegistryKey();
				if (regRoot == null)
					return;
				object val = regRoot.GetValue("FeatureCheckoutComplete");

				if (!(val is int) || (int)val == 0)
				{
					string authorizedFeatures = regRoot.GetValue("CheckoutFeatures") as string;
					if (string.IsNullOrEmpty(authorizedFeatures))
						authorizedFeatures = "*";
					// An empty list counts as "*"; with ";" added around it, "A;CppEngine" becomes
					// ";A;CppEngine;", matches ";CppEngine;" and gives true, while "A;CppEngineX"
					// does not.
					PackageHost.SettingsManager.GetSettings().Common.IntelliSense.EnableClangIntelliSenseByDefault = authorizedFeatures == "*" || (";" + authorizedFeatures + ";").Contains(";CppEngine;");
					PackageHost.SettingsManager.GetSettings().Save();
					regRoot.SetValue("FeatureCheckoutComplete", 1);
				}

				// EnabledFeatures is rewritten on every call, as "CppEngine;" or "".
				string enabledFeatures = "";
				bool enableIntelliSense = PackageHost.SettingsManager.GetSettings().Common.IntelliSense.EnableClangIntelliSenseByDefault;
				((CppEngine2)_CppLanguageService.Host).ShowStartupDialogs(ref enableIntelliSense, "ObraVik");
				if (enableIntelliSense)
					enabledFeatures += "CppEngine;";
				regRoot.SetValue("EnabledFeatures", enabledFeatures);
				// Saves settings only when the dialogs changed the choice.
				if (enableIntelliSense != PackageHost.SettingsManager.GetSettings().Common.IntelliSense.EnableClangIntelliSenseByDefault)
				{
					PackageHost.SettingsManager.GetSettings().Common.IntelliSense.EnableClangIntelliSenseByDefault = enableIntelliSense;
					PackageHost.SettingsManager.GetSettings().Save();
				}
			}
		}

		public Iface GetService<Service, Iface>()
		{
			// Casting through object lets any Iface be requested; a mismatched type throws
			// InvalidCastException.
			return (Iface)(object)this.GetService(typeof(Service));
		}

		internal void EnsureAllFontsAndColorsItemsExist(DTE dte)
		{
			// The array may hold null entries for language services that were not registered.
			FontColorCacheReset.ResetFontColorCacheIfNeeded(dte, this, new LanguageServiceBase[] { _MakefileLanguageService, _CMakeLanguageService, _CppLanguageService });
		}

		/// <summary>
		/// Asks the C++ engine for the full expression at the caret first, passing it the current
		/// line's text; if the engine is absent, returns null or throws, it falls back to the token
		/// under the caret.
		/// </summary>
		internal string GetExpressionUnderCursor(ProjectItem doc)
		{
			if (doc == null)
				return null;

			IVsUIHierarchy hierarchy;
			uint itemID;
			IVsWindowFrame frame;
			IVsTextView view;

			// Returns null only when the document is not open and no frame was found; otherwise it
			// goes on and needs a text view.
			if (!VsShellUtilities.IsDocumentOpen(this, doc.get_FileNames(0), Guid.Empty, out hierarchy, out itemID, out frame) && frame == null)
				return null;

			view = VsShellUtilities.GetTextView(frame);
			if (view == null)
				return null;

			int line, column;
			if (ErrorHandler.Failed(view.GetCaretPos(out line, out column)))
				return null;

			string text;

			try
			{
				var engine = _CppLanguageService?.Host as CppEngine2;
				if (engine != null)
				{
					IVsTextLines buffer;
					view.GetBuffer(out buffer);
					string curLine = null;
					int curLineLen = 0;
					if (buffer != null)
						buffer.GetLengthOfLine(line, out curLineLen);
					if (buffer != null)
						buffer.GetLineText(line, 0, line, curLineLen, out curLine);
					text = engine.GetFullExpressionName(doc.get_FileNames(0), line, column, curLine);
					if (text != null)
						return text;
				}
			}
			catch { }

			// WORDEXT_FINDTOKEN finds the token extent at the caret, and its text becomes the
			// result.
			TextSpan[] words = new TextSpan[1];
			if (ErrorHandler.Failed(view.GetWordExtent(line, column, (uint)WORDEXTFLAGS.WORDEXT_FINDTOKEN, words)))
				return null;
			if (ErrorHandler.Failed(view.GetTextStream(words[0].iStartLine, words[0].iStartIndex, words[0].iEndLine, words[0].iEndIndex, out text)))
				return null;
			return text;
		}

		#region AdvancedMemoryToolWindow

		/// <summary>
		/// The number picks the window instance, so several memory windows can exist; Show
		/// activates the window, unlike ShowToolWindow.
		/// </summary>
		public AlviVia.AdvancedMemoryToolControl ShowAdvancedMemoryWindow(int number)
		{
			AdvancedMemoryToolWindow toolWindow = FindToolWindow(typeof(AdvancedMemoryToolWindow), number, true) as AdvancedMemoryToolWindow;
			if (toolWindow == null || toolWindow.Frame == null)
				throw new Exception("Cannot create tool window of type " + typeof(AdvancedMemoryToolWindow).Name);
			((IVsWindowFrame)toolWindow.Frame).Show();
			return toolWindow.Control.Control;
		}

		#endregion

		/// <summary>
		/// Lets the C++ engine read and write the IntelliSense enable setting; the setter saves at
		/// once but does not raise ValueChanged, which fires only through OnValueChanged.
		/// </summary>
		internal class EngineEnabledProperty : CppEngine2.IObservableValue<bool>
		{
			#region CppEngine2.IObservableValue implementation
			public bool Value
			{
				get
				{
					return PackageHost.SettingsManager.GetSettings().Common.IntelliSense.EnableClangIntelliSenseByDefault;
				}
				set
				{
					PackageHost.SettingsManager.GetSettings().Common.IntelliSense.EnableClangIntelliSenseByDefault = value;
					PackageHost.SettingsManager.GetSettings().Save();
				}
			}
			public event Action<bool> ValueChanged;			
			#endregion

			public void OnValueChanged()
			{
				if (ValueChanged != null)
					ValueChanged(Value);
			}
		}
	}
}
