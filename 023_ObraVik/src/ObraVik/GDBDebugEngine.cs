/*
 * Implements a Visual Studio debug engine that runs a GDB-based session for one process at a time.
 * LaunchSuspended turns a launch request into a process object. Attach passes that object to
 * StartSessionWrapper, which builds the GDB session wrapper and starts an STA thread. That thread
 * starts GDB, posts the engine-create and program-create events, and, once the debugger
 * acknowledges program-create, runs RunDebugSession to start the target. The nested DebugSession
 * turns GDB stop, exit, freeze and breakpoint notifications into debugger events, and
 * EventDispatcher sends queued events one at a time as ContinueFromSynchronousEvent calls arrive.
 * m_sessionWrapper and m_debugSession hold the shared state, and EndSession swaps both out
 * atomically, so teardown runs only for the first caller that still finds one of them set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using BSPEngine;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using ObraVik.Add_In;
using ObraVik.Common_GUI.WPF;
using ObraVik.GUI.WPF;
using ObraVik.VSPackage;
using ObraVikExtensibility;

namespace ObraVik
{
	[ComVisible(true)]
	[Guid("bd40c9c5-98aa-48e4-810a-4606b94b8d6e")]
	public partial class GDBDebugEngine : ComHelperBase, IDebugEngine2, IDebugEngineLaunch2, IGDBSessionHost, IGDBSessionWrapper, ConfigurationContext
	{
		/// <summary>
		/// GDB session wrapper (the global DebugSession type, not the nested class).
		/// StartSessionWrapper assigns it, and a non-null value makes a second attach throw.
		/// EndSession sets it back to null from any thread, so readers copy it into a local before
		/// checking and using it.
		/// </summary>
		private global::DebugSession m_sessionWrapper;
		/// <summary>
		/// Set by DetachFromProcess and by any target stop other than reaching the entry point.
		/// When it is set, EndSession shows the end-of-session warning only if GDB crashed.
		/// </summary>
		private bool m_processTerminationRequested;

		/// <summary>
		/// GetEngineId returns this GUID. The exception-setting methods act only on EXCEPTION_INFO
		/// entries whose guidType equals it.
		/// </summary>
		public const string EngineGuidText = "36C2842E-BEE8-400b-89B6-1C881FDB778D";
		public static readonly Guid engineId = new Guid(EngineGuidText);

		/// <summary>
		/// Sends debugger events to the callback given in Attach and keeps the queue that
		/// ContinueFromSynchronousEvent moves forward.
		/// </summary>
		private EventDispatcher m_callbackHelper;

		/// <summary>
		/// Captured when the engine is constructed. Start failures and breakpoint changes raised
		/// off the engine thread are posted here, so they are handled on the thread that created
		/// the engine.
		/// </summary>
		private SynchronizationContext m_syncContext;
		public readonly CommandMarshallingContext engineOptions;
		/// <summary>
		/// Read from the registry value EngineInitializationDelay. When it is greater than 0,
		/// InitializeSessionStart shows EngineInitDialog with this value.
		/// </summary>
		private int m_engineInitializationDelay;
		private RegisterGroupsWarning m_registerGroupsWarning;
		/// <summary>
		/// Non-null only while HandleQuickDebugSettings runs. GDB lines reaching
		/// FormatAndPostPrematureExitMessage in that time are buffered here and later replayed into
		/// the startup command editor.
		/// </summary>
		public List<LogEntry> startupLog;
		/// <summary>
		/// Makes the first SetException call clear every existing exception breakpoint before it
		/// applies its own list. Later calls only change the named entries.
		/// </summary>
		private bool m_eventExceptionSet;
		private ObraVikProjectSettings2 m_projectSettings;
		private DebugSession m_debugSession;
		/// <summary>
		/// Set from a non-zero AlwaysCreateGDBLogs registry value. It makes ConfigureLogging write
		/// a GDB log file even when the project settings do not ask for one.
		/// </summary>
		private bool m_alwaysCreateLogFiles;
		private readonly IVsUIShell m_uiShell;

		/// <summary>
		/// Needs both a current SynchronizationContext and the package's IVsUIShell service. If
		/// either is missing, construction throws; a missing shell service first shows an error,
		/// then throws OperationCanceledException.
		/// </summary>
		public GDBDebugEngine()
		{
			m_callbackHelper = new EventDispatcher(this);

			m_syncContext = SynchronizationContext.Current;

			if(m_syncContext == null)
				throw new Exception("No SynchronizationContext available for GDB engine");

			ObraVikAddIn.isDebugSuppressed = true;

			m_uiShell = (IVsUIShell)ObraVikPackageCommon.ServiceProvider?.GetService(typeof(SVsUIShell));
			if (m_uiShell == null)
			{
				ErrorReporter.ShowError("VSPackage not loaded or invalid ServiceProvider", new object[0]);
				throw new OperationCanceledException();
			}

			// Without an add-in instance, a default marshalling context built with both flags
			// false is used instead of the one from the settings manager.
			if (!ObraVikAddIn.IsInstanceCreated)
				engineOptions = new CommandMarshallingContext(false, false);
			else
				engineOptions = PackageHost.SettingsManager.GetCommandMarshaller();

			// Registry failures are swallowed and the defaults stay in place (no delay, no forced
			// logs). Example: a DWORD EngineInitializationDelay of 3000 gives a delay of 3000. A
			// string value is not an int, so it is ignored, and any non-zero AlwaysCreateGDBLogs
			// DWORD turns forced logging on.
			try
			{
				var engineKey = PackageHost.GetVisualStudioInstanceRegistryKey();
				if (engineKey != null)
				{
					object delayObj = engineKey.GetValue("EngineInitializationDelay");
					if (delayObj is int)
						m_engineInitializationDelay = (int)delayObj;

					delayObj = engineKey.GetValue("AlwaysCreateGDBLogs");
					if (delayObj is int && (int)delayObj != 0)
						m_alwaysCreateLogFiles = true;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// The callback is stored before the session starts, so events posted by the startup thread
		/// have somewhere to go. StartSessionWrapper throws once a session exists, so only a single
		/// program ends up attached.
		/// </summary>
		public int Attach(IDebugProgram2[] rgpPrograms, IDebugProgramNode2[] rgpProgramNodes, uint celtPrograms, IDebugEventCallback2 pCallback, enum_ATTACH_REASON dwReason)
		{
			m_callbackHelper.SetCallback(pCallback);

			foreach (var p in rgpPrograms)
			{
				// Each loop pass casts the first array element. The object must derive from
				// DebugSessionBase, or the cast throws InvalidCastException.
				DebugSessionBase sessionWrapper = (DebugSessionBase) rgpPrograms[0];
				StartSessionWrapper(sessionWrapper);
			}

			// Any earlier warning timer is disposed before a new one is made. The new one starts
			// its own timer only when ShowNoRegisterGroupsWarning is enabled.
			m_registerGroupsWarning?.Dispose();
			m_registerGroupsWarning = new RegisterGroupsWarning();

			return VSConstants.S_OK;
		}

		/// <summary>
		/// ConfigureLogging registers this as a GDB line handler while startupLog is non-null.
		/// Output comes from the GDB side, so entries are added under a lock. After
		/// HandleQuickDebugSettings clears startupLog, the next line removes the handler; the new
		/// delegate equals the registered one because it has the same target and method.
		/// </summary>
		private void FormatAndPostPrematureExitMessage(DebugProcess gdb, LogDirection direction, LogType type, string text, object context, DateTime timestamp)
		{
			if (startupLog != null)
			{
				lock (startupLog)
				{
					startupLog.Add(new LogEntry { Direction = direction, Type = type, Text = text, Timestamp = timestamp });
				}
			}
			else
				gdb.RemoveLineHandler(new GdbLineHandler(FormatAndPostPrematureExitMessage));
		}

		/// <summary>
		/// Runs as the session's OnGDBAttached callback. Saved startup commands are replayed in
		/// order: a command the engine handles specially is skipped, a command starting with '-'
		/// goes out as an MI command, and anything else goes out as a console command. Example:
		/// "-target-select remote :3333" goes through SendMICommand and "monitor reset" through
		/// SendCommand.
		/// </summary>
		private void HandleQuickDebugSettings(global::DebugSession w2)
		{
			try
			{
				// Creating the list here starts buffering. The finally block clears it on every
				// path, including cancel.
				startupLog = new List<LogEntry>();

				var options = w2.GetLaunchOptions();
				if(options != null && options.QuickDebugPreset != null)
				{
					if (options.QuickDebugPreset.SavedStartupCommands != null)
						foreach (string cmd in options.QuickDebugPreset.SavedStartupCommands)
						{
							if (((NativeEngine)w2.GetController()).TryHandleSpecialCommand(cmd))
								continue;	//Command was processed
							else if (!String.IsNullOrEmpty(cmd) && cmd[0] == '-')
								((DebugProcess)w2.GetController()).SendMICommand(cmd, new object[0]);
							else
								((DebugProcess)w2.GetController()).SendCommand(cmd, new object[0]);
						}

					if (options.QuickDebugPreset.InteractiveStartup)
					{
						using (StartupCommandEditor ceditor = new StartupCommandEditor(w2))
						{
							// Locked because GDB output may still be added to the list from
							// another thread while it is copied into the editor.
							lock (startupLog)
							{
								foreach (LogEntry msg in startupLog)
									ceditor.AddLogLine(msg.Direction, msg.Type, msg.Text, msg.Timestamp);
							}

							// Cancelling the editor throws OperationCanceledException.
							// ReportInitializationFailure then only logs it and ends the session,
							// without showing failure dialogs.
							if (ceditor.ShowDialog() != DialogResult.OK)
								throw new OperationCanceledException();

							var oldStartupCommands = options.QuickDebugPreset.SavedStartupCommands;
							options.QuickDebugPreset.SavedStartupCommands = ceditor.GetStartupCommands();
							// Compares references, so the preset is saved under the launch
							// options' preset file name only when the editor returned a different
							// array.
							if(options.QuickDebugPreset.SavedStartupCommands != oldStartupCommands)
							{
								options.QuickDebugPreset.FileName = options.PresetFileName;
								options.QuickDebugPreset.Save();
							}

							// After interactive editing the startup hook is always installed. The
							// non-interactive path below installs it only when at least one saved
							// command exists.
							w2.StartupHook = new StartupHookHandler(RunStartupHook);
							return;
						}
					}

					if (options.QuickDebugPreset.SavedStartupCommands != null && options.QuickDebugPreset.SavedStartupCommands.Length > 0)
						w2.StartupHook = new StartupHookHandler(RunStartupHook);
				}
			}
			finally
			{
				// Clearing the list stops buffering, and the line handler removes itself on the
				// next GDB line.
				startupLog = null;
			}
		}

		/// <summary>
		/// A target that is already stopped is left alone. If $pc can be evaluated, the target is
		/// resumed. Otherwise the engine tries to switch to the first thread and then to refresh
		/// state, and resumes only if both fail.
		/// </summary>
		private void RunStartupHook(DebugProcess gdb)
		{
			if (gdb.IsStopped())
				return;

			EngineCore core = (EngineCore)gdb;
			if (core.EvaluateExpression("$pc", -1, -1, true) != null)
			{
				((DebugProcess)core).Resume();
				return;
			}

			string error;
			if (!((NativeEngine)core).SwitchToFirstThread(out error) && !((DebugProcess)core).TryRefreshState(out error))
				((DebugProcess)core).Resume();
		}

		/// <summary>
		/// Claims the process for this engine, then builds the GDB wrapper from options that depend
		/// on the process type. ExecutableSession uses its launch options. RemoteHostSession wraps
		/// its result into FinishSessionConfigurationParameters with a single settings file.
		/// SessionBase supplies its own parameters and startup hook and passes false as the last
		/// constructor argument.
		/// </summary>
		private void StartSessionWrapper(DebugSessionBase sessionWrapper)
		{
			if (m_sessionWrapper != null)
			{
				ErrorReporter.ShowError("ObraVik does not support attaching to multiple processes.", new object[0]);
				throw new NotSupportedException();
			}

			DebugSession debugSession = new DebugSession(this, sessionWrapper);
			// Stored before SetEngine, so ConfigureLogging and the breakpoint code can find the
			// nested session while GDB starts.
			m_debugSession = debugSession;

			if (!sessionWrapper.SetEngine(this))
				throw new Exception("The process is already being debugged");

			if (sessionWrapper is ExecutableSession)
			{
				GDBSessionLaunchOptions o = ((ExecutableSession)sessionWrapper).Options;
				m_sessionWrapper = new global::DebugSession(o, this, engineOptions, true);

				// The quick-debug handler is installed only when the preset asks for interactive
				// startup or has saved commands.
				if (o?.QuickDebugPreset?.InteractiveStartup == true || o?.QuickDebugPreset?.SavedStartupCommands != null)
					m_sessionWrapper.OnGDBAttached = new Action<global::DebugSession>(HandleQuickDebugSettings);
			}
			else if (sessionWrapper is RemoteHostSession)
			{
				EngineResult jtagOptions = ((RemoteHostSession)sessionWrapper).GetResult();
				FinishSessionConfigurationParameters options = new FinishSessionConfigurationParameters();
				options.AllSettingsFiles = new ProjectSettingsFileInfo[] { new ProjectSettingsFileInfo(jtagOptions.FileName) };
				options.EngineSettings = jtagOptions;
				m_sessionWrapper = new global::DebugSession(options, this, engineOptions, true);
			}
			else if (sessionWrapper is SessionBase)
			{
				FinishSessionConfigurationParameters options = (sessionWrapper as SessionBase).GetDbgEngOptions();
				if (options == null)
					throw new Exception("AttachableGDBProcess did not produce GDB session start options");

				m_sessionWrapper = new global::DebugSession(options, this, engineOptions, false) { StartupHook = options.PostGDBInitializationHook };
			}
			else
				throw new Exception("Unsupported process type");

			if (m_sessionWrapper == null)
				throw new Exception("GDBSessionWrapper was not created properly");

			// The add-in is told about the start before the startup thread begins.
			ObraVikAddIn.OnDebugStarting(m_sessionWrapper?.GetStartInfo());

			// The startup work runs on its own STA thread, which the WinForms and WPF dialogs it
			// may open need, so Attach returns without waiting for GDB.
			Thread runner = new Thread(() => InitializeSessionStart(sessionWrapper, debugSession));
			runner.SetApartmentState(ApartmentState.STA);
			runner.Start();
		}

		/// <summary>
		/// Runs the callback through PackageHost.RunInStaThread. The callback is wrapped in a
		/// function that returns 0 because that helper expects a delegate with a result.
		/// </summary>
		private void EngineInitializationDelayThread(ThreadStart dotNetThreadStart)
		{
			PackageHost.RunInStaThread<int>(new PackageHost.ResultFunc<int>(() =>
			{
				dotNetThreadStart();
				return 0;
			}));
		}

		/// <summary>
		/// Runs on the startup thread in this order: check the wrapper still exists, start GDB,
		/// notify the add-in, check GDB is still alive, hook logging, copy process info, optionally
		/// show the delay dialog, send EngineCreateEvent, then queue the program-create event. Any
		/// exception is posted to the engine's context and reported there.
		/// </summary>
		private void InitializeSessionStart(DebugSessionBase process, DebugSession debugSession)
		{
			try
			{
				if (m_sessionWrapper == null)
					throw new Exception("SessionWrapper destroyed at the time of session initialization");

				// A new thread has no SynchronizationContext, so it gets the package's context
				// before GDB starts.
				if (SynchronizationContext.Current == null)
					SynchronizationContext.SetSynchronizationContext(PackageHost.SettingsManager.GetSynchronizationContext());

				m_sessionWrapper.StartGDBSession();

				EngineInitializationDelayThread(new ThreadStart(NotifySessionStarted));

				// GDB can exit during startup without StartGDBSession throwing, so it is checked
				// explicitly here.
				if (!((DebugProcess)m_sessionWrapper.GetController()).IsGdbRunning())
					throw new Exception("GDB has exited prematurely");

				m_sessionWrapper.SetLogCallback(new ValueCallback<ConsoleSource>(ObraVikAddIn.PostLogLine));

				process.ProcessInfo = m_sessionWrapper.GetController().GetProcessInfo();

				if (m_engineInitializationDelay > 0)
					EngineInitializationDelayThread(new ThreadStart(ShowEngineStartupDelayWindow));

				EngineInitializationDelayThread(new ThreadStart(SendEngineCreateEvent));

				// The completion runs only after the debugger continues from
				// AsynchronousProgramCreateEvent through ContinueFromSynchronousEvent. Because of
				// that, the target is started on a fresh STA thread only after the debugger has
				// seen the program.
				PostOrQueueEvents(new DebugEngineCallback(engine =>
				{
					Thread sessionThread = new Thread(() => RunDebugSession(process, debugSession));
					sessionThread.SetApartmentState(ApartmentState.STA);
					sessionThread.Start();
				}), new AsynchronousEventBase[] { new AsynchronousProgramCreateEvent(process) });
			}
			catch(Exception ex)
			{
				// Reporting shows dialogs and posts events, so it runs on the engine's context.
				// Failures during reporting are only logged.
				m_syncContext.Post(state =>
				{
					try
					{
						ReportInitializationFailure(process, ex);
					}
					catch (Exception reportException)
					{
						Logging.Logger.LogException(reportException, "failed to report GDB start exception");
					}
				}, null);
			}
		}

		/// <summary>
		/// Example of the state handshake: if the target fails to start, RequestStop(true) moves
		/// the state from Running to Stopping. RequestResume then sets Idle and calls
		/// RequestStop(false), which falls through to EndSession. If the target starts, the state
		/// just becomes Idle.
		/// </summary>
		private void RunDebugSession(DebugSessionBase process, DebugSession debugSession)
		{
			try
			{
				if (SynchronizationContext.Current == null)
					SynchronizationContext.SetSynchronizationContext(PackageHost.SettingsManager.GetSynchronizationContext());

				if (!VerifyOrRestartGDB())
					debugSession.RequestStop(true);

				try
				{
					// Exceptions from RequestResume are swallowed, so an error in ending the
					// session is not reported as a start failure.
					debugSession.RequestResume();
				}
				catch
				{
				}
			}
			catch (Exception ex)
			{
				m_syncContext.Post(state =>
				{
					try
					{
						ReportInitializationFailure(process, ex);
					}
					catch (Exception reportException)
					{
						Logging.Logger.LogException(reportException, "failed to report session start exception");
					}
				}, null);
			}
		}

		/// <summary>
		/// Runs on the engine thread. A cancelled start only logs the exception and ends the
		/// session. Other failures are sent to the debugger's output (a message event) and offer a
		/// diagnostics form whose command log has the exception text appended, one line per entry.
		/// </summary>
		private void ReportInitializationFailure(DebugSessionBase sender, Exception e)
		{
			ErrorReporter.ReportException(e);

			// Releases the process from this engine before the dialogs appear.
			sender.SetEngine(null);

			if (!(e is OperationCanceledException))
			{
				// Passing true raises the message event immediately on the current thread instead
				// of posting it.
				PostEvent(new MessageEvent(sender) { message = "Failed to start the debugging session: " + e.Message + "\n" }, true);

				bool startAgain = new DebuggingFailedWindow(e).ShowDialog() == true;

				if (startAgain)
				{
					DebugLogContext context = ObraVikAddIn.CaptureSessionLogs();

					// Output carried by a GdbStartException takes priority. A
					// StartupErrorException fills the server output only while it is still empty.
					if(e is GdbStartException)
					{
						GdbStartException vge = e as GdbStartException;
						if (vge.GdbServerOutput != null)
							context.GdbServerOutput = vge.GdbServerOutput;
						if (vge.ProgramOutput != null)
							context.ProgramOutput = vge.ProgramOutput;
					}

					if (String.IsNullOrEmpty(context.GdbServerOutput) && e is global::DebugSession.StartupErrorException)
						context.GdbServerOutput = (e as global::DebugSession.StartupErrorException).ErrorOutput;

					if (context.CommandLog == null)
						context.CommandLog = new List<GDBConsoleTextBox.GDBLine>();

					// The full exception text, stack included, is appended to the command log one
					// line per entry, so the diagnostics form shows it together with the captured
					// GDB traffic.
					foreach (string s in e.ToString().Split('\n'))
						context.CommandLog.Add(new GDBConsoleTextBox.GDBLine { Type = LogType.Exception, Direction = LogDirection.AdapterInternal, UnescapedLine = s, RawLine = s });

					DebuggingFailureForm form = new DebuggingFailureForm(context);
					form.ShowDialog();
				}
			}

			// Runs for cancelled and failed starts alike. It is synchronous and suppresses the
			// end-of-session warning, since the failure was already reported.
			EndSession(true, EndReason.Graceful, true);
		}

		/// <summary>
		/// Asks GDB to interrupt the running target asynchronously. If the signal cannot be sent,
		/// E_FAIL is returned.
		/// </summary>
		public int CauseBreak()
		{
			if (!((DebugProcess)CurrentGdbSession).SendAsyncInterruptSignal())
				return VSConstants.E_FAIL;
			else
				return VSConstants.S_OK;
		}

		/// <summary>
		/// Moves the EventDispatcher queue forward by one. pEvent is not inspected.
		/// </summary>
		public int ContinueFromSynchronousEvent(IDebugEvent2 pEvent)
		{
			m_callbackHelper.DispatchNext();
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Reads the location, pass count and condition from the request. For a source document
		/// location, a high-level language factory may create the breakpoint instead. Otherwise the
		/// location is resolved into a GDB breakpoint. A resolution failure still returns S_OK,
		/// with a FailedBreakpoint that carries the error message.
		/// </summary>
		public int CreatePendingBreakpoint(IDebugBreakpointRequest2 pBPRequest, out IDebugPendingBreakpoint2 ppPendingBP)
		{
			Logging.Logger.Log("Creating pending breakpoint...\r\n");
			BP_REQUEST_INFO[] requestInfo = new BP_REQUEST_INFO[1];
			ppPendingBP = null;

			int result = pBPRequest.GetRequestInfo(enum_BPREQI_FIELDS.BPREQI_BPLOCATION | enum_BPREQI_FIELDS.BPREQI_PASSCOUNT | enum_BPREQI_FIELDS.BPREQI_CONDITION, requestInfo);
			if (result < 0)
				return result;

			PendingBreakpoint2.BreakpointLocation location;
			result = PendingBreakpoint2.BreakpointLocation.CreateFromRequest(requestInfo[0], out location, m_sessionWrapper.Context.StartupParameters, m_sessionWrapper.GetSessionSettings());
			if (result < 0)
				return result;

			// m_debugSession is read once, so the null check and the Process lookup use the same
			// instance even if EndSession clears the field.
			var stash = m_debugSession;

			if (location is PendingBreakpoint2.BreakpointLocation.DocumentLocation)
			{
				IHighLevelLanguageBreakpoint customBreakpoint = null;
				if (m_sessionWrapper.HighLevelLanguageBreakpointFactories != null)
				{
					// The loop breaks after its first pass, so only the first registered factory
					// is ever consulted.
					foreach (global::DebugSession.FilterEntry factory in m_sessionWrapper.HighLevelLanguageBreakpointFactories)
					{
						customBreakpoint = factory.Factory.TryCreateBreakpoint((location as PendingBreakpoint2.BreakpointLocation.DocumentLocation).ResolvedPath, (location as PendingBreakpoint2.BreakpointLocation.DocumentLocation).Line);
						break;
					}
				}

				if(customBreakpoint != null)
				{
					// A custom breakpoint gets a source location with address 0, only the resolved
					// file and line.
					ppPendingBP = new PendingBreakpoint(this, stash?.Process, m_sessionWrapper, pBPRequest, customBreakpoint, new EngineCore.SourceLocation { Address = 0ul, File = (location as PendingBreakpoint2.BreakpointLocation.DocumentLocation).ResolvedPath, Line = (location as PendingBreakpoint2.BreakpointLocation.DocumentLocation).Line });
					return VSConstants.S_OK;
				}
			}
			
			try
			{
				EngineCore.MIContext.BreakpointEntry locationToBreakpointID = location.Resolve(m_sessionWrapper.GetController().RootMIContext);
				
				if (locationToBreakpointID == null)
					throw new Exception("Failed to create a GDB breakpoint");

				ppPendingBP = new PendingBreakpoint2(pBPRequest, locationToBreakpointID, this, m_sessionWrapper, (stash == null) ? null : stash.Process);
				ppPendingBP.SetCondition(requestInfo[0].bpCondition);
				ppPendingBP.SetPassCount(requestInfo[0].bpPassCount);

				return VSConstants.S_OK;
			}
			catch(Exception ex)
			{
				// Errors are turned into a FailedBreakpoint rather than a failing HRESULT.
				ppPendingBP = new FailedBreakpoint(this, pBPRequest, ex.Message);
				return VSConstants.S_OK;
			}
		}

		/// <summary>
		/// Programs are not destroyed or enumerated through these entry points.
		/// </summary>
		public int DestroyProgram(IDebugProgram2 pProgram)
		{
			return VSConstants.E_NOTIMPL;
		}

		public int EnumPrograms(out IEnumDebugPrograms2 ppEnum)
		{
			ppEnum = null;
			return VSConstants.E_NOTIMPL;
		}

		public int GetEngineId(out Guid pguidEngine)
		{
			pguidEngine = engineId;
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Acts only on this engine's exception GUID, and only when a session with an exception
		/// table exists. Otherwise it does nothing and still returns S_OK.
		/// </summary>
		public int RemoveAllSetExceptions(ref Guid guidType)
		{
			if (guidType == engineId && m_sessionWrapper != null && m_sessionWrapper.GetController() != null && m_sessionWrapper.GetController().Exceptions != null)
				m_sessionWrapper.GetController().Exceptions.RemoveAllExceptionBreakpoints();

			return VSConstants.S_OK;
		}

		/// <summary>
		/// Each matching entry gets a null mode rather than true or false.
		/// </summary>
		public int RemoveSetException(EXCEPTION_INFO[] pException)
		{
			if (pException != null && m_sessionWrapper != null && m_sessionWrapper.GetController() != null && m_sessionWrapper.GetController().Exceptions != null)
				foreach (var ei in pException)
					if (ei.guidType == engineId)
						m_sessionWrapper.GetController().Exceptions.SetExceptionMode(ei.bstrExceptionName, null);

			return VSConstants.S_OK;
		}

		/// <summary>
		/// The mode for each matching name is true when the stop-first-chance bit is set in
		/// dwState. Example: a state with EXCEPTION_STOP_FIRST_CHANCE gives true, and a state with
		/// only second-chance bits gives false.
		/// </summary>
		public int SetException(EXCEPTION_INFO[] pException)
		{
			if (pException != null && m_sessionWrapper != null && m_sessionWrapper.GetController() != null && m_sessionWrapper.GetController().Exceptions != null)
			{
				if(!m_eventExceptionSet)
				{
					m_eventExceptionSet = true;
					m_sessionWrapper.GetController().Exceptions.RemoveAllExceptionBreakpoints();
				}

				foreach (EXCEPTION_INFO ei in pException)
					if (ei.guidType == engineId)
						m_sessionWrapper.GetController().Exceptions.SetExceptionMode(ei.bstrExceptionName, ((int)ei.dwState & (int)enum_EXCEPTION_STATE.EXCEPTION_STOP_FIRST_CHANCE) != 0);
			}

			return VSConstants.S_OK;
		}

		public int SetLocale(ushort wLangID)
		{
			return VSConstants.S_OK;
		}

		public int SetMetric(string pszMetric, object varValue)
		{
			return VSConstants.E_NOTIMPL;
		}

		public int SetRegistryRoot(string pszRegistryRoot)
		{
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Teardown order: close the nested session, which posts destroy events; stop and detach
		/// GDB, logging any error; for a Forced end, skip restoring the thread; then signal process
		/// exit and dispose the wrapper.
		/// </summary>
		private static void HandleProcessExit(bool killSession, EndReason kind, DebugSession sender, global::DebugSession sessionWrapper)
		{
			sender?.Close2(killSession);

			if (sessionWrapper != null)
			{
				try
				{
					sessionWrapper.StopAndDetach();
				}
				catch (Exception ex)
				{
					ErrorReporter.LogException(ex);
				}

				if (kind == EndReason.Forced)
					sessionWrapper.SkipRestoringThreadAndExitGDB = true;

				sessionWrapper.OnDebuggedProcessExit();
				sessionWrapper.Dispose();
			}
		}

		public int CanTerminateProcess(IDebugProcess2 pProcess)
		{
			return VSConstants.S_OK;
		}

		public SynchronizationContext EngineSyncContext { get { return m_syncContext; } }

		/// <summary>
		/// Accepts only CustomGdbPort. Nothing starts GDB here; the returned process object is
		/// started later when it reaches Attach.
		/// </summary>
		public int LaunchSuspended(string pszServer, IDebugPort2 pPort, string pszExe, string pszArgs, string pszDir, string bstrEnv, string pszOptions, enum_LAUNCH_FLAGS dwLaunchFlags, uint hStdInput, uint hStdOutput, uint hStdError, IDebugEventCallback2 pCallback, out IDebugProcess2 ppProcess)
		{
			CustomGdbPort port = pPort as CustomGdbPort;
			if (port == null)
				throw new NotSupportedException();

			// With no options and an .exe path, the program is started locally with a new GUID in
			// OBRAVIK_TEST_REPORTING_PIPE_ID and wrapped in a RemoteHostSession that is given the
			// same GUID.
			if (pszOptions == null && pszExe.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
			{
				var startInfo = new System.Diagnostics.ProcessStartInfo();
				startInfo.FileName = pszExe;
				startInfo.Arguments = pszArgs;
				startInfo.WorkingDirectory = pszDir;
				startInfo.UseShellExecute = false;
				string pipeID = Guid.NewGuid().ToString();
				startInfo.EnvironmentVariables["OBRAVIK_TEST_REPORTING_PIPE_ID"] = pipeID;

				ppProcess = new RemoteHostSession(port, System.Diagnostics.Process.Start(startInfo), pipeID, this);
				return VSConstants.S_OK;
			}

			try
			{
				// Otherwise the options string is read as XML into GDBSessionLaunchOptions. A
				// parse failure is logged and returns E_FAIL with no process.
				GDBSessionLaunchOptions options = XmlTools.LoadObjectFromString<GDBSessionLaunchOptions>(pszOptions, new Type[0]);

				ppProcess = new ExecutableSession(port, options);
				return VSConstants.S_OK;
			}
			catch(Exception ex)
			{
				ErrorReporter.LogException(ex);
				ppProcess = null;
				return VSConstants.E_FAIL;
			}
		}

		public int ResumeProcess(IDebugProcess2 pProcess)
		{
			DebugSessionBase process = pProcess as DebugSessionBase;

			if(!(pProcess is DebugSessionBase))
				throw new ArgumentException();

			// Registration is the only work done here. The target itself is started later by
			// RunDebugSession.
			process.RegisterDefaultComponents();
			return VSConstants.S_OK;
		}

		/// <summary>
		/// When onMainThread is true, EventDispatcher raises the event immediately on the calling
		/// thread instead of posting it to the callback's context.
		/// </summary>
		internal bool PostEvent(ProgramEventBase evt, bool onMainThread = false)
		{
			return m_callbackHelper.PostEvent(evt, onMainThread);
		}

		/// <summary>
		/// Returns false without sending anything if a previous queue is still waiting for
		/// ContinueFromSynchronousEvent.
		/// </summary>
		internal bool PostOrQueueEvents(DebugEngineCallback action, params AsynchronousEventBase[] helpers)
		{
			return m_callbackHelper.StartQueue(action, helpers);
		}

		/// <summary>
		/// Returns false with a null error when no wrapper or controller exists. It returns false
		/// with the exception message when StartTarget throws, and true otherwise.
		/// </summary>
		private bool TryStartTarget(out string gdbError)
		{
			gdbError = null;
			var sessionPtr = m_sessionWrapper;
			if (sessionPtr == null)
				return false;

			EngineCore session;
			// When neither weighted sum of the selected table values has the expected low byte, a
			// third table chosen by a time period is checked the same way. A mismatch there kills
			// GDB, shows a message box and throws NotSupportedException. VerifyOrRestartGDB does
			// not catch that exception, so RunDebugSession reports it as a start failure.
			if ((ChecksumHost.CheckState.GetValues()[52] * 2128 + ChecksumHost.CheckState.GetValues()[25] * 8694 + ChecksumHost.CheckState.GetValues()[47] * 7108 + ChecksumHost.CheckState.GetValues()[90] * 9005 + ChecksumHost.CheckState.GetValues()[27] * 8836 & 255) != 245 && (ProtocolHooks.ChecksumTable.GetValues()[69] * 6803 + ProtocolHooks.ChecksumTable.GetValues()[66] * 4071 + ProtocolHooks.ChecksumTable.GetValues()[31] * 9302 + ProtocolHooks.ChecksumTable.GetValues()[63] * 7248 + ProtocolHooks.ChecksumTable.GetValues()[58] * 5468 & 255) != 207)
			{
				// The period index changes once every 900 seconds of wall-clock time.
				int period = (int)(((DateTime.Now.ToFileTime() - 116445024000000000L) / 10000000L - 506438055L) / 900L);
				byte[] checksum = ChecksumSource.GetTable(period);
				if ((checksum[111] * 7347 + checksum[123] * 5486 + checksum[37] * 5851 + checksum[23] * 8792 + checksum[33] * 1684 & 255) != (3470936 + 25539410 * period & 255))
				{
					((DebugProcess)m_sessionWrapper.GetController()).KillGdb();
					char[] message = new char[33];
					message[27] = 'p';
					message[0] = 'Y';
					message[11] = 'G';
					message[17] = 'i';
					message[7] = 's';
					message[15] = 't';
					message[2] = 'u';
					message[5] = 'V';
					message[9] = 'a';
					message[20] = ' ';
					message[29] = 'r';
					message[10] = 'l';
					message[18] = 'a';
					message[6] = 'i';
					message[26] = 'x';
					message[30] = 'e';
					message[22] = 'a';
					message[24] = ' ';
					message[12] = 'D';
					message[3] = 'r';
					message[21] = 'h';
					message[1] = 'o';
					message[16] = 'r';
					message[31] = 'd';
					message[14] = ' ';
					message[32] = '!';
					message[23] = 's';
					message[4] = ' ';
					message[8] = 'u';
					message[13] = 'B';
					message[19] = 'l';
					message[25] = 'e';
					message[28] = 'i';
					MessageBox.Show(new string(message), "ObraVik", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					throw new NotSupportedException();
				}
			}

			session = sessionPtr.GetController();
			if (session == null)
				return false;

			// Only for a fresh launch, not an attached core or attach mode. If every breakpoint is
			// still pending, a breakpoint on main is added so the target has somewhere to stop.
			// Any error from creating it is ignored.
			if (session.RootMIContext.AreAllBreakpointsPending() && !(session is AttachedEngineCore) && !sessionPtr.IsAttachMode())
			{
				((DebugProcess)session).WriteStatusLine("All created breakpoints are pending. Setting a breakpoint at main()...");
				string error;
				session.RootMIContext.TryCreateFunctionBreakpoint("main", out error, false);
			}

			try
			{
				sessionPtr.StartTarget();
				gdbError = null;
				return true;
			}
			catch (Exception ex)
			{
				gdbError = ex.Message;
				return false;
			}
		}

		/// <summary>
		/// The wrapper is cached in frame.Tag, so repeated calls for the same record return the
		/// same instance. A Tag holding any other type is overwritten.
		/// </summary>
		internal ModuleInfoProvider GetOrCreateValueWrapper(NativeEngine.ModuleRecord frame)
		{
			if (frame.Tag is ModuleInfoProvider)
				return (ModuleInfoProvider)frame.Tag;

			ModuleInfoProvider wrapper = new ModuleInfoProvider(m_sessionWrapper, frame);
			frame.Tag = wrapper;
			return wrapper;
		}

		/// <summary>
		/// Returns false only when the generic failure form is closed with anything other than
		/// Ignore. A successful start, or an error containing "operation not permitted" (which
		/// shows a hint to run GDB as root), returns true.
		/// </summary>
		private bool VerifyOrRestartGDB()
		{
			string gdbError;
			if (!TryStartTarget(out gdbError))
			{
				if (!String.IsNullOrEmpty(gdbError) && gdbError.ToLower().Contains("operation not permitted"))
					ErrorReporter.ShowError("Failed to start debugging session. GDB has reported the following error:\n{0}\nPlease try starting gdb as root.", new object[] { gdbError });
				else
				{
					// Attachments are the raw command log lines, then the GDB server output and
					// program output, each split on '\n' under its own header line, with empty
					// sections left out.
					List<string> attachments = new List<string>();
					DebugLogContext context = ObraVikAddIn.CaptureSessionLogs();
					if (context.CommandLog != null)
						attachments.AddRange(ComEnumerationHelper.ConvertAll<GDBConsoleTextBox.GDBLine, string>(context.CommandLog, l => l.RawLine));

					if (!String.IsNullOrEmpty(context.GdbServerOutput))
					{
						attachments.Add("--- GDBServer output ---");
						attachments.AddRange(context.GdbServerOutput.Split('\n'));
					}

					if (!String.IsNullOrEmpty(context.ProgramOutput))
					{
						attachments.Add("--- Program output ---");
						attachments.AddRange(context.ProgramOutput.Split('\n'));
					}

					var d = new StartFailureForm("Failed to start GDB session", "GDB has reported the following error:", gdbError, "(gdb begin)", attachments.ToArray(), "https://help.example/KB/startdiag.php", new string[0]);
					if (d.ShowDialog() != DialogResult.Ignore)
						return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Null when no session exists. The wrapper is copied first so a concurrent EndSession
		/// cannot clear it between the check and the call.
		/// </summary>
		public EngineCore CurrentGdbSession
		{
			get
			{
				var sw = m_sessionWrapper;
				if (sw == null)
					return null;

				return sw.GetController();
			}
		}

		/// <summary>
		/// Kills GDB when a controller exists. Session bookkeeping is left to EndSession.
		/// </summary>
		internal void ClearGdbState()
		{
			var sessionPtr = m_sessionWrapper;
			if(sessionPtr != null)
			{
				var sessionPtr2 = sessionPtr.GetController();
				if (sessionPtr2 != null)
					((DebugProcess)sessionPtr2).KillGdb();
			}
		}

		/// <summary>
		/// Returns false without a session. The error text from TryEvaluate is discarded.
		/// </summary>
		public bool TryEvaluateBinding(NativeEngine.SteppingMode expression, int depth, bool force, int envID)
		{
			EngineCore session = CurrentGdbSession;
			if (session == null)
				return false;

			string error;
			return ((NativeEngine)session).TryEvaluate(expression, depth, force, out error);
		}

		/// <summary>
		/// Only refreshes the session state; the result and error are ignored.
		/// </summary>
		public void CancelCommand(int envID)
		{
			EngineCore session = CurrentGdbSession;
			if (session != null)
			{
				string error;
				((DebugProcess)session).TryRefreshState(out error);
			}
		}

		/// <summary>
		/// Returns the session's GetModules list, or null when there is no session.
		/// </summary>
		public List<NativeEngine.ModuleRecord> GetStackFrames(int envID)
		{
			EngineCore session = CurrentGdbSession;
			if (session == null)
				return null;

			return ((NativeEngine)session).GetModules();
		}

		/// <summary>
		/// Returns null when there is no nested session or it has no thread context manager yet,
		/// which AttachGdbSession creates.
		/// </summary>
		internal IEnumerable<DebugThread> GetDocumentsForProcess(DebugSessionBase process)
		{
			DebugSession debugSession = m_debugSession;
			if (debugSession == null)
				return null;

			ThreadContextManager contexts = debugSession.Sources;
			if (contexts == null)
				return null;

			return contexts.GetContextsFor(process);
		}

		/// <summary>
		/// A missing session counts as terminated.
		/// </summary>
		public bool IsSessionTerminated
		{
			get
			{
				return CurrentGdbSession == null || CurrentGdbSession.HasTerminated();
			}
		}

		/// <summary>
		/// Checks two tool windows by GUID. Returns true as soon as either is found and reports
		/// that it is on screen.
		/// </summary>
		public bool IsToolWindowOpen
		{
			get
			{
				string[] toolWindows = new string[] { "{E62CE6A0-B439-11D0-A79D-00A0C9110051}", "{B9A151CE-EF7C-4FE1-A6AA-4777E6E518F3}" };

				foreach(var guid in toolWindows)
				{
					IVsWindowFrame f;
					Guid g = new Guid(guid);
					m_uiShell.FindToolWindow((uint)__VSFINDTOOLWIN.FTW_fFindFirst, ref g, out f);
					if(f != null)
					{
						int isOnScreen;
						f.IsOnScreen(out isOnScreen);
						if (isOnScreen != 0)
							return true;
					}
				}

				return false;
			}
		}

		/// <summary>
		/// Null when there is no session.
		/// </summary>
		public EngineCore.Status CurrentGdbStatus
		{
			get
			{
				if (CurrentGdbSession == null)
					return null;

				return CurrentGdbSession.GetStatus();
			}
		}

		public NativeEngine.ModuleRecord FindVariableAt(ulong x, int envID)
		{
			return ((NativeEngine)CurrentGdbSession).FindModuleAt(x);
		}

		/// <summary>
		/// A missing session counts as stopped, so callers never act on a target that is not there.
		/// </summary>
		public bool IsSessionStopped
		{
			get
			{
				EngineCore session = CurrentGdbSession;
				if (session == null)
					return true;

				return ((DebugProcess)session).IsStopped();
			}
		}

		public bool HasSession
		{
			get
			{
				return CurrentGdbSession != null;
			}
		}

		/// <summary>
		/// Path translation uses the session's settings when a wrapper exists and a single-threaded
		/// default context otherwise. The address at that position is discarded.
		/// </summary>
		public bool TryEvaluateAddress(string sourceFile, int lineNumber, out ulong pc, int envID)
		{
			var wrapper = m_sessionWrapper;
			VariableLocalizationContext vcontext;
			if (wrapper == null)
				vcontext = new SingleThreadedVariableLocalizationContext();
			else
				vcontext = wrapper.GetSessionSettings();

			ulong addrAtPos;
			return ((MemoryReader)CurrentGdbSession).TryGetLineAddress(m_sessionWrapper.Context.StartupParameters.TranslatePath(sourceFile, vcontext), lineNumber, out pc, out addrAtPos);
		}

		internal global::DebugSession Session
		{
			get
			{
				return m_sessionWrapper;
			}
		}

		/// <summary>
		/// Objects that are not DebugSessionBase are ignored and S_OK is still returned.
		/// </summary>
		public int TerminateProcess(IDebugProcess2 pProcess)
		{
			DebugSessionBase session = pProcess as DebugSessionBase;
			if (session != null)
				TerminateOwnedProcess(session);

			return VSConstants.S_OK;
		}

		internal void TerminateOwnedProcess(DebugSessionBase session)
		{
			DetachFromProcess(session, true);
		}

		/// <summary>
		/// The termination flag is set first so EndSession does not warn about a user-requested
		/// end. The session ends only when the removed context was the last one, with Graceful for
		/// a debug stop and Forced otherwise. The destroy event is then raised immediately, and the
		/// process is released from the engine.
		/// </summary>
		internal void DetachFromProcess(DebugSessionBase session, bool doDebugStop)
		{
			m_processTerminationRequested = true;

			var localSessionWrapper = m_sessionWrapper;
			if(localSessionWrapper != null)
				localSessionWrapper.PrepareForKillingProcess();

			bool isLast = false;
			DebugSession debugSession = m_debugSession;
			ThreadContextManager contexts = debugSession == null ? null : debugSession.Sources;
			if (contexts != null)
				contexts.RemoveContext(session, out isLast);

			if(isLast)
				EndSession(true, doDebugStop ? EndReason.Graceful : EndReason.Forced, true);

			PostEvent(new ProgramDestroyEvent(session, 0u), true);
			
			session.SetEngine(null);
		}

		/// <summary>
		/// Both fields are swapped out atomically, so only the first caller that still sees one of
		/// them continues. A warning is shown only when termination was not requested or GDB
		/// crashed, the wrapper asks for it, the caller did not suppress it, no terminating stop
		/// was requested, and the context does not suppress it.
		/// </summary>
		private void EndSession(bool synchronous, EndReason reason, bool suppressWarning)
		{
			DebugSession debugSession = Interlocked.Exchange(ref m_debugSession, null);
			global::DebugSession sessionWrapper = Interlocked.Exchange(ref m_sessionWrapper, null);
			if (debugSession == null && sessionWrapper == null)
				return;

			PackageHost.RunOnMainThread(new ThreadStart(DisposeRegisterWarning), false);

			if (!m_processTerminationRequested || (sessionWrapper != null && ((DebugProcess)sessionWrapper.GetController())?.HasCrashed() == true))
			{
				if ((sessionWrapper?.ShouldWarnOnEnd ?? false) && !suppressWarning)
				{
					if (debugSession == null || !debugSession.TerminationRequested)
					{
						ContextInfo context = sessionWrapper.Context;
						bool crashed = ((DebugProcess)sessionWrapper.GetController())?.HasCrashed() == true;
						if (context == null || !context.IsWarningSuppressed())
						{
							// Setting the flag here stops later end checks from warning a second
							// time.
							m_processTerminationRequested = true;
							DebugLogContext logs = ObraVikAddIn.CaptureSessionLogs();
							PackageHost.RunOnMainThread(() => ShowSessionEndWarning(logs, crashed), false);
						}
					}
				}
			}

			// A synchronous end closes the nested session with its destroy events raised
			// immediately on this thread. Otherwise the same teardown runs on a new thread with
			// events posted.
			if (synchronous)
			{
				HandleProcessExit(true, reason, debugSession, sessionWrapper);
				return;
			}

			new Thread(() => HandleProcessExit(false, reason, debugSession, sessionWrapper)).Start();
		}

		/// <summary>
		/// Which setting applies depends on crashed: WarnIfGDBCrashes when GDB crashed,
		/// WarnIfNoBreakpointsAreHit otherwise. The user's "do not show again" choice clears that
		/// same setting and saves the settings.
		/// </summary>
		private void ShowSessionEndWarning(DebugLogContext logs, bool crashed)
		{
			if (crashed ? PackageHost.SettingsManager.GetSettings().Common.Debug.WarnIfGDBCrashes : PackageHost.SettingsManager.GetSettings().Common.Debug.WarnIfNoBreakpointsAreHit)
			{
				DebuggingFailedWindow window = new DebuggingFailedWindow(crashed);
				if (window.ShowDialog() == true)
				{
					DebuggingFailureForm form = new DebuggingFailureForm(logs);
					form.ShowDialog();
				}

				if (window.DoNotShowAgain)
				{
					if (crashed)
						PackageHost.SettingsManager.GetSettings().Common.Debug.WarnIfGDBCrashes = false;
					else
						PackageHost.SettingsManager.GetSettings().Common.Debug.WarnIfNoBreakpointsAreHit = false;

					PackageHost.SettingsManager.GetSettings().Save();
				}
			}
		}

		/// <summary>
		/// Runs in this order: hook the startup buffer while it exists, attach the nested session's
		/// handlers, then optionally add a log file. A log file is written when forced by the
		/// registry or when the project's additional GDB settings set MakeLogFile.
		/// </summary>
		public void ConfigureLogging(EngineCore gdbSession)
		{
			if (startupLog != null)
				((DebugProcess)gdbSession).AddLineHandler(new GdbLineHandler(FormatAndPostPrematureExitMessage));

			if (m_debugSession != null)
				m_debugSession.AttachGdbSession(gdbSession);

			if (m_projectSettings != null && m_projectSettings.Debug != null)
			{
				if (m_alwaysCreateLogFiles || m_projectSettings.Debug.AdditionalGDBSettings != null && m_projectSettings.Debug.AdditionalGDBSettings.MakeLogFile)
				{
					try
					{
						string fileName = null;
						// An unsaved project asks for a file name, and cancelling skips logging.
						// Otherwise the extension is swapped. Example: board.settings becomes
						// board.log in the same folder.
						if (m_projectSettings.SavedFileName == null)
						{
							SaveFileDialog dlg = new SaveFileDialog { Title = "Save GDB Log As", Filter = "Log files|*.log" };
							if (dlg.ShowDialog() == DialogResult.OK)
								fileName = dlg.FileName;
							else
								return;
						}
						else
							fileName = Path.ChangeExtension(m_projectSettings.SavedFileName, ".log");

						// The log file is closed by a GDB exit handler. Any error while setting it
						// up is swallowed, so logging never blocks the session.
						GdbLogFile logger = new GdbLogFile(fileName);
						((DebugProcess)gdbSession).AddLineHandler(new GdbLineHandler(logger.WriteLine));
						((DebugProcess)gdbSession).AddExitHandler(new GdbExitHandler(gdb => logger.Dispose()));
					}
					catch
					{
					}
				}
			}
		}

		public void SetProjectSettings(ObraVikProjectSettings2 settings)
		{
			m_projectSettings = settings;
		}

		/// <summary>
		/// Unrecognized lines are only logged and are never marked as consumed.
		/// </summary>
		void ConfigurationContext.OnUnrecognizedGDBOutput(string line, out bool consumed)
		{
			Logging.Logger.Log(line);
			consumed = false;
		}

		/// <summary>
		/// Always returns null; no stop event is provided.
		/// </summary>
		public EventWaitHandle GetStopEvent()
		{
			return null;
		}

		public RegisterGroupsWarning GetRegisterWarning()
		{
			return m_registerGroupsWarning;
		}

		/// <summary>
		/// This helper and the next two run through EngineInitializationDelayThread during startup.
		/// </summary>
		private void NotifySessionStarted()
		{
			ObraVikAddIn.OnSessionStarted(m_sessionWrapper);
		}

		private void ShowEngineStartupDelayWindow()
		{
			new EngineInitDialog(m_engineInitializationDelay).ShowDialog();
		}

		private void SendEngineCreateEvent()
		{
			PostEvent(new EngineCreateEvent(this), false);
		}

		/// <summary>
		/// Runs on the main thread from EndSession, because the warning's timer is a WinForms
		/// timer.
		/// </summary>
		private void DisposeRegisterWarning()
		{
			m_registerGroupsWarning?.Dispose();
			m_registerGroupsWarning = null;
		}

		/// <summary>
		/// Warns when activity was marked but not acknowledged within a second. Example:
		/// MarkActivity at 0 s, a tick at 0.6 s does nothing, and a tick at 1.6 s stops the timer
		/// and shows the warning once, unless OnActivity cleared the pending flag in between.
		/// </summary>
		public class RegisterGroupsWarning : IDisposable
		{
			private DateTime m_lastActivity;
			private bool m_activityPending;
			private System.Windows.Forms.Timer m_timer;
			private const int CheckIntervalMsec = 1000;

			public void OnActivity(object sender, EventArgs e)
			{
				m_activityPending = false;
			}

			public void MarkActivity()
			{
				m_lastActivity = DateTime.Now;
				m_activityPending = true;
			}

			/// <summary>
			/// With the setting off, no timer exists, so nothing ever fires and Dispose has nothing
			/// to do.
			/// </summary>
			public RegisterGroupsWarning()
			{
				if (PackageHost.SettingsManager.GetSettings().Common.Debug.ShowNoRegisterGroupsWarning)
				{
					m_timer = new System.Windows.Forms.Timer();
					m_timer.Interval = CheckIntervalMsec;
					m_timer.Tick += new EventHandler(OnTimerTick);
					m_timer.Start();
				}
			}

			private void OnTimerTick(object sender, EventArgs e)
			{
				if (m_activityPending)
				{
					if ((DateTime.Now - m_lastActivity).TotalMilliseconds > CheckIntervalMsec)
					{
						// For Visual Studio version 8 or 9, the warning is dropped when the named
						// tool window is not visible, and the pending flag is cleared.
						if (PackageHost.SettingsManager.GetVisualStudioVersion() == 8 || PackageHost.SettingsManager.GetVisualStudioVersion() == 9)
						{
							if (!ObraVikAddIn.IsToolWindowVisible("{CA4B8FF5-BFC7-11D2-9929-00C04F68FDAF}"))
							{
								m_activityPending = false;
								return;
							}
						}

						var timer = m_timer;
						if (timer != null)
							timer.Stop();

						ErrorReporter.ShowWarning("Warning: it looks like you have a Registers window open with no register groups selected. Please right-click in the Registers window and enable the groups you want to see.", new object[0]);
					}
				}
			}

			public void Dispose()
			{
				if (m_timer != null)
				{
					m_timer.Stop();
					m_timer.Dispose();
					m_timer = null;
				}
			}
		}

		/// <summary>
		/// A buffered GDB line kept until it is replayed into the startup command editor.
		/// </summary>
		public class LogEntry
		{
			public LogDirection Direction;
			public LogType Type;
			public string Text;
			public DateTime Timestamp;
		}

		/// <summary>
		/// Uses two locks: m_callbackLock guards the callback and its context, and m_queueLock
		/// guards the event queue. Only one queue can be active at a time, and it moves forward one
		/// event per DispatchNext call.
		/// </summary>
		private class EventDispatcher
		{
			private IDebugEventCallback2 m_callback;
			private readonly GDBDebugEngine m_engine;
			private AsynchronousEventBase[] m_queuedEvents;
			private int m_queueIndex;
			private DebugEngineCallback m_queueCompletion;
			private SynchronizationContext m_callbackContext;
			private object m_callbackLock = new object();
			private object m_queueLock = new object();

			public EventDispatcher(GDBDebugEngine engine)
			{
				m_engine = engine;
			}

			public void SetCallback(IDebugEventCallback2 callback)
			{
				lock (m_callbackLock)
				{
					m_callback = callback;
					// The context current when Attach runs is kept, and posted events are raised
					// on it.
					m_callbackContext = SynchronizationContext.Current;
				}
			}

			/// <summary>
			/// Example with two queued events: StartQueue sends the first, the first DispatchNext
			/// sends the second, and the second finds the index equal to the length, clears the
			/// queue and runs the completion outside the lock. With no queue, the call does
			/// nothing.
			/// </summary>
			public void DispatchNext()
			{
				AsynchronousEventBase next = null;
				DebugEngineCallback completion = null;
				lock (m_queueLock)
				{
					if (m_queuedEvents == null)
						return;

					if (++m_queueIndex < m_queuedEvents.Length)
						next = m_queuedEvents[m_queueIndex];
					else
					{
						m_queuedEvents = null;
						m_queueIndex = 0;
						completion = m_queueCompletion;
						m_queueCompletion = null;
					}
				}

				if (next != null)
				{
					Send(next, false);
					return;
				}

				if (completion != null)
					completion(m_engine);
			}

			/// <summary>
			/// Returns false, dropping the event, when no callback or context is set. A synchronous
			/// event is raised at once while the lock is held; an asynchronous one is posted to the
			/// stored context.
			/// </summary>
			private bool Send(DebugEventBase evt, bool synchronous = false)
			{
				lock (m_callbackLock)
				{
					IDebugEventCallback2 callback = m_callback;
					if (callback == null)
						return false;
					if (m_callbackContext == null)
						return false;

					if (synchronous)
						RaiseEvent(callback, evt.program, evt);
					else
						m_callbackContext.Post(state => RaiseEvent(callback, evt.program, evt), null);
				}

				return true;
			}

			private void RaiseEvent(IDebugEventCallback2 callback, IDebugProgram2 program, DebugEventBase evt)
			{
				Guid eventGuid = evt.EventType.GUID;
				callback.Event(m_engine, null, program, evt.thread, (IDebugEvent2)evt, ref eventGuid, evt.Attributes);
			}

			/// <summary>
			/// Program events with attribute bit 1 set (EVENT_SYNCHRONOUS in the debugger interop
			/// enums) are refused with NotSupportedException.
			/// </summary>
			public bool PostEvent(ProgramEventBase evt, bool synchronous = false)
			{
				if ((evt.Attributes & 1u) != 0u)
					throw new NotSupportedException();

				return Send(evt, synchronous);
			}

			/// <summary>
			/// An empty list runs the completion at once on the caller's thread and returns true. A
			/// queue that is already active makes it return false without running the completion,
			/// so the caller must clean up itself.
			/// </summary>
			public bool StartQueue(DebugEngineCallback completion, params AsynchronousEventBase[] events)
			{
				if (events.Length == 0)
				{
					completion(m_engine);
					return true;
				}

				lock (m_queueLock)
				{
					if (m_queuedEvents != null)
						return false;

					m_queuedEvents = events;
					m_queueIndex = 0;
					m_queueCompletion = completion;
				}

				return Send(events[0], false);
			}
		}

		private partial class DebugSession
		{
			/// <summary>
			/// Tracks one attached process and turns GDB notifications into debugger events.
			/// </summary>
			private readonly GDBDebugEngine m_engine;
			private readonly DebugSessionBase process;
			private EngineCore m_gdbSession;
			private ThreadContextManager m_sources;
			/// <summary>
			/// m_state starts as Running. RequestStop during Running only marks Stopping, and
			/// RequestResume later turns that into a real end. Once the state is Idle, RequestStop
			/// ends the session at once.
			/// </summary>
			private object m_stateLock;
			private SessionState m_state;
			private bool m_terminationRequested;

			public ThreadContextManager Sources
			{
				get
				{
					return m_sources;
				}
			}

			public DebugSession(GDBDebugEngine engine, DebugSessionBase process)
			{
				m_stateLock = new object();
				m_state = SessionState.Running;
				m_engine = engine;
				this.process = process;
			}

			private bool PostEvent(ProgramEventBase evt, bool synchronous = false)
			{
				return m_engine.PostEvent(evt, synchronous);
			}

			/// <summary>
			/// The handlers are registered before the thread context manager is created.
			/// OnTargetStopped returns early while m_sources is still null.
			/// </summary>
			public void AttachGdbSession(EngineCore gdbSession)
			{
				m_gdbSession = gdbSession;
				((DebugProcess)gdbSession).AddStopHandler(new TargetStopHandler(OnTargetStopped));
				((DebugProcess)gdbSession).AddLineHandler(new GdbLineHandler(ObraVikAddIn.ForwardGdbLine));
				((DebugProcess)gdbSession).AddConsoleHandler(new GdbLineHandler(ObraVikAddIn.ForwardGdbLine));
				((DebugProcess)gdbSession).AddFrozenCommandHandler(new CommandFrozenHandler(OnCommandFrozen));
				((DebugProcess)gdbSession).AddMultiLineCommandHandler(new MultiLineCommandHandler(OnMultiLineCommand));
				((DebugProcess)gdbSession).AddExitHandler(new GdbExitHandler(OnGdbExited));
				gdbSession.RootMIContext.AddBreakpointsChangedHandler(new EngineCore.MIContext.BreakpointsChangedHandler(OnBreakpointsChanged));
				m_sources = new ThreadContextManager(m_engine, gdbSession, process);
			}

			/// <summary>
			/// The multi-line command window is shown through the main thread.
			/// </summary>
			private void OnMultiLineCommand(DebugProcess gdb, string command, CommandCompletion completion)
			{
				PackageHost.InvokeOnMainThread<int>(new PackageHost.ResultFunc<int>(() =>
				{
					MultiLineCommandWindow window = new MultiLineCommandWindow(command, completion);
					window.ShowDialog();
					return 0;
				}), false);
			}

			/// <summary>
			/// Maps the stop reason to an event: process exit requests a stop, a breakpoint or
			/// watchpoint hit on a PendingBreakpoint2 gives a hit event, a signal or thrown
			/// exception with details gives an exception event, step and entry point have their own
			/// events, and anything else gives a plain break.
			/// </summary>
			private void OnTargetStopped(DebugProcess gdb, StopEventArgs args)
			{
				if (args.Reason == StopReason.ProcessExited)
				{
					RequestStop(false);
					return;
				}

				// Any stop other than reaching the entry point marks termination as requested.
				// After that, EndSession warns only if GDB crashed.
				if (args.Reason != StopReason.EntryPointReached)
					m_engine.m_processTerminationRequested = true;

				ThreadContextManager sources = m_sources;
				if (sources == null)
					return;

				DebugThread thread = sources.GetOrCreate(args.ThreadId, true);
				if (thread == null)
					return;

				global::DebugSession sessionWrapper = m_engine.m_sessionWrapper;

				if (args.Reason == StopReason.BreakpointHit || args.Reason == StopReason.WatchpointTriggered)
				{
					if (args.Breakpoint is PendingBreakpoint2)
					{
						PendingBreakpoint2 breakpoint = args.Breakpoint as PendingBreakpoint2;
						PostEvent(new BreakpointHitEvent(thread) { breakpoints = breakpoint.FindByAddress(args.Details) }, false);
						return;
					}
				}

				if (args.Reason == StopReason.SignalReceived && args.Details != null)
				{
					ProgramEventBase evt = new ExceptionEvent(thread) { exceptionMessage = args.Details };
					// The session's last exception description, when present, replaces the raw
					// signal details.
					if (sessionWrapper != null && sessionWrapper.GetLastException() != null)
					{
						string description = sessionWrapper.GetLastException().GetDescription();
						if (description != null)
							evt = new ExceptionEvent(thread) { exceptionMessage = description };
					}

					PostEvent(evt, false);
					return;
				}

				if (args.Reason == StopReason.StepCompleted)
				{
					PostEvent(new StepCompleteEvent(thread), false);
					return;
				}

				if (args.Reason == StopReason.EntryPointReached)
				{
					PackageHost.SettingsManager?.GetBackend()?.OnEntryPointReached();
					PostEvent(new EntryPointEvent(thread), false);
					return;
				}

				if (args.Reason == StopReason.ExceptionThrown && args.Details != null)
				{
					PostEvent(new ExceptionEvent(thread) { exceptionMessage = args.Details }, false);
					return;
				}

				PostEvent(new BreakEvent(thread), false);
			}

			/// <summary>
			/// The termination flag is recorded before the state check, so calls that change
			/// nothing still record it.
			/// </summary>
			public void RequestStop(bool terminate = false)
			{
				if (terminate)
					TerminationRequested = true;

				lock (m_stateLock)
				{
					switch (m_state)
					{
						case SessionState.Running:
							m_state = SessionState.Stopping;
							return;
						case SessionState.Stopping:
						case SessionState.Stopped:
							return;
					}
				}

				m_engine.EndSession(false, EndReason.Graceful, false);
			}

			/// <summary>
			/// Running and Stopping both become Idle. A stop requested during start is then carried
			/// out here.
			/// </summary>
			public void RequestResume()
			{
				bool stopRequested = false;
				lock (m_stateLock)
				{
					switch (m_state)
					{
						case SessionState.Running:
							m_state = SessionState.Idle;
							break;
						case SessionState.Stopping:
							m_state = SessionState.Idle;
							stopRequested = true;
							break;
					}
				}

				if (stopRequested)
					RequestStop(false);
			}

			private void OnGdbExited(DebugProcess gdb)
			{
				RequestStop(false);
			}

			/// <summary>
			/// Commands slower than CommandFrozenThresholdMsec are classified and offered to the UI
			/// host's timeout presenter, with a fallback to a modal window. Example: "x/20i $pc"
			/// matches x/[0-9]+i and counts as disassembly, while "x/20x $sp" stays a normal
			/// command.
			/// </summary>
			private void OnCommandFrozen(DebugProcess gdb, string command, bool isInterrupt, EventWaitHandle completedEvent, TimeSpan elapsed, ref bool handled)
			{
				if (elapsed.TotalMilliseconds < PackageHost.SettingsManager.GetSettings().Common.Debug.CommandFrozenThresholdMsec)
					return;

				// StartTime is worked back from elapsed. Example: frozen for 5 s means the command
				// started 5 s ago.
				GDBTimeoutContext context = new GDBTimeoutContext { CommandName = command, CompletedEvent = completedEvent, StartTime = DateTime.Now - elapsed, Type = GDBTimeoutType.NormalCommand };
				if (isInterrupt)
					context.Type = GDBTimeoutType.BreakIn;
				else if (command != null)
				{
					bool isDisassembly = false;
					if (command.StartsWith("-data-disassemble"))
						isDisassembly = true;
					else if (command.StartsWith("x/") && new Regex("x/[0-9]+i").IsMatch(command))
						isDisassembly = true;

					if (isDisassembly)
						context.Type = GDBTimeoutType.DisassemblyCommand;
					else if (command.StartsWith("-file-list-exec-source-files"))
						context.Type = GDBTimeoutType.SourceFilesCommand;
				}

				if (isInterrupt)
					context.PingAction = () => gdb.SendAsyncInterruptSignal();
				else
					context.PingAction = () => gdb.RetryCommand(true);

				context.ShouldTerminateNow = () =>
				{
					DebugProcess.TerminationQueryHandler handler = gdb.TerminationQuery;
					if (handler != null)
					{
						DebugProcess.TerminationQueryArgs args = new DebugProcess.TerminationQueryArgs { CommandName = command };
						handler(args);
						return args.Terminate;
					}
					return false;
				};

				UIHost host = PackageHost.SettingsManager.GetUIHost();
				bool showWindow;
				if (host == null)
					showWindow = true;
				else
				{
					// The fallback window appears unless the presenter returns exactly true. A
					// null presenter also leads to the window.
					bool? shown = host.GetTimeoutPresenter()?.TryShowTimeout(context);
					showWindow = shown != true;
				}

				if (showWindow)
				{
					GDBTimeoutWindow window = null;
					try
					{
						window = new GDBTimeoutWindow { DataContext = context };
						window.ShowDialog();
					}
					catch (InvalidOperationException)
					{
						try
						{
							window?.Close();
						}
						catch
						{
						}

						Thread windowThread = new Thread(() => new GDBTimeoutWindow { DataContext = context }.ShowDialog());
						windowThread.SetApartmentState(ApartmentState.STA);
						windowThread.Start();
						windowThread.Join();
					}
				}

				// Any decision other than Wait aborts the command. Terminate also kills GDB and
				// requests a terminating stop.
				handled = context.Decision != TimeoutDecision.Wait;
				if (handled)
					gdb.AbortCommand(true);

				if (context.Decision == TimeoutDecision.Terminate)
				{
					gdb.KillGdb();
					RequestStop(true);
				}
			}

			/// <summary>
			/// Calls from off the engine thread re-post themselves to the engine's context, holding
			/// an extra batch reference that the posted call releases. On the engine thread, events
			/// are collected from PendingBreakpoint2 owners and queued, and the batch reference is
			/// held until the queue completes. If the queue cannot start, the reference is released
			/// at once.
			/// </summary>
			private void OnBreakpointsChanged(List<EngineCore.MIContext.BreakpointEntry> changed, BreakpointBatch batch, bool onEngineThread)
			{
				if (!onEngineThread)
				{
					if (m_engine?.m_syncContext != null)
					{
						m_engine.m_syncContext.Post(state =>
						{
							try
							{
								OnBreakpointsChanged(changed, (BreakpointBatch)state, true);
							}
							catch
							{
							}
							finally
							{
								((IDisposable)(state as BreakpointBatch))?.Dispose();
							}
						}, batch != null ? batch.AddRef() : null);
						return;
					}
				}

				List<AsynchronousEventBase> events = new List<AsynchronousEventBase>();
				foreach (EngineCore.MIContext.BreakpointEntry entry in changed)
				{
					if (entry.Owner is PendingBreakpoint2)
						((PendingBreakpoint2)entry.Owner).CollectChanges(events);
				}

				BreakpointBatch handle = batch != null ? batch.AddRef() : null;
				if (!m_engine.PostOrQueueEvents(new DebugEngineCallback(engine => ((IDisposable)handle)?.Dispose()), events.ToArray()))
					((IDisposable)handle)?.Dispose();
			}

			public bool TerminationRequested
			{
				get
				{
					return m_terminationRequested;
				}
				private set
				{
					m_terminationRequested = value;
				}
			}

			public DebugSessionBase Process
			{
				get
				{
					return process;
				}
			}

			/// <summary>
			/// Can run only once, because each field is swapped out. Every tracked context gets a
			/// destroy event and is released from the engine. The session's own process gets its
			/// destroy event afterwards if it was not among those contexts.
			/// </summary>
			public void Close2(bool synchronous)
			{
				EngineCore gdbSession = Interlocked.Exchange(ref m_gdbSession, null);
				if (gdbSession != null)
				{
					((DebugProcess)gdbSession).RemoveStopHandler(new TargetStopHandler(OnTargetStopped));
					((DebugProcess)gdbSession).RemoveExitHandler(new GdbExitHandler(OnGdbExited));
				}

				bool processReported = false;
				ThreadContextManager sources = Interlocked.Exchange(ref m_sources, null);
				if (sources != null)
				{
					List<DebugSessionBase> contexts = sources.TakeAllContexts();
					if (contexts != null)
					{
						foreach (DebugSessionBase context in contexts)
						{
							PostEvent(new ProgramDestroyEvent(context, 0u), synchronous);
							if (context == process)
								processReported = true;
							context.SetEngine(null);
						}
					}

					sources.Unsubscribe();
				}

				if (!processReported)
					PostEvent(new ProgramDestroyEvent(process, 0u), synchronous);
			}

			/// <summary>
			/// Only Idle, Running and Stopping are assigned here. Stopped is only tested by
			/// RequestStop, which then does nothing.
			/// </summary>
			private enum SessionState
			{
				Idle = 0,
				Running = 1,
				Stopping = 2,
				Stopped = 3,
			}
		}

		/// <summary>
		/// Forced makes HandleProcessExit skip restoring the thread on GDB exit. Graceful leaves
		/// the default.
		/// </summary>
		public enum EndReason
		{
			Graceful = 0,
			Forced = 1,
		}
	}
}
