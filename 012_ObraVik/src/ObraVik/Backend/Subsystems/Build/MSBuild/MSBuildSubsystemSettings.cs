using System.Xml.Serialization;
using ObraVik.Wizard.Toolchains;
using ZalmeZa.Commands;

namespace ObraVik.Backend.Subsystems.Build.MSBuild
{
    /// <summary>
    /// Build settings for a generic Linux MSBuild build subsystem
    /// </summary>
    [
    XmlType("com.obravik.build.msbuild")
    ]
    public class MSBuildSubsystemSettings : BuildSubsystemSettingsBase
    {
        /// <summary>
        /// Toolchain used for this MSBuild build.
        /// </summary>
        public ToolchainDefinition Toolchain;
        public string ProjectFile;

        public ModifiedEnvirionment RemoteBuildEnvironment;

        public int ParallelJobCount;

        public string PlatformName;

        /// <summary>
        /// Command that should be executed to get a complete list of MSBuild switches for this toolchain. If null, we will only use the standard ones. Only used if the subsystem must configure a new toolchain.
        /// </summary>
        public string MakeCommand;
    }
}
