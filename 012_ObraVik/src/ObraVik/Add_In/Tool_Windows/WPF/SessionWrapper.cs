using System;
using ObraVik.Backend.Subsystems;
using ObraVik.Backend.Subsystems.Project;
using ObraVikProjectHelpers;

namespace ObraVik.Add_In.Tool_Windows.WPF
{
    /// <summary>
    /// A debug session as the GDB Session window shows it: the engine's session, and the project settings or
    /// Quick Debug preset it debugs. The add-in hands one to the window when a session starts.
    /// </summary>
    public class SessionWrapper
    {
        public readonly DebugSession Session;
        public readonly ObraVikProjectInstance ProjectInstance;

        public SessionWrapper(DebugSession session)
        {
            Session = session;
            ProjectInstance = new ObraVikProjectInstance(session);
        }

        /// <summary>The project settings the session debugs with; null for a Quick Debug preset</summary>
        public ObraVikProjectSettings2 VisualStudioProject => Session.GetProjectSettings();

        /// <summary>The project part of the settings, with its source directory mapping</summary>
        public ProjectSubsystemSettingsBase Project => VisualStudioProject?.Project;

        /// <summary>The Quick Debug preset the session debugs; null for project settings</summary>
        public QuickDebugPreset QuickDebugConfiguration => Session.GetLaunchOptions().QuickDebugPreset;

        /// <summary>Where a Quick Debug preset runs the program (its RemoteHost; none: this machine)</summary>
        public ProgramQuickDebugSettings ConnectionSettings => QuickDebugConfiguration?.Settings as ProgramQuickDebugSettings;

        /// <summary>The virtual machine snapshot the target can be reverted to: none, the sessions of this tree debug no virtual machine</summary>
        public string RevertableSnapshotFilePath => null;
    }

    /// <summary>The project a session debugs, as the GDB Session window asks about it</summary>
    public class ObraVikProjectInstance
    {
        readonly DebugSession m_session;

        public ObraVikProjectInstance(DebugSession session)
        {
            m_session = session;
        }

        ObraVikProjectSettings2 Settings => m_session.GetProjectSettings();

        /// <summary>A Linux project (built and run on a Linux machine)</summary>
        public bool IsLinux => Settings?.Project is LinuxProjectSubsystemSettings;

        /// <summary>A project run in the Windows Subsystem for Linux (its paths mapped the WSL way)</summary>
        public bool IsWSL => Settings?.Project?.CustomSourceDirectories?.PathStyle == GDBPathStyle.Win10LXSS;

        /// <summary>The toolchain of an embedded project (it resets the device); null for others</summary>
        public object Toolchain => Settings?.Project is EmbeddedProjectSubsystemSettings || QuickDebugPresetIsEmbedded ? new EmbeddedToolchain(m_session) : null;

        bool QuickDebugPresetIsEmbedded => m_session.GetLaunchOptions().QuickDebugPreset?.Settings is EmbeddedQuickDebugSettings;

        /// <summary>The per-user part of the project's configuration</summary>
        public ConfigurationView BuildConfigview => new ConfigurationView(Settings);

        public class ConfigurationView
        {
            readonly ObraVikProjectSettings2 m_settings;

            internal ConfigurationView(ObraVikProjectSettings2 settings)
            {
                m_settings = settings;
            }

            /// <summary>The user's debug preferences of the configuration (create: made when it has none); null without project settings</summary>
            public object GetCustomConfiguration(bool create)
            {
                if (m_settings != null && create && m_settings.Preferences.Debug == null)
                    m_settings.Preferences.Debug = new ObraVikUserPreferences.DebugPreferencesBase();
                return m_settings?.Preferences.Debug;
            }

            /// <summary>Writes the user's preferences to the per-user file beside the settings</summary>
            public void SaveConfigurations()
            {
                m_settings?.SavePerUserSettings();
            }
        }
    }

    /// <summary>The toolchain of an embedded session: it resets the device through the gdb server that the session's gdb talks to</summary>
    public class EmbeddedToolchain
    {
        readonly DebugSession m_session;

        public EmbeddedToolchain(DebugSession session)
        {
            m_session = session;
        }

        /// <summary>Resets the device (halt: it stays stopped after the reset); throws when the gdb server does not</summary>
        public void ResetDevice(bool halt)
        {
            string error = "GDB is not running";
            if (m_session.GetController()?.ExecuteConsoleCommand(halt ? "monitor reset halt" : "monitor reset", out error) == null)
                throw new Exception("The device was not reset: " + error);
        }
    }

    /// <summary>
    /// Options of the GDB Session window that are none of ObraVik's option pages: whether the kernel extension
    /// assistant of kernel sessions (which this tree does not launch) is on, and a message shown when a session starts.
    /// </summary>
    public class OptionsPage
    {
        public static readonly OptionsPage Instance = new OptionsPage();

        public bool KextAssistanceSetup = true;
        public string SessionStartMessage;
    }

    /// <summary>The kernel extension assistant of kernel sessions (see OptionsPage)</summary>
    public static class KEXTConfigAssistant
    {
        /// <summary>Turns the assistant on again after the user dismissed it</summary>
        public static void ResetUserAcknowledgement()
        {
            OptionsPage.Instance.KextAssistanceSetup = true;
        }
    }

    /// <summary>The message the GDB Session window shows when an embedded session starts</summary>
    public static class EmbeddedSessionStartMessage
    {
        /// <summary>What the window shows when OptionsPage names no message; none is set by default</summary>
        public static string DefaultConfigureDebugserverMessage;
    }
}
