using System.Xml.Serialization;
using ZalmeZa.Commands;
using ObraVik.Wizard.Toolchains;

namespace ObraVik.Backend.Subsystems.Build.QMake
{
    /// <summary>
    /// Build settings for a QMake subsystem instance (this class has nothing to do with the per-configuration settings used by the Make subsystem)
    /// </summary>
    [
    XmlType("com.obravik.build.qmake")
    ]
    public class QMakeBuildSubsystemSettings : BuildSubsystemSettingsBase
    {
        /// <summary>
        /// Relative to the source directory, as the name says; "Makefile" is the default.
        /// </summary>
        public string MakeFilePathRelativeToSourceDir = "Makefile";
        public bool UpdateSourcesInQmakeFile = true;
        public string GeneratedFilesFolder = "GeneratedFiles";
        public bool DownloadGeneratedHeaders = true;

        public string MakeConfigurationName;
        public ObraVik.Wizard.Toolchains.ToolchainDefinition Toolchain;
        public ZalmeZa.Commands.CommandLineAction MakeCommandTemplate;
        public ZalmeZa.Commands.CommandLineAction QMakeCommand;
        public string QMakeAdditionalArguments;
        public QtConfigurationSettings QtSettings;

        /// <summary>
        /// MemberwiseClone is shallow: Toolchain, the command actions and QtSettings stay shared
        /// with the original.
        /// </summary>
        internal QMakeBuildSubsystemSettings Clone()
        {
            return (QMakeBuildSubsystemSettings)MemberwiseClone();
        }
    }
}
