using System;
using System.Linq;
using ObraVik.Backend.Subsystems.Build;
using ObraVikProjectHelpers;
using ZalmeZa.Commands;

namespace ObraVik.Backend.Subsystems.Project
{
    /// <summary>
    /// What a project is, as its context (ProjectSettingsBuilder.GetProjectSubsystem) sees it from its settings.
    /// </summary>
    public class ProjectSubsystem
    {
        public readonly ProjectSubsystemSettingsBase Settings;

        public ProjectSubsystem(ProjectSubsystemSettingsBase settings)
        {
            Settings = settings;
        }

        /// <summary>
        /// A project built by the user's own build and clean commands (the custom project wizard's) is a custom
        /// one; the placeholder build of a project without settings (DummyBuildSubsystemSettings) is not.
        /// </summary>
        public static ProjectSubsystem Create(ObraVikProjectSettings2 settings)
        {
            if (settings.Build is BasicCustomBuildSubsystemSettings && !(settings.Build is DummyBuildSubsystemSettings))
                return new CustomProjectSubsystem(settings.Project);
            return new ProjectSubsystem(settings.Project);
        }
    }

    /// <summary>A project whose build runs the user's own commands: ObraVik does not generate its build files</summary>
    public class CustomProjectSubsystem : ProjectSubsystem
    {
        public CustomProjectSubsystem(ProjectSubsystemSettingsBase settings)
            : base(settings)
        {
        }
    }
}

namespace ObraVik.Backend.Subsystems.Debugging
{
    /// <summary>
    /// The run-time side of a project's debug settings (ContextInfo.DebugSubsystem): how its program is started,
    /// and what the session windows show for it.
    /// </summary>
    public class DebugSubsystem
    {
        public readonly DebugSubsystemSettingsBase DebugSettings;
        Action<EngineCore> _EngineCallback;

        public DebugSubsystem(DebugSubsystemSettingsBase settings)
        {
            DebugSettings = settings;
        }

        /// <summary>The subsystem of the project's debug settings</summary>
        public static DebugSubsystem Create(ContextInfo context)
        {
            var settings = context.ProjectSettings.Debug;
            if (settings is EmbeddedDebugSubsystemSettings embedded)
                return new EmbeddedDebugSubsystem(embedded, ((IProjectEnvironment)context).GetBsp()?.KnownDebugMethods);
            if (settings is AndroidDebugSubsystemSettings android)
                return new AndroidDebugSubsystem(android);
            return new DebugSubsystem(settings);
        }

        /// <summary>callback gets each gdb that the subsystem starts, before any command is sent to it</summary>
        public void SetEngineCallback(Action<EngineCore> callback)
        {
            _EngineCallback = callback;
        }

        protected void OnEngineStarted(EngineCore engine)
        {
            _EngineCallback?.Invoke(engine);
        }

        /// <summary>The program's consoles stay open after the session ends</summary>
        public virtual bool KeepConsolesOpen()
        {
            return DebugSettings != null && DebugSettings.KeepConsoleAfterExit;
        }

        /// <summary>
        /// Runs the project's program without a debugger on the machine it is debugged on, until it exits; what it
        /// prints goes to log.ProgramOutput. A program that exits with an error code throws.
        /// </summary>
        public virtual void StartWithoutDebugging(ContextInfo context, DebugLogContext log)
        {
            var launch = (DebugSettings as DirectDebugSubsystemSettingsBase)?.LaunchGDBSettings as GDBLaunchParametersNewInstanceBase;
            var program = new CommandLineAction
            {
                Command = launch?.DebuggedProgram ?? (context.ProjectSettings.Build as BasicCustomBuildSubsystemSettings)?.AbsoluteTargetPath,
                Arguments = string.Join(" ", new[] { launch?.ProgramArguments, context.LaunchOptions.ArgsFromMSBuild }.Where(a => !string.IsNullOrEmpty(a))),
                WorkingDirectory = launch?.WorkingDirectory,
                RemoteHost = context.GetDeploymentHost(),
            };
            if (string.IsNullOrEmpty(program.Command))
                throw new Exception("The project settings name no program to start");

            var output = new System.Text.StringBuilder();
            int exitCode;
            try
            {
                exitCode = context.RunCommand(program, line => output.AppendLine(line));
            }
            finally
            {
                log.ProgramOutput = output.ToString();
            }
            if (exitCode != 0)
                throw new Exception(string.Format("{0} exited with code {1}", context.ExpandVariables(program.Command), exitCode));
        }
    }

    /// <summary>Debugging an Android program on a device (through adb and its gdbserver)</summary>
    public class AndroidDebugSubsystem : DebugSubsystem
    {
        public AndroidDebugSubsystem(AndroidDebugSubsystemSettings settings)
            : base(settings)
        {
        }

        /// <summary>The session shows the device's log (LogCat)</summary>
        public bool ShowsLogCat()
        {
            return ((AndroidDebugSubsystemSettings)DebugSettings).ShowLogCat;
        }
    }
}
