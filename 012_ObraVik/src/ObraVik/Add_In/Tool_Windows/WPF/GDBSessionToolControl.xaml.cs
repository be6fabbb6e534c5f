/*
 * Hosts the debugger console tool window. It shows lines from the debug engine, sends typed
 * commands back to the engine, and wires toolbar buttons to session actions. The GUI thread
 * installs the current session with SetSessionWrapperFromGUIThread, which rebuilds the bindable
 * helper objects and raises PropertyChanged for data binding. Engine output comes in through
 * HandleGDBLineFromWorkerThread, which splits MI records into display lines before passing them to
 * the console view. Typed commands either become stepping operations or are queued on a private
 * worker thread that runs them in order. A thread started in the constructor checks for updates
 * and posts any result back through the dispatcher.
 */
using System;
using System.IO;
using System.DirectoryServices;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using GalleRio.GUI;
using AlviVia;
using ZalmeZa;
using ZalmeZa.Commands;
using System.Windows.Threading;
using System.ComponentModel;
using System.Threading;
using System.Windows.Controls.Primitives;
using ObraVik.VSPackage;
using ObraVik.Backend;
using System.Web;
using ObraVik.GUI.WPF;
using ObraVikExtensibility;
namespace ObraVik.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// Interaction logic for GDBSessionToolControl.xaml
	/// </summary>
	public partial class GDBSessionToolControl : UserControl, INotifyPropertyChanged, IWpfToolWindow
	{
		/// <summary>
		/// Current session, or null once the window is disabled. Several handlers copy it to a
		/// local first, so a later null assignment from the GUI thread does not change the
		/// reference they are using.
		/// </summary>
		SessionWrapper _SessionWrapper;

		/// <summary>
		/// Queues the action on the GUI dispatcher without waiting, so worker threads can update
		/// bound properties and controls.
		/// </summary>
		void BeginInvoke(ThreadStart action)
		{
			Dispatcher.BeginInvoke(action);
		}

		public event Action<string> TextChanged;
        public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Must run on the GUI thread; passing null detaches the window. The title is "LLDB
		/// Session" only when the controller's workarounds report LLDB; any other case, including a
		/// null session, gives "GDB Session".
		/// </summary>
		internal void SetSessionWrapperFromGUIThread(SessionWrapper wrapper)
		{
			_SessionWrapper = wrapper;

			var session = wrapper?.Session;

			TextChanged?.Invoke(session != null && session.GetController()?.Workarounds.IsLLDB == true ? "LLDB Session" : "GDB Session");
			var add = session != null;
			_DriverSession = session as DriverDebugSessionWrapper;

			if (add)
			{
				EKVisibility = OptionsPage.Instance.KextAssistanceSetup ? Visibility.Collapsed : Visibility.Visible;
				SettingsFileText = DebugSession.GetSessionLaunchScriptPath(session.GetLaunchOptions());
			}
			else
			{
				// A null session removes toolbar items added by the previous session's extension;
				// exceptions are swallowed so the rest of the teardown still runs.
				try
				{
					foreach (var item in _DynamicToolbarContents)
						mainToolBar.Items.Remove(item);
					_DynamicToolbarContents.Clear();
				}
				catch
				{ }
			}

			// The driver controller exists only for driver sessions that support driver
			// management; otherwise the property is set to null.
			var ds = _DriverSession;
			if (ds != null && ds.SupportsDriverManagement)
				DriverController = new DriverControllerObject(Dispatcher, ds);
			else
				DriverController = null;
			// Rebuilt even for a null wrapper; its visibility getters then return Collapsed
			// through the null-conditional checks.
			SessionSettings = new SessionSettingsWrapper(wrapper);
		}

		public string SettingsFileText { get; set; }

		/// <summary>
		/// Toolbar items supplied by the session extension, tracked so they can be removed when the
		/// session changes or ends.
		/// </summary>
		List<object> _DynamicToolbarContents = new List<object>();
		/// <summary>
		/// Created on Loaded and disposed on Unloaded; while it is null, commands typed in the
		/// console are dropped.
		/// </summary>
		VisualWorkerThread _EventSendingThread;
		DriverDebugSessionWrapper _DriverSession;

		private void GDBSessionToolControl_Loaded(object sender, RoutedEventArgs e)
		{
			_EventSendingThread = new VisualWorkerThread() { _Console = this };
			fastGDBConsole1.SendButtonEnabled = true;
			fastGDBConsole1.ShowTimingBar = ObraVikPackage.Instance.Config.Common.GDBSession.ShowGDBTimingBar;
		}

		private void GDBSessionToolControl_Unloaded(object sender, RoutedEventArgs e)
		{
			_EventSendingThread?.Dispose();
			_EventSendingThread = null;
		}

		/// <summary>
		/// Tag sent with user-typed commands; output tagged with anything else is shown as not
		/// coming from the user.
		/// </summary>
		object _UserCommandCookie = new object();

		SessionSettingsWrapper _SessionSettings;
		DriverControllerObject _DriverController;
		SearchStateObject _SearchState;
		string _VSVersion;

		Visibility _EKVisibility = Visibility.Collapsed;


		public GDBSessionToolControl()
		{
			InitializeComponent();
			Loaded += GDBSessionToolControl_Loaded;
			Unloaded += GDBSessionToolControl_Unloaded;
			SearchState = new SearchStateObject();
			SearchState.PropertyChanged += SearchState_PropertyChanged;

			// Appends ".0" to the reported version, so "17" becomes "17.0"; if the call throws,
			// the field stays null.
			try { _VSVersion = ObraVikPackage.Instance.GetVisualStudioVersion() + ".0"; }
			catch { }

			// Runs the update check once per constructed control, independent of Loaded and
			// Unloaded.
			new Thread(UpdateThreadBody).Start();
		}

		/// <summary>
		/// Reapplies the console search on every change to the search state; a disabled search
		/// clears the highlight and filter.
		/// </summary>
		void SearchState_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (SearchState?.Enabled != true)
			{
				fastGDBConsole1.SetSearchedText(null, false, false);
				return;
			}

			fastGDBConsole1.SetSearchedText(SearchState.Text, SearchState.CaseInsensitive, SearchState.ShowMatchesOnly);
		}

		private void resetContent_Click(object sender, RoutedEventArgs e)
		{
			ResetContentFromWorkerThread();
		}

		public void ResetContentFromWorkerThread()
		{
			fastGDBConsole1.ResetContentFromWorkerThread();
		}

		internal void HandleGDBLineFromWorkerThread(LogType type, LogDirection direction, string line, object tag, DateTime timestamp)
		{
			DoHandleGDBLineFromWorkerThread(type, direction, line, tag, _UserCommandCookie, fastGDBConsole1, timestamp);
		}

		/// <summary>
		/// Static and given an explicit cookie and view, so any IGDBConsoleView can reuse the same
		/// line splitting.
		/// </summary>
		internal static void DoHandleGDBLineFromWorkerThread(LogType type, LogDirection direction, string line, object tag, object cookie, IGDBConsoleView consoleControl, DateTime timestamp)
		{
			List<string> parts = null;
			bool isEvaluation = false;

			if (type == LogType.RawGdbOutput || type == LogType.LogText)
			{
				// MI console ("~") and log ("@") stream records are quoted strings; they are
				// decoded and split into one display line per newline, with trailing carriage
				// returns removed.
				if ((line.StartsWith("~\"") || line.StartsWith("@\"")) && line.EndsWith("\""))
				{
					try
					{
						parts = new List<string>();
						foreach (var str in EngineCore.MIRecord.Parse(line).Text.Trim(new char[] { '\n' }).Split(new char[] { '\n' }))
							parts.Add(str.Trim(new char[] { '\r' }));
					}
					catch { parts = null; }
				}
			}
			else if (type == LogType.Error || type == LogType.Done)
			{
				// The engine's result lines begin with the token of their command
				string result = line.TrimStart("0123456789".ToCharArray());
				// For example "12^error,msg=\"No symbol\"" trims to "^error,msg=\"No symbol\"" and
				// matches, but parsing still uses the untrimmed line.
				const string prefix = "^error,msg=\"";
				if (result.StartsWith(prefix) && result.EndsWith("\""))
				{
					try
					{
						parts = new List<string>();
						foreach (var str in EngineCore.MIRecord.Parse(line).GetError().Trim(new char[] { '\n' }).Split(new char[] { '\n' }))
							parts.Add(str.Trim(new char[] { '\r' }));
						// Errors from expression evaluation are typed apart from errors of other
						// commands, using the tag the command was sent with.
						if (tag == MainCommands.EvaluateExpressionCookie)
							type = LogType.EvaluationError;
						else
						type = LogType.CommandError;
					}
					catch { parts = null; }
				}
				else if (result == "^done")
				{
					// A bare "^done" result is shown as a single "OK" line.
					type = LogType.CommandSuccess;
					parts = new List<string>();
					parts.Add("OK");
				}

			}
			else if (type == LogType.Prompt)
			{
				// This prompt marks an evaluation command; it keeps its raw line but gets no
				// display text.
				if (line == "000-data-evaluate-expression 0")
					isEvaluation = true;
			}

			bool notUserCommand = tag != cookie;

			// A single part, or an unparsed line, becomes one entry. Several parts give a header
			// entry that carries only the raw line, followed by one entry per part with no raw
			// line.
			if (parts == null || parts.Count == 1)
				consoleControl.AppendLine(type, direction, line, parts == null ? (isEvaluation ? null : line) : parts[0], notUserCommand, timestamp);
			else
			{
				consoleControl.AppendLine(type, direction, line, null, notUserCommand, timestamp);
				foreach (var part in parts)
					consoleControl.AppendLine(type, direction, null, part, notUserCommand, timestamp);
			}
		}

		/// <summary>
		/// Replaces the previous session's extension toolbar items with those of the new session,
		/// if its extension provides any.
		/// </summary>
		public void OnSessionStarted(SessionWrapper wrapper)
		{
            var ts = wrapper.Session.SessionExtension as ToolstripProvidingSession;
			try
			{
				foreach (var item in _DynamicToolbarContents)
					mainToolBar.Items.Remove(item);
				_DynamicToolbarContents.Clear();
				var items = ts?.GetToolbarItems(wrapper);
				if (items != null)
					foreach (var newItem in items)
					{
						try
						{
							// Extension buttons get the window's tool-button styles only when they
							// have no style of their own; a styling failure still lets the item be
							// added.
							if (newItem is Button && (newItem as Button).Style == null)
								(newItem as Button).Style = (Style)Resources["VsToolButtonStyle"];
							else if (newItem is ToggleButton && (newItem as ToggleButton).Style == null)
								(newItem as ToggleButton).Style = (Style)Resources["VsToggleToolButtonStyle"];
						}
						catch { }

						mainToolBar.Items.Add(newItem);
						_DynamicToolbarContents.Add(newItem);
					}
			}
			catch { }
		}

		public List<GDBConsoleTextBox.GDBLine> ExportContents()
		{
			return fastGDBConsole1.ExportContents();
		}

		private void fastGDBConsole1_LineSent(GDBSessionControl console, string line)
		{
			if (_SessionWrapper != null)
			{
				// The first word of the line, or the whole line if it has no space.
				var token = StringUtilities.SubstringBefore(line, ' ', line);
                // Any prefix of "signal" that is three to six letters long matches. For example
                // "sig 11" gives token "sig", passes the value from SplitPair to ChangeSignal,
                // then resumes the target.
                if (token != null && token.Length >= 3 && token.Length <= 6 && token == "signal".Substring(0, token.Length))
                {
                    var parameter = StringUtilities.SplitPair(line, ' ', line, "").Value;
					_SessionWrapper.Session.ChangeSignal(parameter);
                    ObraVikPackage.Instance.DebugApi?.PerformDebuggerOperation(DebuggerOperation.Continue, false);
                    return;
                }
			}

			// Only exact matches are mapped to stepping operations; a line such as "c 2" is sent
			// to the engine as typed.
			if (line == "c" || line == "continue")
			{
				ObraVikPackage.Instance.DebugApi?.PerformDebuggerOperation(DebuggerOperation.Continue, false);
				return;
			}
			else if (line == "s" || line == "step")
			{
				ObraVikPackage.Instance.DebugApi?.PerformDebuggerOperation(DebuggerOperation.StepInto, false);
				return;
			}
			else if (line == "n" || line == "next")
			{
				ObraVikPackage.Instance.DebugApi?.PerformDebuggerOperation(DebuggerOperation.StepOver, false);
				return;
			}
			else if (line == "f" || line == "finish")
			{
				ObraVikPackage.Instance.DebugApi?.PerformDebuggerOperation(DebuggerOperation.StepOut, false);
				return;
			}

			// Sent through the worker thread, so the GUI never waits on the engine.
			if (_EventSendingThread != null)
				_EventSendingThread.EnqueueMethod(() => { DoExecuteCLICommand(line); });
		}

		private void DoExecuteCLICommand(string command)
		{
			var ws = _SessionWrapper;
			if (ws != null)
			{
				// This single control character is an interrupt request rather than a command.
				if (command == "\x03")
				{
					ws.Session.GetController()?.SendAsyncInterruptSignal();
					return;
				}
				// A special command handled by the controller is not sent. A null result from
				// SendCommand means the engine did not accept the command, so two local error
				// lines follow.
				if (ws.Session.GetController()?.TryHandleSpecialCommand(command) != true && ws.Session.SendCommand(_UserCommandCookie, command) == null)
				{
					HandleGDBLineFromWorkerThread(LogType.CommandError, LogDirection.LocalConsoleOutput, "Cannot execute command. GDB is not ready.", _UserCommandCookie, DateTime.MinValue);
					HandleGDBLineFromWorkerThread(LogType.CommandError, LogDirection.LocalConsoleOutput, "Please halt the debugged program by selecting Debug->Break All.", _UserCommandCookie, DateTime.MinValue);
				}
			}
		}

		/// <summary>
		/// Remote host of the current connection, or null when there is no session or no connection
		/// settings.
		/// </summary>
		RemoteHostSettings RemoteHost
		{
			get
			{
				RemoteHostSettings remoteHost = null;
				var s = _SessionWrapper;

				if (s != null && s.ConnectionSettings != null)
					remoteHost = s.ConnectionSettings.RemoteHost;

				return remoteHost;
			}
		}

		public SessionSettingsWrapper SessionSettings
		{
			get { return _SessionSettings; }
			set { _SessionSettings = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SessionSettings))); }
		}

		public SearchStateObject SearchState
		{
			get { return _SearchState; }
			set { _SearchState = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SearchState))); }
		}

		public bool ShowTimings
		{
			get { return ObraVikPackage.Instance.Config.Common.GDBSession.ShowGDBTimingBar; }
			// Updates the saved setting and the console bar together, then saves the configuration
			// right away.
			set { ObraVikPackage.Instance.Config.Common.GDBSession.ShowGDBTimingBar = fastGDBConsole1.ShowTimingBar = value; ObraVikPackage.Instance.Config.Save(); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowTimings))); }
		}

		public Visibility EKVisibility
		{
			get { return _EKVisibility; }
			set { _EKVisibility = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EKVisibility))); }
		}

		public ParsedUpdate FoundUpdate
		{
			get { return _FoundUpdate; }
			set { _FoundUpdate = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FoundUpdate))); } 
		}

		public DriverControllerObject DriverController
		{
			get { return _DriverController; }
			set { _DriverController = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DriverController))); } 
		}

		private void editMappings_Click(object sender, RoutedEventArgs e)
		{
			var s = _SessionWrapper;

			if (s == null)
				return;

			var options = s.Project;

			if (options == null)
				return;

			// The dialog starts from the project's current mappings and writes back only when the
			// user confirms with OK.
			var wnd = new SourceDirectoryMappingWindow(RemoteHost) { Mapping = options.CustomSourceDirectories };

			if (wnd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				options.CustomSourceDirectories = wnd.Mapping;

				// Quick-debug configurations keep only user-made mapping entries. Decrementing i
				// after RemoveAt makes the next entry, now shifted into slot i, get checked too.
				if (s.QuickDebugConfiguration?.Settings is ProgramQuickDebugSettings settings)
				{
					var mapping = wnd.Mapping;
					for (int i = 0; i < mapping.Directories.Count; i++)
						if (mapping.Directories[i].Source != ObraVikProjectHelpers.SourceDirMappingEntry.MappingSource.User)
							mapping.Directories.RemoveAt(i--);

					settings.Toolchain.SourceDirMapping = mapping;
					s.QuickDebugConfiguration.Save();
					return;
				}

				// Reached only for sessions without quick-debug program settings; a save failure
				// is reported instead of thrown.
				if (s.VisualStudioProject != null)
				{
					s.VisualStudioProject.Project.CustomSourceDirectories = wnd.Mapping;
					try { s.VisualStudioProject.SaveOrThrow(); }
					catch (Exception ex) { ErrorReporter.ReportException(ex); }
				}
			}
		}

		/// <summary>
		/// Clears old output, shows the progress indicator, and prints the configured start
		/// message, or the embedded default when none is set.
		/// </summary>
		internal void OnSessionStarting()
		{
			ResetContentFromWorkerThread();
			ProgressPresenter.IsActive = true;
			var msg = OptionsPage.Instance.SessionStartMessage ?? EmbeddedSessionStartMessage.DefaultConfigureDebugserverMessage;
			if (msg != null)
				HandleGDBLineFromWorkerThread(LogType.Information, LogDirection.LocalConsoleOutput, msg, null, DateTime.MinValue);
		}

		private void ek_Click(object sender, RoutedEventArgs e)
		{
			KEXTConfigAssistant.ResetUserAcknowledgement();
			// After the acknowledgement is reset, the button's visibility is recomputed from the
			// current option.
			EKVisibility = OptionsPage.Instance.KextAssistanceSetup ? Visibility.Collapsed : Visibility.Visible;

		}

		/// <summary>
		/// The response is split at '|': the part before it becomes the URL and the part after it
		/// the text, so "A|B" gives URL "A" and text "B". Any failure leaves FoundUpdate null.
		/// </summary>
		private void UpdateThreadBody()
		{
			try
			{
				var wc = new System.Net.WebClient();
				string url = "http://updates.example/checkupdate?ver=5.2&vsver=" + _VSVersion;

				var ret = StringUtilities.SplitPair(wc.DownloadString(url), '|', null, null);
				var update = new ParsedUpdate() { Text = ret.Value, URL = ret.Key };
				BeginInvoke(() => FoundUpdate = update);
			}
			catch { }
		}

		ParsedUpdate _FoundUpdate;

		private void update_Click(object sender, RoutedEventArgs e)
		{
			var url = FoundUpdate?.URL;
			// Opens only URLs that start with the plain http scheme; anything else is ignored.
			if (url?.StartsWith("http://") == true)
				System.Diagnostics.Process.Start(url);
		}

		private void reloadKext_Click(object sender, RoutedEventArgs e)
		{
			if (_SessionWrapper != null && _SessionWrapper.Session is KernelDebugSession)
				(_SessionWrapper.Session as KernelDebugSession).ReloadKext();
		}

		private void revertSnapshot_Click(object sender, RoutedEventArgs e)
		{
			// The tool's presence is checked on the GUI thread so the error can be shown; the
			// revert itself runs on a new thread.
			var vmrevert = Path.Combine(Path.GetDirectoryName(PackageHost.GetPackagePath()), "vmrevert.exe");
			if (!File.Exists(vmrevert))
			{
				ErrorReporter.ShowError("Cannot find " + vmrevert + ". The file is required to revert virtual machines to snapshots.");
				return;
			}
			new Thread(DoRevertVMSnapshot).Start();
		}

		/// <summary>
		/// Background-access mode is held while debugging is disabled and the tool is started with
		/// the quoted snapshot path. The process is not awaited, and all exceptions are swallowed.
		/// </summary>
		void DoRevertVMSnapshot()
		{
			try
			{
				var ws = _SessionWrapper;
				if (ws == null)
					return;

				var vmPath = ws.RevertableSnapshotFilePath;
				if (vmPath == null)
					return;

				var vmrevert = Path.Combine(Path.GetDirectoryName(PackageHost.GetPackagePath()), "vmrevert.exe");

				using (ws.Session.GetController().UseBackgroundAccess(false))
				{
					ws.Session.GetController().DisableDebugging();
					new System.Diagnostics.Process() { StartInfo = { FileName = vmrevert, Arguments = "\"" + vmPath + "\"", UseShellExecute = false, CreateNoWindow = true } }.Start();
				}
			}
			catch { }
		}

		private void downloadSources_Click(object sender, RoutedEventArgs e)
		{
			var ws = _SessionWrapper;

			if (ws == null)
				return;

			var kernelSession = ws.Session as KernelDebugSession;
			if (kernelSession == null)
				return;

			var wnd = new AutomaticSourceDownloadWindow(kernelSession);
			wnd.ShowDialog();
		}

		private void diagnoseBreakpoints_Click(object sender, RoutedEventArgs e)
		{
			var s = _SessionWrapper;
			if (s == null)
				return;

			if (s.Session == null || s.Session.MainCommands == null)
				return;

			// Only breakpoints with detected problems are shown; an empty result gives a message
			// instead of the dialog.
			var problems = s.Session.MainCommands.GetMIBreakpointsWithProblems(true);
			if (problems.Count <= 0)
			{
				ErrorReporter.ShowMessage("No breakpoint problems detected.");
				return;
			}

			var wnd = new BreakpointDiagnosticWindow(_SessionWrapper.Session, _SessionWrapper.Project.CustomSourceDirectories, problems) { RemoteHost = RemoteHost };
			wnd.ShowDialog();
			// The dialog's source directory list is saved back to the Visual Studio project
			// whenever one exists, whatever the dialog's result.
			if (_SessionWrapper != null && _SessionWrapper.VisualStudioProject != null)
			{
				_SessionWrapper.VisualStudioProject.Project.CustomSourceDirectories = wnd.CustomSourceDirectories;
				try { _SessionWrapper.VisualStudioProject.SaveOrThrow(); }
				catch (Exception ex) { ErrorReporter.ReportException(ex); }
			}
		}

		private void viewFiles_Click(object sender, RoutedEventArgs e)
		{
			// The file list is refused when path-only mode is set or while the target runs,
			// because both stop the source file query.
			if (_SessionWrapper.VisualStudioProject.Debug.AdditionalGDBSettings.UseRelativePathsOnly)
			{
				ErrorReporter.ShowWarning(string.Format("You have disabled source file querying in {0} Project Settings or via Android debugging options. {0} will not be able to show the source file list.", "ObraVik"));
				return;
			}
			else if (_SessionWrapper.Session.IsTargetRunning)
			{
				ErrorReporter.ShowWarning("Cannot query source file list while the target is running. Please stop the target via Debug->Break All.");
				return;
			}

			var wnd = new SourceFileNavigatorWindow(_SessionWrapper);
			wnd.ShowDialog();
		}

		private void toolStripButton1_Click_1(object sender, EventArgs e)
		{

		}

		internal void configureSignals_Click(object sender, RoutedEventArgs e)
		{
			if (_SessionWrapper.Session.SignalHandlingManager == null)
			{
				ErrorReporter.ShowMessage("Signal functionality disabled by settings");
				return;
			}

			// The dialog starts from the current signals and catchpoints; it is told whether the
			// project targets WSL or Linux.
			var catchpointSummary = _SessionWrapper.Session.MainCommands.Catchpoints;

			var projectInstance = (ObraVikProjectInstance)_SessionWrapper.ProjectInstance;
			var wnd = new SignalHandlingConfigurationWindow(_SessionWrapper.Session.SignalHandlingManager.GetAllSignals(), catchpointSummary, projectInstance.IsWSL || projectInstance.IsLinux);

			if (wnd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				var s = _SessionWrapper;
				if (s == null)
					return;

				// On OK, the new signal settings and catchpoints are applied to the live session,
				// then copied into user preferences and saved.
				s.Session.SignalHandlingManager.ApplySignalConfiguration(wnd.Configuration, true);
				s.Session.MainCommands.SetCatchpoints(wnd.NewCatchpoints);
				var configs = s.Session.SignalHandlingManager.GetAllSignals(true);
				var userPrefs = s.ProjectInstance.BuildConfigview.GetCustomConfiguration(true) as ObraVikUserPreferences.DebugPreferencesBase;
				if (userPrefs != null)
				{
					userPrefs.ChangedSignals = configs;
					userPrefs.CatchpointConfiguration = s.Session.MainCommands.Catchpoints;
				}
				s.ProjectInstance.BuildConfigview.SaveConfigurations();
				if (s.Session.IsTargetRunning)
					using (s.Session.GetController().UseBackgroundAccess(false))
					{
					}
			}
		}

		private void resetDevice_Click(object sender, RoutedEventArgs e)
		{
			var s = _SessionWrapper;
			if (s == null)
				return;

			// Only projects whose toolchain is an EmbeddedToolchain can reset the device; any
			// other toolchain returns without action.
			var wv = s.ProjectInstance;

			if (wv == null)
				return;

			var ti = wv.Toolchain as EmbeddedToolchain;

			if (ti == null)
				return;

			try
			{
				ti.ResetDevice(true);
				if (ObraVikPackage.Instance.Config.Embedded.Other.ConfirmTargetReset)
				{
					bool dontShowAgain = false;
					// The confirmation box can be turned off for good; that choice is stored and
					// saved right away.
					AdvancedMessageBox.Show("The target has been reset", AdvancedMessageBox.MessageBoxImageType.Info, "Do not show this message again", ref dontShowAgain, System.Windows.Forms.DialogResult.OK);
					if (dontShowAgain)
					{
						ObraVikPackage.Instance.Config.Embedded.Other.ConfirmTargetReset = false;
						ObraVikPackage.Instance.Config.Save();
					}
				}
			}
			catch (Exception ex)
			{
				ErrorReporter.ReportException(ex);
			}
		}

		private void CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
		{

		}

		private void search_Click(object sender, RoutedEventArgs e)
		{
			// Searches downward unless the search state asks for upward.
			fastGDBConsole1.FindNext(SearchState?.SearchUp == true);
		}

		private void searchTextEdit_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Focuses the search box and selects all its text each time it becomes visible.
			if (searchTextEdit.IsVisible)
			{
				Keyboard.Focus(searchTextEdit);
				searchTextEdit.SelectionStart = 0;
				searchTextEdit.SelectionLength = searchTextEdit.Text?.Length ?? 0;
			}
		}

		private void searchBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
				search_Click(null, null);
		}

		public void OnToolWindowActivating()
		{

		}

		/// <summary>
		/// Callable from any thread; the detach is posted to the GUI thread.
		/// </summary>
		public void OnWindowDisablingFromArbitraryThread()
		{
			BeginInvoke(() => SetSessionWrapperFromGUIThread(null));
		}

		public void OnShownViaMenuCommand()
		{
			
		}

		/// <summary>
		/// Runs queued methods one at a time; the send button is disabled while each method runs
		/// and enabled again afterwards.
		/// </summary>
		class VisualWorkerThread : WorkerThread
		{
			public GDBSessionToolControl _Console;

			protected override void ThreadBody()
			{
				try
				{
					for (;;)
					{
						_QueueEvent.WaitOne();
						ThreadStart method;
						lock (_QueueLock)
							method = _Queue.Dequeue();

						// A null entry in the queue ends the thread; an exception from a method
						// also ends the loop, because the catch sits outside it.
						if (method == null)
							break;

						_Console.BeginInvoke(() => _Console.fastGDBConsole1.SendButtonEnabled = false);
						method();
						_Console.BeginInvoke(() => _Console.fastGDBConsole1.SendButtonEnabled = true);
					}
				}
				catch (Exception)
				{ }
			}
		}

		/// <summary>
		/// Bindable view of the current session; each visibility getter returns Collapsed when the
		/// session lacks the matching feature or when the wrapper is null.
		/// </summary>
		public class SessionSettingsWrapper
		{
			SessionWrapper _Wrapper;

			public SessionSettingsWrapper(SessionWrapper wrapper)
			{
				_Wrapper = wrapper;
			}

			public bool DisableDisassembly
			{
				get { return _Wrapper?.Session?.DisableDisassembly == true; }
				set { _Wrapper.Session.DisableDisassembly = value; }
			}

			public Visibility KEXTControlsVisibility
			{
				get
				{
					if (_Wrapper?.Session as KernelDebugSession == null)
						return Visibility.Collapsed;
					return Visibility.Visible;
				}
			}

			public Visibility RevertSnapshotVisibility
			{
				get
				{
					if (_Wrapper?.RevertableSnapshotFilePath == null)
						return Visibility.Collapsed;
					return Visibility.Visible;
				}
			}

			public Visibility ResetDeviceVisibility
			{
				get
				{
					if (_Wrapper?.ProjectInstance?.Toolchain as EmbeddedToolchain == null)
						return Visibility.Collapsed;
					return Visibility.Visible;
				}
			}
		}

		/// <summary>
		/// Command and status object for loading and unloading the session's driver, bound by the
		/// toolbar.
		/// </summary>
		public class DriverControllerObject : ICommand, INotifyPropertyChanged
		{
			DriverDebugSessionWrapper _Session;
			Dispatcher _Dispatcher;

			public DriverControllerObject(Dispatcher dispatcher, DriverDebugSessionWrapper drv)
			{
				_Dispatcher = dispatcher;
				_Session = drv;
				// Driver events can come from any thread, so State is set at once but change
				// notifications are posted to the dispatcher.
				drv.DriverEvent += Drv_DriverEvent;
				State = drv.State;
			}

			public string DriverStateText
			{
				get
				{
					// For example, a driver named "X" in the Loaded state reads "X loaded".
					switch (State)
					{
						case DriverState.Loaded:
							return _Session.DriverName + " loaded";
						case DriverState.Unloaded:
							return _Session.DriverName + " not loaded";
						case DriverState.LoadedWithoutSymbols:
							return _Session.DriverName + " loaded (no symbols)";
						default:
							return "Invalid driver state";
					}
				}
			}

			public DriverState State { get; private set; }

			public string DriverName
			{
				get { return _Session.DriverName; }
			}

			private void Drv_DriverEvent(DriverDebugSessionWrapper session, DriverState state)
			{
				State = state;
				_Dispatcher.BeginInvoke(new ThreadStart(() =>
				{
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DriverStateText)));
				}));
			}

			public string LoadText => "Load " + DriverName;
			public string UnloadText => "Unload " + DriverName;
			public string ReloadText => "Reload " + DriverName;

			public event EventHandler CanExecuteChanged;
			public event PropertyChangedEventHandler PropertyChanged;

			/// <summary>
			/// The parameter must be a DriverCommand, otherwise the cast throws. The work runs on a
			/// new thread, and Reload unloads before it loads.
			/// </summary>
			public void Execute(object parameter)
			{
				var cmd = (DriverCommand)parameter;
				new Thread(() => {
					switch (cmd)
					{
						case DriverCommand.Load:
							_Session.TryLoadDriver();
							break;
						case DriverCommand.Unload:
							_Session.UnloadDriver();
							break;
						case DriverCommand.Reload:
							_Session.UnloadDriver();	//It is OK to ignore the result code here
							_Session.TryLoadDriver();
							break;
					}
				}).Start();
			}

			public bool CanExecute(object parameter)
			{
				return true;
			}
		}

		/// <summary>
		/// Search settings for the console. CaseInsensitive and ShowMatchesOnly are stored in the
		/// package configuration and saved on every set; the other properties live only in memory.
		/// </summary>
		public class SearchStateObject : INotifyPropertyChanged
		{
			string _Text;
			bool _Enabled;
			bool _SearchUp;

			public bool CaseInsensitive
			{
				get { return ObraVikPackage.Instance.Config.Common.GDBSession.CaseInsensitiveSearchInGDBSession; }
				set { ObraVikPackage.Instance.Config.Common.GDBSession.CaseInsensitiveSearchInGDBSession = value; ObraVikPackage.Instance.Config.Save(); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CaseInsensitive))); }
			}

			public bool ShowMatchesOnly
			{
				get { return ObraVikPackage.Instance.Config.Common.GDBSession.FilterGDBSessionSearchResults; }
				set { ObraVikPackage.Instance.Config.Common.GDBSession.FilterGDBSessionSearchResults = value; ObraVikPackage.Instance.Config.Save(); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowMatchesOnly))); }
			}

			public string Text
			{
				get { return _Text; }
				set { _Text = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text))); }
			}

			public bool Enabled
			{
				get { return _Enabled; }
				set { _Enabled = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Enabled))); }
			}

			public bool SearchUp
			{
				get { return _SearchUp; }
				set { _SearchUp = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SearchUp))); }
			}

			public event PropertyChangedEventHandler PropertyChanged;
		}

		/// <summary>
		/// Result of the update check: the link to open and the text to show.
		/// </summary>
		public class ParsedUpdate
		{
			public string URL { get; set; }
			public string Text { get; set; }
		}

		/// <summary>
		/// Ctrl+F turns search on; the change notification then applies the current search text
		/// through SearchState_PropertyChanged.
		/// </summary>
		private bool fastGDBConsole1_HandlerCtrlF()
		{
			SearchState.Enabled = true;
			return true;
		}

		public void SetLoadInProgressStatus(bool loadInProgress)
		{

		}
	}
}
