/*
 * XML-serializable settings for a Make build subsystem: configuration name, makefile path relative
 * to the source directory (Makefile by default), extra make arguments, toolchain and make command
 * template.
 */
using System.Xml.Serialization;
using ObraVik.Wizard.Toolchains;
using ZalmeZa.Commands;

namespace ObraVik.Backend.Subsystems.Build.Make
{
    [
    XmlType("com.obravik.build.make")
    ]
    public class MakeBuildSubsystemSettings : BuildSubsystemSettingsBase
    {
        public string MakeConfigurationName;
        public string MakeFilePathRelativeToSourceDir = "Makefile";
        public string AdditionalMakeArguments;
        public ToolchainDefinition Toolchain;
        public ZalmeZa.Commands.CommandLineAction MakeCommandTemplate;

        internal virtual MakeBuildSubsystemSettings Clone()
        {
            // Shallow copy; Toolchain and MakeCommandTemplate stay shared with the original.
            return (MakeBuildSubsystemSettings)MemberwiseClone();
        }
    }
}
