/*
 * Describes a debugged program to the debugger, either as a program the debugger starts or as a
 * running process to attach to by its process id. ExecutableSession works out its display name
 * once, in the constructor. The attach sessions build their GDB configuration on demand through
 * CreateLaunchOptions. That configuration is a set of cooked project settings, usually paired with
 * a hook that runs AttachToPID after GDB has initialized. ProcessAttachSession can instead reuse
 * the startup project's settings, turning its GDB launch parameters into attach-by-PID parameters,
 * when that project targets the same host as the process list.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using ObraVik;
using ObraVikProjectHelpers;
using ZalmeZa.Commands;

#region Custom Session Start
/// <summary>
/// Session for a program that the debugger launches; its display name is the file name of the
/// target, fixed at construction.
/// </summary>
internal class ExecutableSession : DebugSessionBase
{
	/// <summary>
	/// Kept only so that Options can hand it back.
	/// </summary>
	GDBSessionLaunchOptions m_LaunchOptions;

	public ExecutableSession(CustomGdbPort p_port, GDBSessionLaunchOptions p_launch_options) : base(p_port)
	{
		m_LaunchOptions = p_launch_options;

		// Any exception while finding the path is swallowed, which leaves executableName unset, so
		// DisplayName can then return null.
		try
		{
			// The adapter is built even when an explicit target path exists, but because of the ??
			// below, GetInferiorPath is called only when there are no options or no explicit path.
			GDBAdapter l_adapter = new GDBAdapter(DebugSession.GetSessionLaunchScriptPath(p_launch_options), PackageHost.SettingsManager.GetBackend(), null, GDBAdapter.AdapterMode.Default);
			// Path.GetFileName returns null only for a null input, so "(executable)" is used when
			// neither source yields a path.
			string l_path = Path.GetFileName(m_LaunchOptions?.TryGetExplicitTargetPath() ?? l_adapter.GetInferiorPath());
			if (l_path == null)
				executableName = "(executable)";
			else
			{
				// Strips any directory part left over, whichever separator it uses, e.g. "bin/app"
				// gives "app" and "app" stays "app".
				int l_fname_pos = l_path.LastIndexOfAny(new char[] { '/', '\\' });
				if (l_fname_pos != -1)
					executableName = l_path.Substring(l_fname_pos + 1);
				else
					executableName = l_path;
			}
		}
		catch (Exception)
		{
		}
	}

	protected override string DisplayName
	{
		get
		{
			return executableName;
		}
	}

	public GDBSessionLaunchOptions Options => m_LaunchOptions;

	/// <summary>The program's name: Linux names each thread after it unless the thread was renamed</summary>
	public string DescriptionToken => executableName;
}
#endregion

#region Session Attach
/// <summary>
/// Base for sessions that attach to an existing process; each subclass supplies the GDB settings
/// for that attach.
/// </summary>
internal abstract class SessionBase : DebugSessionBase
{
	protected SessionBase(CustomGdbPort p_port) : base(p_port)
	{
	}

	/// <summary>The settings a session attached to this process debugs with</summary>
	public abstract ExtendedLaunchOptions CreateLaunchOptions();

	/// <summary>
	/// Each call builds a fresh set of options, so any side effects of CreateLaunchOptions happen
	/// again on every call.
	/// </summary>
	public FinishSessionConfigurationParameters GetDbgEngOptions() => CreateLaunchOptions();
}

/// <summary>
/// Attach session for a process entry from a ProcessEnumHost, attaching through the host's port.
/// </summary>
internal class AttachSession : SessionBase
{
	ProcessEnumerator.ProcessEntry attachInfo;
	ProcessEnumHost m_ProcessHost;
	/// <summary>
	/// Copied into GenerateCtrlBreakInsteadOfCtrlC of the debug settings built by
	/// CreateLaunchOptions.
	/// </summary>
	bool m_bCtrlBreakInsteadOfCtrlC;
	string m_name;

	public AttachSession(ProcessEnumHost p_host, ProcessEnumerator.ProcessEntry p_attach_info, bool p_bCtrlBreakInsteadOfCtrlC) : base(p_host)
	{
		attachInfo = p_attach_info;
		m_ProcessHost = p_host;
		m_bCtrlBreakInsteadOfCtrlC = p_bCtrlBreakInsteadOfCtrlC;
		m_name = p_attach_info.GetExecutablePath();
		// Records the path and PID of the process being attached to as the session's process
		// information.
		ProcessInfo = new EngineCore.LaunchSettings() { ExecutablePath = p_attach_info.GetExecutablePath(), ProcessId = p_attach_info.GetProcessId() };
	}

	protected override string DisplayName
	{
		get
		{
			return m_name;
		}
	}

	public override string Architecture
	{
		get
		{
			// The entry's Is64Bit flag is the only input, so anything that is not 64-bit is
			// reported as "x86".
			if (!attachInfo.Is64Bit)
				return "x86";
			return "x64";
		}
	}

	public override int SessionId
	{
		get
		{
			return attachInfo.GetSessionId();
		}
	}

	protected override bool IsStopped
	{
		get
		{
			return attachInfo.IsSuspended;
		}
	}

	public override string UserName
	{
		get
		{
			return attachInfo.UserName;
		}
	}

	/// <summary>
	/// Only the title query is answered from the process entry; every other name kind is handled by
	/// the base class.
	/// </summary>
	public override int GetName(enum_GETNAME_TYPE gnType, out string pbstrName)
	{
		if (gnType == enum_GETNAME_TYPE.GN_TITLE)
		{
			pbstrName = attachInfo.Title;
			return VSConstants.S_OK;
		}
		return base.GetName(gnType, out pbstrName);
	}

	/// <summary>
	/// Builds settings with no real build step: the dummy build subsystem simply names the running
	/// executable as the target, and source directories come from the host's source mapping. GDB
	/// itself is started from the host's port command in attach-to-PID mode.
	/// </summary>
	public override ExtendedLaunchOptions CreateLaunchOptions()
	{
		ObraVikProjectSettings2 l_settings = new ObraVikProjectSettings2();
		l_settings.Project = new ObraVik.Backend.Subsystems.Project.WindowsProjectSubsystemSettings() { CustomSourceDirectories = m_ProcessHost.SourceMapping };
		l_settings.Build = new ObraVik.Backend.Subsystems.Build.DummyBuildSubsystemSettings() { AbsoluteTargetPath = attachInfo.GetExecutablePath() };
		l_settings.Debug = new ObraVik.Backend.Subsystems.Debugging.LocalDebugSubsystemSettings()
		{
			LaunchGDBSettings = GDBLaunchParametersCustom.FromCommandLineAction(m_ProcessHost.PortId, SessionStartMode.AttachToPID),
			GenerateCtrlBreakInsteadOfCtrlC = m_bCtrlBreakInsteadOfCtrlC
		};
		// Clears StepIntoNewInstanceEntry, so no such entry is configured for an attach.
		l_settings.Debug.AdditionalGDBSettings.StepIntoNewInstanceEntry = null;

		// The attach itself is deferred to AttachToPID, which runs as the post-initialization hook
		// once GDB is up.
		return new ExtendedLaunchOptions() { CookedSettings = l_settings, PostGDBInitializationHook = AttachToPID };
	}

	/// <summary>
	/// Runs after GDB is initialized; a failed attach is only reported in an error dialog, which
	/// includes GDB's output when there is any, and nothing is thrown.
	/// </summary>
	private void AttachToPID(DebugProcess p_process)
	{
		string l_output;
		// The cast goes through object because the hook receives the DebugProcess type rather than
		// the engine type.
		if (!((NativeEngine)(object)p_process).AttachToProcess(attachInfo.GetProcessId(), out l_output))
		{
			if (!string.IsNullOrEmpty(l_output))
				ErrorReporter.ShowError("Cannot attach to the process. GDB has reported the following error:\n{0}\nPlease ensure that you have sufficient security permissions. If attaching to a system process, ensure that GDB is run from the root account.", new object[] { l_output });
			else
				ErrorReporter.ShowError("Cannot attach to the process. Please ensure that you have sufficient security permissions. If attaching to a system process, ensure that GDB is run from the root account.", new object[0]);
		}
	}
}

/// <summary>
/// Attach session for a process listed by a ProcessListHost on a remote host, identified by name
/// and PID.
/// </summary>
internal class ProcessAttachSession : SessionBase
{
	string processName;
	int processId;
	ProcessListHost hostContext;
	string userName;
	string title;
	string architecture;

	/// <summary>
	/// User name and title are optional; with no title, GetName for GN_TITLE returns null with
	/// S_OK.
	/// </summary>
	public ProcessAttachSession(ProcessListHost p_host, string p_process_name, int p_PID, string p_architecture, string p_user_name = null, string p_title = null) : base(p_host)
	{
		this.processName = p_process_name;
		this.processId = p_PID;
		this.hostContext = p_host;
		this.userName = p_user_name;
		this.title = p_title;
		this.architecture = p_architecture;
		ProcessInfo = new EngineCore.LaunchSettings() { ExecutablePath = p_process_name, ProcessId = p_PID };
	}

	protected override string DisplayName
	{
		get
		{
			return processName;
		}
	}

	public override string UserName
	{
		get
		{
			return userName;
		}
	}

	public override string Architecture
	{
		get
		{
			return architecture;
		}
	}

	public override int GetName(enum_GETNAME_TYPE gnType, out string pbstrName)
	{
		if (gnType == enum_GETNAME_TYPE.GN_TITLE)
		{
			pbstrName = title;
			return VSConstants.S_OK;
		}
		return base.GetName(gnType, out pbstrName);
	}

	/// <summary>
	/// Tries to reuse the startup project's settings first; if that is declined or fails at any
	/// step, it falls back to minimal remote settings built from the host.
	/// </summary>
	public override ExtendedLaunchOptions CreateLaunchOptions()
	{
		ObraVikProjectSettings2 l_settings;

		try
		{
			// Any setting other than No (that is, Yes or Ask) lets the startup project be
			// considered.
			if (PackageHost.SettingsManager.GetSettings().Common.Debug.UseProjectSettingsWhenAttaching != ObraVikSettings.YesNoAsk.No)
			{
				Logging.Logger.Log("Checking if we can reuse startup project settings while attaching...");
				ISolutionInformation l_solution = PackageHost.SettingsManager.GetBackend();
				IGeneratedProject l_startup_project = l_solution.GetProjectInformation(l_solution.GetStartupProjectGuid());
				// The failure checks here throw rather than return, so the catch below logs the
				// reason and execution falls through to the default settings.
				if (l_startup_project == null)
					throw new Exception("Could not find startup project: " + l_solution.GetStartupProjectGuid());

				ObraVikProjectSettings2 l_cooked_settings = ProjectSettingsLoader.LoadOrThrow(((ObraVikAddIn.VsProjectWrapper)l_startup_project).GetSettingsFileInfo(), false);
				ObraVik.Backend.Subsystems.Project.LinuxProjectSubsystemSettings l_project_settings = l_cooked_settings.Project as ObraVik.Backend.Subsystems.Project.LinuxProjectSubsystemSettings;
				if (l_project_settings == null)
					throw new Exception("Startup project is not a Linux project");

				ObraVik.Backend.Subsystems.DirectDebugSubsystemSettingsBase l_direct_debugging = l_cooked_settings.Debug as ObraVik.Backend.Subsystems.DirectDebugSubsystemSettingsBase;
				if (l_direct_debugging == null)
					throw new Exception("Not a directly debugged project");

				GDBLaunchParameters l_launch_settings = l_direct_debugging.LaunchGDBSettings;
				// Compares the deployment host, or the build host when none is set, with the host
				// of the listing command line; a mismatch or a null host skips reuse. A command
				// line that is not CustomActionWithSingleHost throws and ends up in the catch.
				if ((l_project_settings.DeploymentHost ?? l_project_settings.BuildHost)?.HostName == ((CustomActionWithSingleHost)hostContext.CommandLine).RemoteHost.HostName)
				{
					ObraVikSettings.YesNoAsk l_mode = PackageHost.SettingsManager.GetSettings().Common.Debug.UseProjectSettingsWhenAttaching;
					bool l_bReuseSettings = (l_mode == ObraVikSettings.YesNoAsk.Yes);
					// Ask shows a Yes/No dialog; ticking the box stores the answer as Yes or No
					// and saves it, so the question is not asked again.
					if (l_mode == ObraVikSettings.YesNoAsk.Ask)
					{
						bool l_bDontAsk = false;
						l_bReuseSettings = ObraVik.GUI.WPF.AdvancedMessageBox.Show($"Do you want to inherit path mappings and other settings from {Path.GetFileNameWithoutExtension(l_startup_project.FullPath)}?", ObraVik.GUI.WPF.AdvancedMessageBox.MessageBoxImageType.Question, "Do not show this message again", ref l_bDontAsk, new DialogResult[] { DialogResult.Yes, DialogResult.No }) == DialogResult.Yes;
						if (l_bDontAsk)
						{
							PackageHost.SettingsManager.GetSettings().Common.Debug.UseProjectSettingsWhenAttaching = l_bReuseSettings ? ObraVikSettings.YesNoAsk.Yes : ObraVikSettings.YesNoAsk.No;
							PackageHost.SettingsManager.GetSettings().Save();
						}
					}

					if (l_bReuseSettings)
					{
						// Replaces the launch parameters with attach-by-PID parameters that carry
						// this PID, copying the fields the original parameter type has.
						// GDBServerPort falls back to 2000 when the original parameters have no
						// gdbserver part.
						l_direct_debugging.LaunchGDBSettings = new GDBLaunchParametersAttach()
						{
							AttachMode = AutoAttachMode.AttachByPID,
							AutoAttachPID = processId,
							DebuggedProgram = (l_launch_settings as GDBLaunchParametersWithMainEXE)?.DebuggedProgram,
							GDBEnvironment = l_launch_settings.GDBEnvironment,
							GDBExe = l_launch_settings.GDBExe,
							GDBServerOverride = (l_launch_settings as GDBLaunchParametersWithMainEXEAndOptionalGDBServer)?.GDBServerOverride,
							GDBServerPort = (l_launch_settings as GDBLaunchParametersWithMainEXEAndOptionalGDBServer)?.GDBServerPort ?? 2000,
							RemoteHostOverride = l_launch_settings.RemoteHostOverride
						};

						// Sudo is applied only when the reused debug settings are remote debug
						// settings and the host asks for it.
						if (hostContext.useSudo && (l_direct_debugging is ObraVik.Backend.Subsystems.Debugging.RemoteDebugSubsystemSettings))
							(l_direct_debugging as ObraVik.Backend.Subsystems.Debugging.RemoteDebugSubsystemSettings).RunGDBUnderSudo = true;

						// No post-initialization hook here, because AttachMode and AutoAttachPID
						// in the launch parameters already ask for the attach.
						return new ExtendedLaunchOptions() { CookedSettings = l_cooked_settings };
					}
				}
			}
		}
		catch (Exception ex)
		{
			// Logged only; control continues to the fallback settings below.
			Logging.Logger.LogException(ex, "Failed to load startup project settings");
		}

		// Fallback: a Linux project whose build host is the listing host, a dummy build whose
		// target is the process name, and remote debugging with sudo taken from the host.
		l_settings = new ObraVikProjectSettings2()
		{
			Project = new ObraVik.Backend.Subsystems.Project.LinuxProjectSubsystemSettings() { BuildHost = ((CustomActionWithSingleHost)hostContext.CommandLine).RemoteHost },
			Build = new ObraVik.Backend.Subsystems.Build.DummyBuildSubsystemSettings() { AbsoluteTargetPath = processName },
			Debug = new ObraVik.Backend.Subsystems.Debugging.RemoteDebugSubsystemSettings() { RunGDBUnderSudo = hostContext.useSudo }
		};
		(l_settings.Debug as ObraVik.Backend.Subsystems.DirectDebugSubsystemSettingsBase).LaunchGDBSettings = GDBLaunchParametersCustom.FromCommandLineAction(hostContext.CommandLine, SessionStartMode.AttachToPID);
		// As in AttachSession, StepIntoNewInstanceEntry is cleared, and the attach runs from the
		// AttachToPID hook.
		l_settings.Debug.AdditionalGDBSettings.StepIntoNewInstanceEntry = null;
		return new ExtendedLaunchOptions() { CookedSettings = l_settings, PostGDBInitializationHook = AttachToPID };
	}

	/// <summary>
	/// Same reporting as AttachSession.AttachToPID, but with messages that do not mention the root
	/// account.
	/// </summary>
	private void AttachToPID(DebugProcess p_process)
	{
		string l_output;
		if (!((NativeEngine)(object)p_process).AttachToProcess(processId, out l_output))
		{
			if (!string.IsNullOrEmpty(l_output))
				ErrorReporter.ShowError("Cannot attach to the process. GDB has reported the following error:\n{0}\nPlease ensure that you have sufficient security permissions.", new object[] { l_output });
			else
				ErrorReporter.ShowError("Cannot attach to the process. Please ensure that you have sufficient security permissions.", new object[0]);
		}
	}
}
#endregion
