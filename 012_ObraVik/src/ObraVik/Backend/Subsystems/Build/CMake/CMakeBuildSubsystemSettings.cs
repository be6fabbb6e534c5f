/*
 * XML-serializable settings for a CMake build subsystem: source and binary directories, build
 * type, targets, toolchain, the CMake and make command templates, and toolchain-file options; the
 * XmlType name fixes the element name used when serializing.
 */
using System.Xml.Serialization;
using ZalmeZa.Commands;
using ObraVik.Wizard.Toolchains;

namespace ObraVik.Backend.Subsystems.Build.CMake
{
    [
    XmlType("com.obravik.build.cmake")
    ]
    public class CMakeBuildSubsystemSettings : BuildSubsystemSettingsBase
    {
        public string RelativeSourceDirectory = "";
        public bool UpdateSourcesInCMakeFile = true;

        public CMakeBuildType ConfigurationType;
        public string BinaryDirectory;
        public string MainCMakeTarget;
        public ToolchainDefinition Toolchain;
        public ZalmeZa.Commands.CommandLineAction MakeCommandTemplate;
        public ZalmeZa.Commands.CommandLineAction CMakeCommand;

        public string ExplicitDebugTarget;
        public bool ExportCompileCommands;

        public bool DisableToolchainFile;

        public string CMakeSystemName;

        public string CMakeMakefileType;

        public string ExistingToolchainFile;

        internal CMakeBuildSubsystemSettings Clone()
        {
            // MemberwiseClone is shallow: the copy shares Toolchain and both command objects with
            // the original, so changing those objects affects both.
            return (CMakeBuildSubsystemSettings)MemberwiseClone();
        }

        public enum CMakeBuildType
        {
            DEBUG,
            RELEASE,
            RELWITHDEBINFO,
            MINSIZEREL,
        }
    }
}
