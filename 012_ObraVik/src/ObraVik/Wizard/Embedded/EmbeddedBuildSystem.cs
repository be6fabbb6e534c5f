using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BSPEngine;
using ObraVik.Backend.Subsystems;
using ObraVik.Backend.Subsystems.Build;
using ObraVik.Backend.Subsystems.Build.CMake;
using ObraVik.Backend.Subsystems.Project;
using ObraVik.Wizard;
using ObraVik.Wizard.Embedded;
using ObraVik.Wizard.Toolchains;
using VSVersionAdapter;
using ZalmeZa.Commands;

namespace ObraVik
{
    /// <summary>
    /// The services of an embedded project's build system for one configuration's settings (BuildSystem is an
    /// EmbeddedBuildSystem for embedded projects, else null).
    /// </summary>
    public class ObraVikAutodetectSupport : IDisposable
    {
        readonly ObraVikProjectSettings2 _Settings;
        public readonly object BuildSystem;

        public ObraVikAutodetectSupport(ObraVikProjectSettings2 settings, IVCConfiguration configuration, bool readOnly, IGeneratedProject project)
        {
            _Settings = settings;
            if (settings?.Project is EmbeddedProjectSubsystemSettings)
                BuildSystem = new EmbeddedBuildSystem(settings);
        }

        /// <summary>
        /// Adds the macros of the mbed configuration header (mbed_config.h, found under the project's folder) that
        /// the flags file lacks; returns them.
        /// </summary>
        public void AutodetectMbedFlags(ProjectFlagsFile flags, out List<string> newMacros)
        {
            newMacros = new List<string>();
            string dir = _Settings?.SavedFileName == null ? null : Path.GetDirectoryName(_Settings.SavedFileName);
            string header = dir == null ? null : Directory.GetFiles(dir, "mbed_config.h", SearchOption.AllDirectories).FirstOrDefault();
            if (header == null)
                return;
            foreach (var line in File.ReadAllLines(header))
            {
                var m = Regex.Match(line, @"^\s*#define\s+(\w+)\s*(.*?)\s*(//.*)?$");
                if (!m.Success)
                    continue;
                string macro = m.Groups[2].Value == "" ? m.Groups[1].Value : m.Groups[1].Value + "=" + m.Groups[2].Value;
                if (!flags.extraFlags.PreprocessorMacros.Any(x => x == macro || x.StartsWith(m.Groups[1].Value + "=")))
                {
                    flags.extraFlags.PreprocessorMacros.Add(macro);
                    newMacros.Add(macro);
                }
            }
        }

        public void Dispose()
        {
        }
    }
}

namespace ObraVik.Wizard.Embedded
{
    /// <summary>
    /// The build system of embedded projects: it reads the project's board profile and keeps the project's files
    /// in line with the frameworks it references.
    /// </summary>
    public class EmbeddedBuildSystem
    {
        readonly ObraVikProjectSettings2 _Settings;

        public EmbeddedBuildSystem(ObraVikProjectSettings2 settings)
        {
            _Settings = settings;
        }

        /// <summary>
        /// Finds the frameworks that a project references: those of its device's BSP, then the installed framework
        /// packages that suit its toolchain.
        /// </summary>
        public class FrameworkResolver
        {
            readonly Dictionary<string, EmbeddedFramework> _Frameworks = new Dictionary<string, EmbeddedFramework>();

            public FrameworkResolver(LoadedBSP.ConfiguredMCU mcu)
            {
                foreach (var framework in ObraVikGlobals.Instance.BSPManager.LoadCompatibleExternalFrameworks(mcu?.BSP?.Toolchain))
                    _Frameworks[framework.ID] = framework;
                foreach (var framework in mcu?.BSP?.BSP?.Frameworks ?? new EmbeddedFramework[0])
                    _Frameworks[framework.ID] = framework;
            }

            /// <summary>
            /// The frameworks of the IDs; an unknown ID throws.
            /// </summary>
            public EmbeddedFramework[] Resolve(IEnumerable<string> ids)
            {
                return (ids ?? new string[0]).Select(id => _Frameworks.TryGetValue(id, out var fw) ? fw : throw new Exception("Unknown framework: " + id)).ToArray();
            }
        }

        /// <summary>
        /// Adds the sources of the profile's frameworks to the project, a folder per framework, and to the flags
        /// files of its Makefile configurations. With removeUnreferenced, the folders of frameworks that the profile
        /// no longer references are removed.
        /// </summary>
        public void UpdateProject(SetupProjectEntry proj, bool removeUnreferenced)
        {
            string projectDir = Path.GetDirectoryName(Path.GetFullPath(_Settings.SavedFileName));
            string profileFile = (_Settings.Project as EmbeddedProjectSubsystemSettings)?.EmbeddedProfileFile;
            if (profileFile == null || !File.Exists(Path.Combine(projectDir, profileFile)))
                return;
            var profile = XmlTools.LoadObject<EmbeddedProfile>(Path.Combine(projectDir, profileFile));
            var bsps = ObraVikGlobals.Instance.BSPManager.LoadBSPs(ObraVikGlobals.Instance.ToolchainManager);
            var mcu = bsps.Where(b => b.BSP.PackageID == profile.BspID).SelectMany(b => b.MCUs).FirstOrDefault(m => m.ExpandedMCU.ID == profile.MCUID);
            var frameworks = new FrameworkResolver(mcu == null ? null : new LoadedBSP.ConfiguredMCU(mcu)).Resolve(profile.ReferencedFrameworks);
            var variables = mcu?.BuildSystemDictionary(ObraVikGlobals.Instance.BSPManager, ObraVikGlobals.Instance.ToolchainManager) ?? new Dictionary<string, string>();
            var parameters = PropertyDictionaryValues(profile);

            var sources = new List<string>();
            foreach (var framework in frameworks.Where(f => f.AdditionalSourceFiles != null))
            {
                var folder = proj.VcProject.RootPseudofolder.AddFolder(framework.ProjectFolderName ?? framework.UserFriendlyName ?? framework.ID, null);
                foreach (var file in VariableHelper.ExpandVariables(framework.AdditionalSourceFiles, parameters, variables))
                {
                    folder.AddFile(FileInfoHelper.CreatePseudoRelativeName(projectDir, file, false));
                    sources.Add(file.Replace('\\', '/'));
                }
            }
            if (removeUnreferenced)
                foreach (var folder in proj.VcProject.RootPseudofolder.Subfolders.Where(f => !frameworks.Any(fw => (fw.ProjectFolderName ?? fw.UserFriendlyName ?? fw.ID) == f.Name) && f.Files.Length == 0).ToList())
                    proj.VcProject.RootPseudofolder.RemoveSubfolderByName(folder.Name);

            if (sources.Count == 0)
                return;
            foreach (var cfg in proj.VcProject.Configurations.OfType<IMakeConfiguration>())
            {
                if (!File.Exists(Path.Combine(projectDir, cfg.Name + ".mak")))
                    continue;
                var flags = ProjectFlagsFile.Import(proj, cfg, projectDir);
                flags.AdditionalLines.RemoveAll(l => l.StartsWith("SOURCEFILES += "));
                flags.AdditionalLines.Add("SOURCEFILES += " + string.Join(" ", sources));
                flags.Save(projectDir, cfg);
            }
        }

        static Dictionary<string, string> PropertyDictionaryValues(EmbeddedProfile profile)
        {
            return profile.FrameworkProperties == null ? new Dictionary<string, string>() : ObraVikProjectHelpers.PropertyDictionary.ReadPropertyDictionary(profile.FrameworkProperties);
        }
    }

    /// <summary>
    /// The build of an imported CMake project: CMake configures the sources of ImportDirectory in the build folder
    /// of the configuration.
    /// </summary>
    public class CMakeGenerator : BuildSystemGenerator
    {
        readonly string _SourceDirectory;
        readonly CMakeImportSettings _Settings;

        public CMakeGenerator(string sourceDirectory, CMakeImportSettings settings)
        {
            _SourceDirectory = sourceDirectory;
            _Settings = settings ?? new CMakeImportSettings();
        }

        public override BuildSubsystemSettingsBase GenerateBuildSettings(IVCProject project, IMakeConfiguration configuration, bool isDebug, ToolchainDefinition toolchain, ToolFlags flags,
            ToolchainTestResults toolchainTest, bool keepExistingFlags, string makeCommand, ProjectFlagsFile flagsFile, string[] extraSourceFiles, ModifiedEnvirionment extraEnvironment)
        {
            return new CMakeBuildSubsystemSettings
            {
                RelativeSourceDirectory = _SourceDirectory,
                BinaryDirectory = _Settings.BuildDirectory,
                ConfigurationType = isDebug ? CMakeBuildSubsystemSettings.CMakeBuildType.DEBUG : CMakeBuildSubsystemSettings.CMakeBuildType.RELEASE,
                Toolchain = toolchain,
                CMakeCommand = new CommandLineAction { Command = _Settings.CMakeExecutable, Arguments = _Settings.AdditionalArguments, Environment = extraEnvironment ?? toolchain?.Environment },
                MakeCommandTemplate = new CommandLineAction { Command = makeCommand ?? toolchain?.Make ?? "make" },
            };
        }
    }
}
