using System;
using System.Xml.Serialization;
using ObraVik.Backend.Subsystems.Build;
using ObraVik.Backend.Subsystems.Build.CMake;
using ObraVik.Backend.Subsystems.Build.Make;
using ObraVik.Backend.Subsystems.Build.MSBuild;
using ObraVik.Backend.Subsystems.Build.QMake;
using ObraVik.Backend.Subsystems.Debugging;
using ObraVik.Backend.Subsystems.Project;

namespace ObraVik.Backend.Subsystems.Settings
{
    /// <summary>
    /// Serializers for .vgdbsettings files and their per-user files. The subsystem settings are
    /// stored through their base classes, so every concrete class is listed here. Building an
    /// XmlSerializer with extra types generates an assembly each time, so both are made once.
    /// </summary>
    public static class SettingsSerializers
    {
        static readonly Type[] SubsystemSettingsTypes =
        {
            typeof(LinuxProjectSubsystemSettings),
            typeof(WindowsProjectSubsystemSettings),
            typeof(EmbeddedProjectSubsystemSettings),
            typeof(BasicCustomBuildSubsystemSettings),
            typeof(MakeBuildSubsystemSettings),
            typeof(CMakeBuildSubsystemSettings),
            typeof(MSBuildSubsystemSettings),
            typeof(QMakeBuildSubsystemSettings),
            typeof(RemoteDebugSubsystemSettings),
            typeof(EmbeddedDebugSubsystemSettings),
            typeof(AndroidDebugSubsystemSettings),
        };

        static readonly object _Lock = new object();
        static XmlSerializer _SettingsSerializer, _PreferencesSerializer;

        public static void GetSerializers(out XmlSerializer settingsSerializer, out XmlSerializer preferencesSerializer)
        {
            lock (_Lock)
            {
                if (_SettingsSerializer == null)
                {
                    _SettingsSerializer = new XmlSerializer(typeof(ObraVikProjectSettings2), SubsystemSettingsTypes);
                    _PreferencesSerializer = new XmlSerializer(typeof(ObraVikUserPreferences));
                }
                settingsSerializer = _SettingsSerializer;
                preferencesSerializer = _PreferencesSerializer;
            }
        }
    }
}
