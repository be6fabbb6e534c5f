/*
 * Exposes the compiler, linker and debugger settings of a regular, non-makefile VC configuration
 * as string and flag properties. The constructor looks up the compiler and linker tools by name
 * once. Every property then reads or writes those tools directly, so each change goes straight
 * into the project model.
 */
using VSVersionAdapter;
using Microsoft.VisualStudio.VCProjectEngine;

namespace VSVersionAdapter2012
{
    class MSBuildConfigurationWrapper : VCConfigurationWrapperBase,IMSBuildConfiguration
    {
        public MSBuildConfigurationWrapper(VCConfiguration cfg)
            : base(cfg)
        {
            _Compiler = (VCCLCompilerTool)(cfg.Tools as IVCCollection).Item("VCCLCompilerTool");
            _Linker = (VCLinkerTool)(cfg.Tools as IVCCollection).Item("VCLinkerTool");
            _DebugSettings = (VCDebugSettings)cfg.DebugSettings;
        }

        /// <summary>
        /// This is already an MSBuild wrapper, so unlike the base version it does not reset the
        /// configuration type.
        /// </summary>
        public override IMSBuildConfiguration ConvertToMSBuildConfiguration()
        {
            return this;
        }

        public string IncludeDirectories
        {
            get { return _Compiler.AdditionalIncludeDirectories; }
            set { _Compiler.AdditionalIncludeDirectories = value; }
        }

        public string PreprocessorMacros
        {
            get { return _Compiler.PreprocessorDefinitions; }
            set { _Compiler.PreprocessorDefinitions = value; }
        }

        public string AdditionalDependencies
        {
            get { return _Linker.AdditionalDependencies; }
            set { _Linker.AdditionalDependencies = value; }
        }

        public string AdditionalLibraryDirectories
        {
            get { return _Linker.AdditionalLibraryDirectories; }
            set { _Linker.AdditionalLibraryDirectories = value; }
        }

        /// <summary>
        /// The linker always emits debug information. A Debug build gets edit-and-continue symbols
        /// with optimization off, and any other build gets plain debug symbols with full
        /// optimization.
        /// </summary>
        public void SetBasicSettings(bool isDebug)
        {
            _Linker.GenerateDebugInformation = true;
            _Compiler.DebugInformationFormat = isDebug ? debugOption.debugEditAndContinue : debugOption.debugEnabled;
            _Compiler.Optimization = isDebug ? optimizeOption.optimizeDisabled : optimizeOption.optimizeFull;
        }

        public string DebugDirectory
        {
            get { return _DebugSettings.WorkingDirectory; }
            set { _DebugSettings.WorkingDirectory = value; }
        }

        private VCCLCompilerTool _Compiler;
        private VCLinkerTool _Linker;
        private VCDebugSettings _DebugSettings;
    }
}
