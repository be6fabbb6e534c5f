using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObraVik.BuildSystem.VC;
using ObraVik.MSBuild;
using ObraVik.VSSpecific;
using ObraVik.Backend.Subsystems.Build;
using ObraVik.Backend.Subsystems.Project;
using ObraVikProjectHelpers;
using VSVersionAdapter;
using ZalmeZa.Commands;

namespace ObraVik
{
    /// <summary>
    /// The project that the property pages edit: the settings of one configuration (EngineSettings, with the file
    /// they were loaded from), the Visual Studio configuration when there is one, and what the pages derive from
    /// them (paths, variables, the build machine, the built program).
    /// </summary>
    public class ProjectContext
    {
        public readonly ObraVikProjectSettings2 EngineSettings;
        public readonly IVCConfiguration2 CurrentConfiguration;

        /// <summary>
        /// The subsystems that the project's sessions use. Unless the window sets others, they are the project,
        /// build and debug settings themselves.
        /// </summary>
        public List<object> Subsystems;

        public ProjectContext(ObraVikProjectSettings2 engineSettings, IVCConfiguration2 currentConfiguration)
        {
            EngineSettings = engineSettings;
            CurrentConfiguration = currentConfiguration;
            Subsystems = new List<object> { engineSettings?.Project, engineSettings?.Build, engineSettings?.Debug };
            Subsystems.RemoveAll(s => s == null);
            BSP = new BuildHelper.VariableExpander(ProjectDirectory == null ? new Dictionary<string, string>() : BuildHelper.ProjectVariables(engineSettings.SavedFileName, engineSettings, new Dictionary<string, string>()));
        }

        string ProjectDirectory => EngineSettings?.SavedFileName == null ? null : Path.GetDirectoryName(Path.GetFullPath(EngineSettings.SavedFileName));

        public T GetSubsystem<T>() where T : class
        {
            return Subsystems.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Expands the project's $(Name) variables (ProjectDir, SourceDir, ConfigurationName, the user's variables).
        /// </summary>
        public readonly BSPEngine.IVarStringExpander BSP;

        /// <summary>
        /// The folder that relative include directories are relative to: the project's.
        /// </summary>
        public string BSPPath => ProjectDirectory;

        /// <summary>
        /// The machine that builds the project; null when it is built here.
        /// </summary>
        public RemoteHostSettings RemoteMachineName => (EngineSettings?.Project as LinuxProjectSubsystemSettings)?.BuildHost;

        /// <summary>
        /// How the build machine's paths map to local ones; EnsureIncludeDirectoriesIsLoaded reads it.
        /// </summary>
        public SourceDirMapping IncludeDirectories { get; private set; }

        public void EnsureIncludeDirectoriesIsLoaded()
        {
            if (IncludeDirectories == null)
                IncludeDirectories = EngineSettings?.Project?.CustomSourceDirectories ?? new SourceDirMapping();
        }

        /// <summary>
        /// The program the project builds: the configuration's $(TargetPath), else the target of its build settings.
        /// </summary>
        public string OutputELFPath
        {
            get
            {
                if (CurrentConfiguration != null)
                    return CurrentConfiguration.ExpandMacros("$(TargetPath)");
                string target = (EngineSettings?.Build as BasicCustomBuildSubsystemSettings)?.AbsoluteTargetPath;
                if (target == null)
                    return null;
                return Path.Combine(ProjectDirectory ?? "", BSP.ExpandString(target.Replace("$(BuildDir)", "$(SourceDir)")));
            }
        }

        public class StackUsageFiles
        {
            public string StackUsageDirectoryPath;
            /// <summary>
            /// No .su file is there: the sources were not compiled with -fstack-usage.
            /// </summary>
            public bool Missing;
        }

        /// <summary>
        /// The stack usage files that GCC writes beside the object files ($(IntDir)).
        /// </summary>
        public StackUsageFiles FindStackUsageFiles()
        {
            string dir = CurrentConfiguration?.ExpandMacros("$(IntDir)") ?? "";
            dir = Path.Combine(ProjectDirectory ?? "", dir);
            bool missing = !Directory.Exists(dir) || Directory.GetFiles(dir, "*.su", SearchOption.AllDirectories).Length == 0;
            return new StackUsageFiles { StackUsageDirectoryPath = dir, Missing = missing };
        }

        /// <summary>
        /// The compiler and linker options that the applied customizations need.
        /// </summary>
        public readonly BSPEngine.ToolFlags Customizations = new BSPEngine.ToolFlags();

        /// <summary>
        /// Adds the options that a feature of the dynamic analysis needs: relocation records in the linked program
        /// (LinkerSettings), stack usage files of the compiled C and C++ sources (InstrumentedFuncts).
        /// </summary>
        public void ApplyCustomization(BuildCustomizationStage stage)
        {
            switch (stage)
            {
                case BuildCustomizationStage.LinkerSettings:
                    Customizations.LDFLAGS = AddOption(Customizations.LDFLAGS, "-Wl,--emit-relocs");
                    break;
                case BuildCustomizationStage.InstrumentedFuncts:
                    Customizations.CFLAGS = AddOption(Customizations.CFLAGS, "-fstack-usage");
                    break;
            }
        }

        static string AddOption(string options, string option)
        {
            if (options != null && options.Split(' ').Contains(option))
                return options;
            return BSPEngine.LoadedBSP.Combine(options, option, " ");
        }

        /// <summary>
        /// Writes the customizations that the project's configurations lack into them: the configuration given, or
        /// those of the project with the edited configuration's name. Returns the number of options changed.
        /// </summary>
        public int DifferenceFrom(IVCProject2 project, IVCConfiguration configuration)
        {
            int changed = 0;
            var configurations = configuration != null ? new[] { configuration } : project.Configurations.Where(c => CurrentConfiguration == null || c.NameIncludingPlatform == CurrentConfiguration.NameIncludingPlatform);
            foreach (var cfg in configurations)
            {
                changed += MergeOption(cfg, "ClCompile", Customizations.CFLAGS);
                changed += MergeOption(cfg, "Link", Customizations.LDFLAGS);
            }
            return changed;
        }

        static int MergeOption(IVCConfiguration cfg, string rule, string options)
        {
            if (string.IsNullOrEmpty(options))
                return 0;
            string value = cfg.GetCustomPropertyValue(rule, "AdditionalOptions", false), merged = value;
            foreach (var option in options.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                merged = AddOption(merged, option);
            if (merged == value)
                return 0;
            cfg.SetCustomPropertyValue(rule, "AdditionalOptions", merged);
            return 1;
        }
    }
}
