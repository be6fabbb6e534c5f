using System.Xml.Serialization;
using ObraVik.Wizard.Toolchains;
using ZalmeZa.Commands;

namespace ObraVik.Backend.Subsystems.Build
{
    /// <summary>
    /// A build run by user-given build and clean commands in MainBuildDirectory.
    /// </summary>
    [XmlType("com.obravik.build.custom")]
    public class BasicCustomBuildSubsystemSettings : BuildSubsystemSettingsBase
    {
        public CommandLineAction BuildCommand;
        public CommandLineAction CleanCommand;
        public string MainBuildDirectory;
        public string AbsoluteTargetPath;
        public ToolchainDefinition Toolchain;
    }
}
