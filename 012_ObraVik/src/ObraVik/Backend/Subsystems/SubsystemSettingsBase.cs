using System.Xml.Serialization;
using ObraVikProjectHelpers;

namespace ObraVik.Backend.Subsystems
{
    /// <summary>
    /// The .vgdbsettings file holds one settings object of each kind: project (where the sources
    /// are and which machine builds them), build (how they are built) and debug (how the result
    /// is debugged). SettingsSerializers lists the concrete classes.
    /// </summary>
    public abstract class ProjectSubsystemSettingsBase
    {
        public SourceDirMapping CustomSourceDirectories;
    }

    public abstract class BuildSubsystemSettingsBase
    {
    }

    public abstract class DebugSubsystemSettingsBase
    {
        public GDBStartup AdditionalStartupCommands;
        public GDBSettings AdditionalGDBSettings;
        /// <summary>The program's consoles stay open after the session ends</summary>
        public bool KeepConsoleAfterExit;
    }

    /// <summary>
    /// Debug settings for sessions where ObraVik starts GDB itself with the given launch parameters.
    /// </summary>
    public abstract class DirectDebugSubsystemSettingsBase : DebugSubsystemSettingsBase
    {
        public GDBLaunchParameters LaunchGDBSettings;
    }

    /// <summary>
    /// Base of the Linux-specific configuration stored with the build settings (e.g. Qt).
    /// </summary>
    public abstract class LinuxSubsystemConfigurationSettingsBase
    {
    }
}
