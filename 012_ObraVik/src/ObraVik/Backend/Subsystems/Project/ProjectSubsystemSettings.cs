/*
 * Declares the project-kind settings that fill the project slot of a .vgdbsettings file, each
 * tagged with the XML type name the serializer writes, and SettingsSerializers lists all three so
 * they can be read back through ProjectSubsystemSettingsBase.
 */
using System.Xml.Serialization;
using ObraVikProjectHelpers;
using ZalmeZa.Commands;

namespace ObraVik.Backend.Subsystems.Project
{
    /// <summary>
    /// Sources built on a Linux machine (BuildHost), or locally when BuildHost is null, and
    /// deployed to DeploymentHost.
    /// </summary>
    [XmlType("com.obravik.project.linux")]
    public class LinuxProjectSubsystemSettings : ProjectSubsystemSettingsBase
    {
        /// <summary>
        /// OldSettingsConverter fills only BuildHost, DeploymentHost, MainSourceTransferCommand and
        /// MountInfo, so the remaining fields keep their defaults for converted projects.
        /// </summary>
        public RemoteHostSettings BuildHost;
        public RemoteHostSettings DeploymentHost;
        public SourceTransferAction MainSourceTransferCommand;
        public MountedDirectoryEntry MountInfo;
        public string MainSourceDirectoryForLocalBuilds;
        public bool SkipDeploymentTests;
        public bool IgnoreFileTransferErrors;
        public bool AllowChangingHostForMainCommands;
        public bool SkipBuildIfNoSourceFilesChanged;
        public bool RemoveRemoteDirectoryOnClean;
    }

    [XmlType("com.obravik.project.windows")]
    public class WindowsProjectSubsystemSettings : ProjectSubsystemSettingsBase
    {
    }

    [XmlType("com.obravik.project.embedded")]
    public class EmbeddedProjectSubsystemSettings : ProjectSubsystemSettingsBase
    {
        /// <summary>
        /// VCIDEConfiguration combines this with the folder of the saved settings file, so it may
        /// be a name relative to that folder.
        /// </summary>
        public string EmbeddedProfileFile;
        public string MainSourceDirectory;
    }
}
