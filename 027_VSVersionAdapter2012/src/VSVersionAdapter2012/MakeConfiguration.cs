/*
 * Exposes the NMake tool settings of a makefile configuration: the build, rebuild and clean
 * command lines, the output file, include paths, forced includes and preprocessor definitions.
 * Every setter turns null into an empty string before writing to the tool. The second constructor
 * copies settings from another makefile configuration, so a new configuration can start as a copy
 * of an existing one.
 */
using VSVersionAdapter;
using Microsoft.VisualStudio.VCProjectEngine;

namespace VSVersionAdapter2012
{
    class MakeConfiguration : VCConfigurationWrapperBase, IMakeConfiguration
    {
        public MakeConfiguration(VCConfiguration cfg)
            : base(cfg)
        {
            _Tool = (VCNMakeTool)(cfg.Tools as IVCCollection).Item("VCNMakeTool");
        }

        public MakeConfiguration(VCConfiguration cfg, IMakeConfiguration baseConfig)
            : this(cfg)
        {
            // Six settings are copied, and ForcedIncludes is not among them. A null baseConfig
            // leaves the tool's defaults in place.
            if (baseConfig != null)
            {
                BuildCommand = baseConfig.BuildCommand;
                RebuildCommandLine = baseConfig.RebuildCommandLine;
                CleanCommand = baseConfig.CleanCommand;
                MainExecutable = baseConfig.MainExecutable;
                IncludePaths = baseConfig.IncludePaths;
                PreprocessorDefinitions = baseConfig.PreprocessorDefinitions;
            }
        }

        /// <summary>
        /// This is already a makefile wrapper, so the base class's type change and rewrapping are
        /// skipped.
        /// </summary>
        public override IMakeConfiguration ConvertToMakefileConfiguration()
        {
            return this;
        }

        public string BuildCommand
        {
            get { return _Tool.BuildCommandLine; }
            set { if (value == null) value = ""; _Tool.BuildCommandLine = value; }
        }

        public string CleanCommand
        {
            get { return _Tool.CleanCommandLine; }
            set { if (value == null) value = ""; _Tool.CleanCommandLine = value; }
        }

        public string MainExecutable
        {
            get { return _Tool.Output; }
            set { if (value == null) value = ""; _Tool.Output = value; }
        }

        public string RebuildCommandLine
        {
            get { return _Tool.ReBuildCommandLine; }
            set { if (value == null) value = ""; _Tool.ReBuildCommandLine = value; }
        }

        public string IncludePaths
        {
            // This is the only getter that guards against a missing NMake tool; it returns an
            // empty string in that case.
            get { if (_Tool != null) return _Tool.IncludeSearchPath; else return ""; }
            set { if (value == null) value = ""; _Tool.IncludeSearchPath = value; }
        }

        public string ForcedIncludes
        {
            get { return _Tool.ForcedIncludes; }
            set { if (value == null) value = ""; _Tool.ForcedIncludes = value; }
        }

        public string PreprocessorDefinitions
        {
            get { return _Tool.PreprocessorDefinitions; }
            set { if (value == null) value = ""; _Tool.PreprocessorDefinitions = value; }
        }

        VCNMakeTool _Tool;
    }
}
