using System.Collections.Generic;
using System.IO;
using ObraVik.Backend.Subsystems.Build.CMake;
using ObraVik.TestEngine;
using ObraVik.Wizard.Toolchains;
using ObraVikProjectHelpers;

namespace ObraVik.Wizard.Linux
{
    /// <summary>
    /// Where the sources of a Linux project are built: transferred to the build machine (SourceTransferRecord) or
    /// shared with it (MountRecord), and built in another directory than the source directory when
    /// AlternativeBuildDirectoryEncodedWithVars is set.
    /// </summary>
    public class LinuxSourceDispositionSettings
    {
        public SourceTransferAction SourceTransferRecord;
        public MountedDirectoryEntry MountRecord;
        public string AlternativeBuildDirectoryEncodedWithVars;
    }

    /// <summary>
    /// The CMake options of an imported CMake project.
    /// </summary>
    public class CMakeSettings
    {
        public string CMakeExecutable;
        public string AdditionalArguments;
    }

    /// <summary>
    /// The test framework of a new project, with the values of its configurable properties.
    /// </summary>
    public class ResolvedTestFramework
    {
        public TestFrameworkDefinition Definition;
        public Dictionary<string, string> AdditionalProperties = new Dictionary<string, string>();
    }

    /// <summary>
    /// A build system that runs on the build machine besides make, chosen with the toolchain.
    /// </summary>
    public abstract class cg
    {
    }

    /// <summary>
    /// CMake as the target page found it on the build machine.
    /// </summary>
    public class CMakeScript : cg
    {
        public string CMakeExecutableFilename;
    }

    public static class LinuxCMakeProject
    {
        /// <summary>
        /// Fills the CMake settings of a configuration of a new project: its toolchain, the CMake build type that
        /// the configuration's name implies, and a binary directory per configuration.
        /// </summary>
        public static void ConvertProjectToCMake(VSVersionAdapter.IVCProject project, string configurationName, ToolchainDefinition toolchain, bool isNewProject, CMakeBuildSubsystemSettings settings)
        {
            if (settings == null)
                return;
            settings.Toolchain = toolchain;
            settings.ConfigurationType = configurationName.StartsWith("Debug") ? CMakeBuildSubsystemSettings.CMakeBuildType.DEBUG : CMakeBuildSubsystemSettings.CMakeBuildType.RELEASE;
            if (isNewProject || settings.BinaryDirectory == null)
                settings.BinaryDirectory = "build/$(PlatformName)/$(ConfigurationName)";
        }
    }

    public static class PythonPathHelpers
    {
        /// <summary>
        /// The library of a Python installation, named as its include directory (e.g. /usr/include/python3.7m
        /// gives python3.7m).
        /// </summary>
        public static string GetLibraryDirectory(string includeDir)
        {
            return Path.GetFileName(includeDir.TrimEnd('/'));
        }
    }
}
