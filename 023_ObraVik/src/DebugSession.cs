using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ObraVik;
using ObraVik.Add_In;
using ObraVik.Backend.Subsystems;
using ObraVik.Backend.Subsystems.Build;
using ObraVikProjectHelpers;
using ZalmeZa.Commands;

/// <summary>What the session's gdb tells the host it runs for (the AD7 engine, or the launcher of custom shortcuts)</summary>
public interface ConfigurationContext
{
	/// <summary>A line gdb printed that is no MI output (mostly the program's own output); consumed keeps it from the console</summary>
	void OnUnrecognizedGDBOutput(string line, out bool consumed);
	/// <summary>Set when the start of the session is to be cancelled; null when it cannot be</summary>
	EventWaitHandle GetStopEvent();
}

/// <summary>The host of a session's gdb: it sees gdb before any command is sent and gets the project settings the session uses</summary>
public interface IGDBSessionHost : ConfigurationContext
{
	void ConfigureLogging(EngineCore gdbSession);
	void SetProjectSettings(ObraVikProjectSettings2 settings);
}

/// <summary>The questions another component (a tool window, a plug-in) asks the engine about its session; envID names the caller's context</summary>
public interface IGDBSessionWrapper
{
	EngineCore CurrentGdbSession { get; }
	bool HasSession { get; }
	bool IsSessionStopped { get; }
	bool IsSessionTerminated { get; }
	bool TryEvaluateAddress(string sourceFile, int lineNumber, out ulong pc, int envID);
	void CancelCommand(int envID);
}

/// <summary>How the engine issues commands: whether it shows its own commands in the GDB console, and whether it traces gdb's traffic</summary>
public class CommandMarshallingContext
{
	public readonly bool ShowInternalCommands, LogTraffic;

	public CommandMarshallingContext(bool showInternalCommands, bool logTraffic)
	{
		ShowInternalCommands = showInternalCommands;
		LogTraffic = logTraffic;
	}
}

/// <summary>
/// What a debug session starts, as the IDE's launch hands it to the engine (XML in the launch's
/// options string): a Quick Debug preset or the project's settings files.
/// </summary>
public class GDBSessionLaunchOptions
{
	public QuickDebugPreset QuickDebugPreset;
	public string PresetFileName;
	/// <summary>Program arguments the MSBuild launch adds</summary>
	public string ArgsFromMSBuild;
	/// <summary>The settings files of the projects to debug; the first one names the program</summary>
	public ProjectSettingsFileInfo[] AllSettingsFiles;
	/// <summary>What a profiling session records (the add-in's profiling command sets it)</summary>
	public LanlaLix.ProfilingSettings ProfilingSettings;
	/// <summary>An Android app debugged without a project (the add-in's Debug an Android app command)</summary>
	public AndroidQuickDebugPreset AndroidQuickDebugPreset;

	/// <summary>The program of a Quick Debug preset, when it names one</summary>
	public string TryGetExplicitTargetPath()
	{
		return (QuickDebugPreset?.Settings as ProgramQuickDebugSettings)?.DebuggedProgram?.Command;
	}
}

/// <summary>The launch options of a session that the engine's own process objects complete (attach, test host)</summary>
public class FinishSessionConfigurationParameters : GDBSessionLaunchOptions
{
	/// <summary>The settings to debug with, already expanded</summary>
	public ObraVikProjectSettings2 CookedSettings;
	/// <summary>What a test host reported when it started</summary>
	public EngineResult EngineSettings;
	/// <summary>Runs once gdb has loaded the program (an attach to a chosen process)</summary>
	public StartupHookHandler PostGDBInitializationHook;
}

/// <summary>Launch options that a process object of the engine makes for itself (see SessionBase.CreateLaunchOptions)</summary>
public class ExtendedLaunchOptions : FinishSessionConfigurationParameters
{
}

/// <summary>
/// One debug session: resolves what to debug from the launch options, starts gdb for it,
/// starts or attaches to the program, and ends both. The AD7 engine reaches gdb through
/// GetController().
/// </summary>
public partial class DebugSession : IDisposable
{
	readonly GDBSessionLaunchOptions m_options;
	readonly IGDBSessionHost m_host;
	readonly CommandMarshallingContext m_marshalling;
	readonly bool m_launchesProgram;
	NativeEngine m_engine;
	LaunchTarget m_target;
	ObraVikProjectSettings2 m_settings;
	volatile bool m_killRequested;

	/// <summary>Called once gdb has loaded the program, before it is started</summary>
	public Action<DebugSession> OnGDBAttached;
	/// <summary>Starts the program in place of the usual start (after startup commands that may have started it)</summary>
	public StartupHookHandler StartupHook;
	/// <summary>With a forced end, gdb exits without the finalization commands</summary>
	public bool SkipRestoringThreadAndExitGDB;

	/// <summary>launchesProgram: the session starts the program (false: it attaches to one)</summary>
	public DebugSession(GDBSessionLaunchOptions options, IGDBSessionHost host, CommandMarshallingContext marshalling, bool launchesProgram)
	{
		m_options = options ?? new GDBSessionLaunchOptions();
		m_host = host;
		m_marshalling = marshalling ?? new CommandMarshallingContext(false, false);
		m_launchesProgram = launchesProgram;
		if (m_options is FinishSessionConfigurationParameters finish)
			StartupHook = finish.PostGDBInitializationHook;
	}

	/// <summary>The gdb of the session; null before StartGDBSession</summary>
	public NativeEngine GetController() => m_engine;

	public GDBSessionLaunchOptions GetLaunchOptions() => m_options;

	public bool IsAttachMode() => !m_launchesProgram;

	/// <summary>The project settings the session debugs with; null for a Quick Debug preset</summary>
	public ObraVikProjectSettings2 GetProjectSettings() => m_settings;

	/// <summary>True unless the end of the session was asked for (a launched program that ends on its own gets a warning when it never stopped)</summary>
	public bool ShouldWarnOnEnd => m_launchesProgram && !m_killRequested;

	/// <summary>What gdb, its directory and the program are, resolved from the launch options</summary>
	class LaunchTarget
	{
		public string GdbPath, GdbArguments, GdbDirectory, Program, Arguments, WorkingDirectory, EntryFunction;
		public ModifiedEnvirionment GdbEnvironment, ProgramEnvironment;
		public int AttachProcessId;
		public GDBStartup Commands;
		public GDBSettings Settings = new GDBSettings();
	}

	LaunchTarget ResolveLaunch()
	{
		var target = new LaunchTarget();
		var preset = m_options.QuickDebugPreset;
		if (preset != null)
		{
			var program = preset.Settings as ProgramQuickDebugSettings;
			if (program?.DebuggedProgram == null)
				throw new Exception("The Quick Debug preset " + preset.Name + " names no program");
			target.Program = program.DebuggedProgram.Command;
			target.Arguments = program.DebuggedProgram.Arguments;
			target.WorkingDirectory = program.DebuggedProgram.WorkingDirectory;
			target.ProgramEnvironment = program.DebuggedProgram.Environment;
			target.GdbPath = program.Toolchain?.GDB;
			target.GdbEnvironment = program.Toolchain?.Environment;
			if (preset.GDBSettings != null)
				target.Settings = preset.GDBSettings;
			target.EntryFunction = string.IsNullOrEmpty(preset.InitialBreakpoint) ? target.Settings.StepIntoNewInstanceEntry : preset.InitialBreakpoint;
		}
		else
		{
			m_settings = (m_options as FinishSessionConfigurationParameters)?.CookedSettings;
			if (m_settings == null && m_options.AllSettingsFiles?.Length > 0)
				m_settings = ProjectSettingsLoader.LoadOrThrow(m_options.AllSettingsFiles[0], false);
			if (m_settings == null)
				throw new Exception("The launch options name nothing to debug");
			ResolveFromSettings(m_settings, target);
		}

		if (!string.IsNullOrEmpty(m_options.ArgsFromMSBuild))
			target.Arguments = string.IsNullOrEmpty(target.Arguments) ? m_options.ArgsFromMSBuild : target.Arguments + " " + m_options.ArgsFromMSBuild;
		if (string.IsNullOrEmpty(target.WorkingDirectory) && !string.IsNullOrEmpty(target.Program))
			target.WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(target.Program));
		return target;
	}

	/// <summary>The settings file of the session's launch options (null for a Quick Debug preset)</summary>
	public static string GetSessionLaunchScriptPath(GDBSessionLaunchOptions options)
	{
		return options?.AllSettingsFiles?.Length > 0 ? options.AllSettingsFiles[0].SettingsFile : null;
	}

	/// <summary>The program that project settings debug</summary>
	public static string GetProgramPath(ObraVikProjectSettings2 settings)
	{
		var target = new LaunchTarget();
		ResolveFromSettings(settings, target);
		return target.Program;
	}

	static void ResolveFromSettings(ObraVikProjectSettings2 settings, LaunchTarget target)
	{
		target.Program = (settings.Build as BasicCustomBuildSubsystemSettings)?.AbsoluteTargetPath;
		var debug = settings.Debug;
		if (debug?.AdditionalGDBSettings != null)
			target.Settings = debug.AdditionalGDBSettings;
		target.Commands = debug?.AdditionalStartupCommands ?? new GDBStartup();
		target.EntryFunction = target.Settings.StepIntoNewInstanceEntry;

		var launch = (debug as DirectDebugSubsystemSettingsBase)?.LaunchGDBSettings;
		if (launch == null)
			return;
		target.GdbPath = launch.GDBExe;
		target.GdbEnvironment = launch.GDBEnvironment;
		if (launch is GDBLaunchParametersWithMainEXE withProgram && !string.IsNullOrEmpty(withProgram.DebuggedProgram))
			target.Program = withProgram.DebuggedProgram;
		if (launch is GDBLaunchParametersNewInstanceBase newInstance)
		{
			target.Arguments = newInstance.ProgramArguments;
			target.WorkingDirectory = newInstance.WorkingDirectory;
		}
		else if (launch is GDBLaunchParametersAttach attach)
			target.AttachProcessId = attach.AutoAttachPID;
		else if (launch is GDBLaunchParametersCustom custom)
		{
			target.GdbArguments = custom.GDBArguments;
			target.GdbDirectory = custom.GDBDirectory;
			target.AttachProcessId = custom.SessionStartMode == SessionStartMode.AttachToPID ? custom.AttachPID : 0;
		}
	}

	static Dictionary<string, string> ToDictionary(ModifiedEnvirionment environment)
	{
		var result = new Dictionary<string, string>();
		if (environment?.Records != null)
			foreach (var record in environment.Records)
				if (!string.IsNullOrEmpty(record.VariableName))
					result[record.VariableName] = record.Value;
		return result;
	}

	/// <summary>
	/// Starts gdb and prepares it: asynchronous MI, pending breakpoints, the program's file,
	/// arguments, directory and environment, and the startup commands. Throws when gdb cannot be
	/// started or cannot load the program.
	/// </summary>
	public void StartGDBSession()
	{
		m_target = ResolveLaunch();
		m_host?.SetProjectSettings(m_settings);
		m_engine = IsAttachMode() ? new AttachedEngineCore(m_target.GdbPath, m_target.GdbArguments, m_target.GdbDirectory) : new NativeEngine(m_target.GdbPath, m_target.GdbArguments, m_target.GdbDirectory);
		m_engine.Configuration = m_host;
		m_engine.AddConsoleHandler((gdb, direction, type, text, context, timestamp) =>
		{
			if (type == LogType.TargetOutput)
				m_programOutput.Write(text + "\n");
			else if (type == LogType.LogOutput)
				VirtualOutput.Write(text + "\n");
		});
		m_engine.AddStopHandler((gdb, args) =>
		{
			if (args.Reason == StopReason.ProcessExited)
				OnProgramEnded();
		});
		if (m_marshalling.LogTraffic)
			m_engine.AddLineHandler((gdb, direction, type, text, context, timestamp) => System.Diagnostics.Trace.WriteLine((direction == LogDirection.Tx ? "> " : "< ") + text));
		m_host?.ConfigureLogging(m_engine);

		try
		{
			m_engine.StartGdb(ToDictionary(m_target.GdbEnvironment));
		}
		catch (System.ComponentModel.Win32Exception ex)
		{
			throw new StartupErrorException("Cannot start " + m_engine.GdbPath + ": " + ex.Message, null);
		}

		ThrowIfCancelled();
		Run("-gdb-set mi-async on");
		Run("-gdb-set breakpoint pending on");
		RunAll(m_target.Commands.GDBPreStartupCommands);
		if (!string.IsNullOrEmpty(m_target.Program))
			m_engine.LoadProgram(m_target.Program);
		if (!string.IsNullOrEmpty(m_target.Arguments))
			Run("-exec-arguments " + m_target.Arguments);
		if (!string.IsNullOrEmpty(m_target.WorkingDirectory))
			Run("-environment-cd " + EngineCore.Quote(m_target.WorkingDirectory));
		foreach (var variable in ToDictionary(m_target.ProgramEnvironment))
			m_engine.SendCommand("set environment " + variable.Key + "=" + variable.Value);
		RunAll(m_target.Commands.GDBStartupCommands);
		ThrowIfCancelled();
		OnGDBAttached?.Invoke(this);
	}

	void Run(string command)
	{
		if (m_marshalling.ShowInternalCommands)
			m_engine.WriteStatusLine(command);
		m_engine.SendMICommand(command);
	}

	void RunAll(string[] commands)
	{
		if (commands != null)
			foreach (var command in commands)
				if (!string.IsNullOrEmpty(command))
				{
					if (command[0] == '-')
						m_engine.SendMICommand(command);
					else
						m_engine.SendCommand(command);
				}
	}

	void ThrowIfCancelled()
	{
		if (m_host?.GetStopEvent()?.WaitOne(0) == true)
			throw new OperationCanceledException();
	}

	/// <summary>
	/// Starts the program: through the startup hook when there is one (it may have run the
	/// program already), else by attaching to the process the settings name or by running it,
	/// stopping first at the entry function. An attached program is let go on.
	/// </summary>
	public void StartTarget()
	{
		OnProgramStarted();
		StartupHook?.Invoke(m_engine);
		if (!m_engine.IsProgramStarted)
		{
			if (IsAttachMode() || m_target.AttachProcessId > 0)
			{
				string output;
				if (m_target.AttachProcessId <= 0 || !m_engine.AttachToProcess(m_target.AttachProcessId, out output))
					throw new Exception("Cannot attach to process " + m_target.AttachProcessId);
			}
			else
				m_engine.StartProgram(m_target.EntryFunction);
		}

		if (IsAttachMode() && m_engine.IsStopped())
			m_engine.Resume();
	}

	/// <summary>The end of the session is expected: gdb's exit that follows is no failure</summary>
	public void PrepareForKillingProcess()
	{
		m_killRequested = true;
	}

	/// <summary>Ends the program as the settings say (kill it, or detach from it) and runs the finalization commands</summary>
	public void StopAndDetach()
	{
		var engine = m_engine;
		if (engine == null || !engine.IsGdbRunning())
			return;
		if (engine.IsProgramStarted)
		{
			if (!engine.IsStopped())
				engine.SendAsyncInterruptSignal();
			var exitAction = m_target?.Settings?.ExitAction ?? ExitAction.None;
			bool detach = exitAction == ExitAction.Detach || exitAction == ExitAction.Disconnect || (exitAction == ExitAction.None && IsAttachMode());
			engine.SendMICommand(detach ? "-target-detach" : "-interpreter-exec console kill");
		}
		if (!SkipRestoringThreadAndExitGDB)
			RunAll(m_target?.Commands.GDBFinalizationCommands);
	}

	/// <summary>The program has gone: its pending commands are dropped</summary>
	public void OnDebuggedProcessExit()
	{
		m_killRequested = true;
	}

	public void Dispose()
	{
		m_context?.Dispose();
		var engine = Interlocked.Exchange(ref m_engine, null);
		if (engine == null)
			return;
		if (SkipRestoringThreadAndExitGDB)
			engine.KillGdb();
		engine.Dispose();
	}

	/// <summary>gdb could not be started, or stopped while the session started; ErrorOutput is what it printed</summary>
	public class StartupErrorException : Exception
	{
		public readonly string ErrorOutput;

		public StartupErrorException(string message, string errorOutput) : base(message)
		{
			ErrorOutput = errorOutput;
		}
	}
}
