using System;
using System.IO;
using System.Linq;
using BSPEngine;
using ObraVik.Backend.Subsystems;
using ObraVik.Backend.UserProjectTemplate;
using ObraVik.Wizard.Toolchains;
using VSVersionAdapter;

namespace ObraVik.Wizard
{
    /// <summary>
    /// The default flags of new MSBuild configurations: those of Debug and Release builds.
    /// </summary>
    public class DefaultFlagsSource
    {
        public virtual ToolFlags GetFlags(bool isDebug)
        {
            return isDebug
                ? new ToolFlags { CFLAGS = "-ggdb -O0", CXXFLAGS = "-ggdb -O0", PreprocessorMacros = new[] { "DEBUG=1" } }
                : new ToolFlags { CFLAGS = "-ggdb -O3", CXXFLAGS = "-ggdb -O3", PreprocessorMacros = new[] { "NDEBUG=1", "RELEASE=1" } };
        }
    }

    /// <summary>
    /// The flags of a configuration, from its source of default flags.
    /// </summary>
    public class ToolchainFlagsProvider
    {
        readonly DefaultFlagsSource _Source;

        public ToolchainFlagsProvider(DefaultFlagsSource source)
        {
            _Source = source;
        }

        public ToolFlags GetFlags(bool isDebug) => _Source.GetFlags(isDebug);
    }

    /// <summary>
    /// Flags that go after all others (libraries that must be linked last).
    /// </summary>
    public class EndToolchainFlags
    {
        public ToolFlags Flags = new ToolFlags();
    }

    public class BlueprintBasedProjectWizardState
    {
        /// <summary>
        /// The toolchain and flags that a new MSBuild project's configurations are set up with; with
        /// isCustomToolchain the toolchain is not one of the installed packages.
        /// </summary>
        public class BoardSetupData
        {
            public readonly ToolchainDefinition Toolchain;
            public readonly ToolchainFlagsProvider Flags;
            public readonly EndToolchainFlags EndFlags;
            public readonly bool IsCustomToolchain;

            public BoardSetupData(ToolchainDefinition toolchain, ToolchainFlagsProvider flags, EndToolchainFlags endFlags, bool isCustomToolchain)
            {
                Toolchain = toolchain;
                Flags = flags;
                EndFlags = endFlags;
                IsCustomToolchain = isCustomToolchain;
            }
        }
    }

    /// <summary>
    /// What a user's template sets in the MSBuild configurations of a project made from it.
    /// </summary>
    public class MSBuildProjectSetup
    {
        readonly MSBuildSettingsTemplate _Template;

        public MSBuildProjectSetup(MSBuildSettingsTemplate template)
        {
            _Template = template;
        }

        public void Apply(IMSBuildConfiguration configuration)
        {
            if (_Template.ProjectType == ProjectTargetType.StaticLibrary)
                configuration.SetCustomPropertyValue("ConfigurationGeneral", "ConfigurationType", "StaticLibrary");
        }
    }

    /// <summary>
    /// How the configurations of a new MSBuild project are set up: the toolchain and flags (setupData), the kind of
    /// output ("" for a program, "StaticLibrary"), a template's settings, language standards, more include
    /// directories and macros.
    /// </summary>
    public class MSBuildSetupParams
    {
        public BlueprintBasedProjectWizardState.BoardSetupData setupData;
        public string projectType;
        public MSBuildProjectSetup templateSetup;
        public string cStandard, cxxStandard;
        public string[] additionalIncludes, additionalMacros;
    }
}
