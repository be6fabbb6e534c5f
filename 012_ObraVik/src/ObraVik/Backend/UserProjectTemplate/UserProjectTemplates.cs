using System.Xml.Serialization;
using BSPEngine;
using ObraVik.Backend.Subsystems;
using ObraVik.Backend.Subsystems.Build;
using ObraVik.Backend.Subsystems.Build.CMake;
using ObraVik.Backend.Subsystems.Build.QMake;
using ObraVik.Backend.Subsystems.Debugging;
using ObraVik.Backend.Subsystems.Project;

namespace ObraVik.Backend.UserProjectTemplate
{
    /// <summary>
    /// How a project made from a user's template is built, by build system; ProjectType is what it builds.
    /// </summary>
    [XmlInclude(typeof(CustomBuildSettingsTemplate))]
    [XmlInclude(typeof(CMakeBuildSettingsTemplate))]
    [XmlInclude(typeof(QMakeBuildSettingsTemplate))]
    [XmlInclude(typeof(MSBuildSettingsTemplate))]
    public abstract class BuildSettingsTemplate
    {
        public ProjectTargetType ProjectType;
    }

    /// <summary>
    /// Built by the template's own commands (none: by the toolchain's make).
    /// </summary>
    public class CustomBuildSettingsTemplate : BuildSettingsTemplate
    {
        public BasicCustomBuildSubsystemSettings OptionalCustomBuildSettings;
    }

    /// <summary>
    /// Built by CMake; CMakeListsExported tells that the template carries its CMakeLists.txt.
    /// </summary>
    public class CMakeBuildSettingsTemplate : BuildSettingsTemplate
    {
        public bool CMakeListsExported;
        public CMakeBuildSubsystemSettings BuildSettings;
    }

    public class QMakeBuildSettingsTemplate : BuildSettingsTemplate
    {
        public QMakeBuildSubsystemSettings BuildSettings;
    }

    public class MSBuildSettingsTemplate : BuildSettingsTemplate
    {
    }

    /// <summary>
    /// A template of Linux projects that the user saved from a project: its build, project and debug settings.
    /// </summary>
    public class LinuxUserProjectTemplate : XmlTools.SerializableObjectWithFileNameTracking
    {
        public string Name;
        public BuildSettingsTemplate BuildSettings;
        public LinuxProjectSubsystemSettings ProjectSettings;
        public RemoteDebugSubsystemSettings DebugSettings;

        public override string ToString()
        {
            return Name;
        }
    }
}

namespace ObraVik.Backend.UserProjectTemplate
{
    /// <summary>
    /// A template of embedded projects that the user saved from a project: its build settings, its board profile
    /// (BSP, device, frameworks) and its files, kept in the folder beside the template's file that has its name.
    /// </summary>
    public class EmbeddedUserProjectTemplate : XmlTools.SerializableObjectWithFileNameTracking
    {
        public string Name;
        public BuildSettingsTemplate BuildSettings;
        public EmbeddedProfile Profile;
        /// <summary>
        /// How the files appear in the project's folders.
        /// </summary>
        public VirtualSourceDir RootVirtualFolder;

        string ContentsDirectory => FileName == null ? null : System.IO.Path.Combine(System.IO.Path.GetDirectoryName(FileName), System.IO.Path.GetFileNameWithoutExtension(FileName));

        /// <summary>
        /// Copies the template's files into the project's folder.
        /// </summary>
        public void ExtractPackageContents(string projectDirectory)
        {
            if (ContentsDirectory != null && System.IO.Directory.Exists(ContentsDirectory))
                DirectoryReader.CopyDirectory(ContentsDirectory, projectDirectory, null);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
