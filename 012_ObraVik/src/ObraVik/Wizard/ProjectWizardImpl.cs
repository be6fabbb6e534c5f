using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using ObraVik.Backend.Subsystems.Build;
using ObraVik.Wizard.Pages;
using VSVersionAdapter;

namespace ObraVik.Wizard
{
    /// <summary>
    /// What the package hands a wizard: the solution the new project goes into.
    /// </summary>
    public class WizardArguments
    {
        public readonly IProjectWizardHost Host;

        public WizardArguments(IProjectWizardHost host)
        {
            Host = host;
        }

        /// <summary>
        /// Creates the project in the folder (created when missing) and returns it for filling.
        /// </summary>
        public SetupProjectEntry SetupProjectAndPseudofolders(string projectDirectory, string projectName)
        {
            Directory.CreateDirectory(projectDirectory);
            var project = Host.CreateProject(projectDirectory, projectName);
            return new SetupProjectEntry(project.VCProject, project);
        }
    }

    /// <summary>
    /// A project being created: the Visual Studio project and the package's wrapper of it.
    /// </summary>
    public class SetupProjectEntry
    {
        public readonly IVCProject VcProject;
        public readonly IGeneratedProject GeneratedProject;

        public SetupProjectEntry(IVCProject vcProject, IGeneratedProject generatedProject)
        {
            VcProject = vcProject;
            GeneratedProject = generatedProject;
        }

        public string ProjectFileName => VcProject.FullPath;

        /// <summary>
        /// Adds the files to the project's source and header folders, relative to the project's folder. With
        /// createSubdirs each subfolder gets a folder of the same name; with useVirtualFolders all of them go under
        /// the project's root instead of Source Files and Header Files.
        /// </summary>
        public void AddSourceFiles(VirtualDirRecord files, bool createSubdirs, bool useVirtualFolders)
        {
            if (files == null)
                return;
            string projectDir = Path.GetDirectoryName(ProjectFileName);
            IProjectFolder sources = useVirtualFolders ? VcProject.RootPseudofolder : VcProject.SourceFilesFolder;
            IProjectFolder headers = useVirtualFolders ? VcProject.RootPseudofolder : VcProject.HeaderFilesFolder;
            AddFolderContent(files, sources, headers, createSubdirs, projectDir);
        }

        static void AddFolderContent(VirtualDirRecord files, IProjectFolder sources, IProjectFolder headers, bool createSubdirs, string projectDir)
        {
            foreach (var f in files.SourceFiles)
                sources.AddFile(FileInfoHelper.CreatePseudoRelativeName(projectDir, f.FSPath, false));
            foreach (var f in files.HeaderFiles)
                headers.AddFile(FileInfoHelper.CreatePseudoRelativeName(projectDir, f.FSPath, false));
            foreach (var d in files.Subdirs)
            {
                var subSources = createSubdirs ? sources.AddFolder(d.ShortName, null) : sources;
                var subHeaders = createSubdirs ? (headers == sources ? subSources : headers.AddFolder(d.ShortName, null)) : headers;
                AddFolderContent(d, subSources, subHeaders, createSubdirs, projectDir);
            }
        }
    }

    public static class FileInfoHelper
    {
        /// <summary>
        /// The path relative to the folder, going up with ".." when it is outside it ("..\lib\a.c"); a path on
        /// another drive stays absolute. keepAbsoluteOutsideBase keeps every path outside the folder absolute.
        /// </summary>
        public static string CreatePseudoRelativeName(string baseDir, string path, bool keepAbsoluteOutsideBase)
        {
            string fullBase = Path.GetFullPath(baseDir).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            if (fullPath.StartsWith(fullBase, StringComparison.InvariantCultureIgnoreCase))
                return fullPath.Substring(fullBase.Length);
            if (keepAbsoluteOutsideBase || Path.GetPathRoot(fullPath) != Path.GetPathRoot(fullBase))
                return fullPath;
            var relative = new Uri(fullBase).MakeRelativeUri(new Uri(fullPath));
            return Uri.UnescapeDataString(relative.ToString()).Replace('/', Path.DirectorySeparatorChar);
        }
    }

    /// <summary>
    /// Base of the package's new-project wizards: the wizard asks the user (CreateProject), then fills the
    /// project's configurations: a settings file per configuration and the commands that build it with ObraVik.
    /// </summary>
    public abstract class ProjectWizardImpl : ProjectCreator
    {
        public override IVCProject AddProject(IProjectWizardHost host, string path, string name)
        {
            return CreateProject(new WizardArguments(host), path, name);
        }

        public abstract IVCProject CreateProject(WizardArguments wizardArguments, string projectDirectory, string projectName);

        /// <summary>
        /// The flags of Debug configurations: debug information, no optimization.
        /// </summary>
        protected virtual ToolFlags DebugToolFlags => new ToolFlags { CFLAGS = "-ggdb -O0", CXXFLAGS = "-ggdb -O0", PreprocessorMacros = new[] { "DEBUG=1" } };

        /// <summary>
        /// The flags of Release configurations: optimized, with debug information.
        /// </summary>
        protected virtual ToolFlags ReleaseToolFlags => new ToolFlags { CFLAGS = "-ggdb -O3", CXXFLAGS = "-ggdb -O3", PreprocessorMacros = new[] { "NDEBUG=1", "RELEASE=1" } };

        public static bool IsDebugConfiguration(IVCConfiguration configuration)
        {
            return configuration.Name.IndexOf("Debug", StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// The settings file of a configuration: the project's name and the configuration's, beside the project.
        /// </summary>
        public static string SettingsFilePath(string projectDirectory, string projectName, IVCConfiguration configuration)
        {
            return Path.Combine(projectDirectory, string.Format("{0}-{1}.vgdbsettings", projectName, configuration.Name));
        }

        /// <summary>
        /// Makes every configuration of the project a Makefile configuration built by ObraVik: the settings that
        /// setupConfiguration returns (given the configuration, whether it is a debug one, and its flags file) are
        /// saved to the configuration's settings file, and its flags file beside it when a generated makefile uses one.
        /// </summary>
        protected void SetupMakefileProject(SetupProjectEntry proj, Func<IVCConfiguration, bool, ProjectFlagsFile, ObraVikProjectSettings2> setupConfiguration, string projectDirectory, string projectName, ToolchainIntelliSenseSetup intelliSense)
        {
            foreach (var cfg in proj.VcProject.Configurations)
            {
                IVCConfiguration config = (cfg as IMakeConfiguration) ?? cfg.ConvertToMakefileConfiguration();
                var flags = new ProjectFlagsFile(config.Name);
                var settings = setupConfiguration(config, IsDebugConfiguration(config), flags);
                if (settings == null)
                    continue;
                settings.SaveAsOrThrow(SettingsFilePath(projectDirectory, projectName, config));
                if (flags.IsUsed)
                    flags.Save(projectDirectory, config);
                SetupProjectSettings(proj, config, settings);
                var make = config as IMakeConfiguration;
                if (make != null && intelliSense != null)
                {
                    make.IncludePaths = intelliSense.IncludePath(flags.extraFlags.RawIncludeDirs.Where(d => !d.Contains("$(")).Select(d => Path.Combine(projectDirectory, d)).Concat(flags.extraProperties));
                    make.PreprocessorDefinitions = intelliSense.PreprocessorDefinitions(flags.extraFlags.PreprocessorMacros);
                    make.ForcedIncludes = string.Join(";", intelliSense.ForcedIncludes);
                }
            }
        }

        /// <summary>
        /// Makes every configuration of the project an MSBuild configuration built by ObraVik's GCC targets: the
        /// toolchain, flags, kind of output and language standards of the setup, then the settings that
        /// setupConfiguration returns, saved to the configuration's settings file. saveProject saves the project.
        /// </summary>
        protected void SetupMSBuildProject(SetupProjectEntry proj, Func<IVCConfiguration, bool, ObraVikProjectSettings2> setupConfiguration, WizardArguments wizardArguments, MSBuildSetupParams setup, bool saveProject)
        {
            string projectDirectory = Path.GetDirectoryName(proj.ProjectFileName);
            string projectName = Path.GetFileNameWithoutExtension(proj.ProjectFileName);
            foreach (var cfg in proj.VcProject.Configurations)
            {
                var config = cfg.ConvertToMSBuildConfiguration();
                bool isDebug = IsDebugConfiguration(config);
                config.SetBasicSettings(isDebug);
                var flags = (setup.setupData?.Flags?.GetFlags(isDebug) ?? new ToolFlags()).Merge(setup.setupData?.EndFlags?.Flags);
                config.IncludeDirectories = string.Join(";", LoadedBSP.Combine(flags.IncludeDirectories, setup.additionalIncludes) ?? new string[0]);
                config.PreprocessorMacros = string.Join(";", LoadedBSP.Combine(flags.PreprocessorMacros, setup.additionalMacros) ?? new string[0]);
                config.AdditionalDependencies = string.Join(";", flags.AdditionalLibraries ?? new string[0]);
                if (!string.IsNullOrEmpty(setup.projectType))
                    config.SetCustomPropertyValue("ConfigurationGeneral", "ConfigurationType", setup.projectType);
                if (setup.cStandard != null)
                    config.SetCustomPropertyValue("GCC", "CLanguageStandard", setup.cStandard);
                if (setup.cxxStandard != null)
                    config.SetCustomPropertyValue("GCC", "CPPLanguageStandard", setup.cxxStandard);
                if (setup.setupData?.Toolchain?.GCC != null)
                    config.SetCustomPropertyValue("ConfigurationGeneral", "ToolchainBinDir", Path.GetDirectoryName(setup.setupData.Toolchain.GCC));
                setup.templateSetup?.Apply(config);
                var settings = setupConfiguration(config, isDebug);
                if (settings != null)
                {
                    settings.SaveAsOrThrow(SettingsFilePath(projectDirectory, projectName, config));
                    SetupProjectSettings(proj, config, settings);
                }
            }
            if (saveProject)
                proj.GeneratedProject?.Save();
        }

        /// <summary>
        /// Adds the files of a template's folders to the project's folder, each subfolder as a folder of its own.
        /// </summary>
        protected static void PopulateWithPseudoFolders(IProjectFolder folder, VirtualSourceDir dir)
        {
            if (dir == null)
                return;
            foreach (var file in dir.Files ?? new string[0])
                folder.AddFile(file);
            foreach (var sub in dir.Subdirs ?? new VirtualSourceDir[0])
                PopulateWithPseudoFolders(folder.AddFolder(sub.Name, null), sub);
        }

        /// <summary>
        /// Takes the build settings that a user's template carries for its build system (CMake, qmake).
        /// </summary>
        protected static void SetupFilesFromTemplateProjects(ObraVikProjectSettings2 settings, ObraVik.Backend.UserProjectTemplate.EmbeddedUserProjectTemplate template)
        {
            if (template.BuildSettings is ObraVik.Backend.UserProjectTemplate.CMakeBuildSettingsTemplate cmake && cmake.BuildSettings != null)
                settings.Build = cmake.BuildSettings;
            else if (template.BuildSettings is ObraVik.Backend.UserProjectTemplate.QMakeBuildSettingsTemplate qmake && qmake.BuildSettings != null)
                settings.Build = qmake.BuildSettings;
        }

        /// <summary>
        /// Points a configuration's build, rebuild and clean commands at ObraVik with the configuration's settings
        /// file, and its program at the settings' target.
        /// </summary>
        protected virtual void SetupProjectSettings(SetupProjectEntry proj, IVCConfiguration config, ObraVikProjectSettings2 services)
        {
            var make = config as IMakeConfiguration;
            if (make == null)
                return;
            ConfigurationSelections.StoreBuildConfiguration(proj.VcProject, make);
            string target = (services.Build as BasicCustomBuildSubsystemSettings)?.AbsoluteTargetPath;
            if (target != null)
                make.MainExecutable = target.Replace("$(BuildDir)/", "").Replace("$(ConfigurationName)", config.Name);
        }

        /// <summary>
        /// Writes a file that ships with ObraVik (in its ProjectTemplates folder) into the project, replacing
        /// $$PROJECTNAMEBASE$$ with the file's own name.
        /// </summary>
        protected static void WriteResourceFile(string resourceName, string targetPath)
        {
            string text = File.ReadAllText(Path.Combine(ProjectTemplateCatalog.TemplateDirectory, resourceName));
            File.WriteAllText(targetPath, text.Replace("$$PROJECTNAMEBASE$$", Path.GetFileNameWithoutExtension(targetPath)));
        }
    }
}
