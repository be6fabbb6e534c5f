/*
 * Runs the new-embedded-project wizard and turns its answers into a configured project.
 * CreateProject checks the edition and shows the dialog built by CreateWizard, whose page handlers
 * copy each page's choices into one shared EmbeddedWizardState; when the wizard finishes,
 * GenerateCompletion installs any missing test-framework packages and computes variables, include
 * directories and macros. SetupProject then writes the embedded profile, adds sources (imported,
 * from a sample, from a template or a generated main file) through SetupSourceFilesAndBuildSystem,
 * and configures MSBuild or Makefile configurations, each through SetupProjectConfig. The
 * m_WasMbedDetected field, set during SetupProject, makes the SetupProjectSettings override run
 * flag autodetection for each Makefile configuration.
 */
using BSPEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ObraVik;
using ObraVik.Properties;
using ObraVik.TestEngine;
using ObraVik.Wizard.Linux;
using ObraVik.Wizard.Windows;
using ObraVikProjectHelpers;
using ObraVik.Wizard.Toolchains;
using ObraVik.Wizard.Toolchains.Installation;

namespace ObraVik.Wizard.Embedded
{
    /// <summary>
    /// COM exposes the class under this fixed GUID, so changing it stops any existing registration
    /// from resolving to this type.
    /// </summary>
    [ComVisible(true), Guid("42FCD847-A4F3-4E6F-AF81-22508CE5A751")]
    public class EmbeddedProjectWizardImpl : ProjectWizardImpl
    {
        /// <summary>
        /// Set by SetupProject when the generated profile and the chosen template share the BSP ID
        /// compared there; SetupProjectSettings reads it for each configuration.
        /// </summary>
        bool m_WasMbedDetected = false;

        /// <summary>
        /// Both an unsupported edition and a cancelled dialog end in OperationCanceledException, so
        /// the caller handles the two cases the same way; the project itself is only created after
        /// the dialog returns OK.
        /// </summary>
        public override VSVersionAdapter.IVCProject CreateProject(WizardArguments wizardArguments, string projectDirectory, string projectName)
        {            
            if (!EditionFeatures.IsAvailable(EditionFeatures.Feature.EmbeddedProjects))
            {
                SupportClass.ShowBalloonTipInCenterOfScreen("Your edition of ObraVik does not support embedded projects.");
                throw new System.OperationCanceledException();
            }

            EmbeddedWizardState settings = new EmbeddedWizardState();

            var form = CreateWizard(settings, projectName, projectDirectory);
            form.Icon = Resources.hammer;
            form.BannerIcon = Resources.mainIcon;
            // ShowDialog blocks until the wizard closes; by then the PageClosed handlers
            // registered in CreateWizard have filled settings with the user's choices.
            if (form.ShowDialog() != DialogResult.OK)
            {
                ProductUsageCollection.LogUsage("ecancel");
                throw new System.OperationCanceledException();
            }
            ProductUsageCollection.LogUsage("cembedded");

            // CreateWizard seeds VSProjectDirectory with projectDirectory, so this keeps the
            // passed path unless the state holds a different one; the null check keeps the
            // argument if the state value was cleared.
            if(settings.VSProjectDirectory != null)
                projectDirectory = settings.VSProjectDirectory;

            // The project and its pseudofolders must exist before SetupProject adds files and
            // configurations to it.
            var proj = wizardArguments.SetupProjectAndPseudofolders(projectDirectory, projectName);

            SetupProject(settings, proj, projectDirectory, projectName, wizardArguments);

            return proj.VcProject;
        }

        /// <summary>
        /// Maps a compiler-style standard name to its MSBuild option by matching "-std=" plus the
        /// name against every known language entry; for example "c11" matches the entry whose
        /// CompilerOption is "-std=c11". Returns null when nothing matches, which includes a null
        /// argument, since that yields just "-std=".
        /// </summary>
        static string GetMSBuildExtraFlag(string compilerOption)
        {
            foreach (var lang in CLanguageStandardList.AllLanguages)
                if(lang.CompilerOption == "-std=" + compilerOption)
                    return lang.MSBuildOption;

            return null;
        }

        /// <summary>
        /// Steps run in a fixed order: pick the frameworks and their parameters, add the test
        /// framework's needs, write the embedded profile, extend the completion variables, add
        /// sources and choose a build system, configure every configuration, and finally let the
        /// embedded build system update the project from the first configuration's settings.
        /// </summary>
        void SetupProject(EmbeddedWizardState state, SetupProjectEntry proj, string path, string projectName, WizardArguments wizardArguments)
        {
            List<PreprocessorMacro> projectMacros = new List<PreprocessorMacro>();
            string[] requiredFrameworks = null;
            Dictionary<string, string> frameworkParameters = null;

            // A CMake import gets an empty framework list, a selected sample takes priority over a
            // template, and with neither both values stay null.
            if (state.ProjectType == EmbeddedProjectType.ImportCMake)
            {
                requiredFrameworks = new string[0];
                frameworkParameters = new Dictionary<string, string>();
            }
            else if (state.SelectedSample?.Sample?.Sample != null)
            {
                requiredFrameworks = state.SelectedSample.Sample.Sample.RequiredFrameworks;
                frameworkParameters = state.SelectedSample.FrameworkParameters;
            }
            else if (state.ProjectType == EmbeddedProjectType.FromTemplate && state.ProjectTemplate != null)
            {
                requiredFrameworks = state.ProjectTemplate.Profile.ReferencedFrameworks;
                frameworkParameters = PropertyDictionary.ReadPropertyDictionary(state.ProjectTemplate.Profile.FrameworkProperties);
            }

            TestFrameworkSettings testFrameworkProps = null;
            // The test framework's common and embedded configurable properties are merged into one
            // list whose default values become the test settings stored in the profile.
            if (state.TestFrameworkObject != null)
            {
                var tfd = state.TestFrameworkObject;
                var f = new PropertyList();
                f.Import(tfd?.Common?.ConfigurableProperties);
                f.Import(tfd?.Embedded?.ConfigurableProperties);

                testFrameworkProps = new TestFrameworkSettings() { FrameworkID = state.TestFrameworkObject.ID, Properties = f.GetDefaultPropertyValues() };
                var testFrameworkIDs = tfd.Embedded.RequiredFrameworks?.Select(id => StringHelper.GetPartBefore(id, '@', id)).ToArray();
                // requiredFrameworks may still be null at this point, for example for a new
                // project without a sample or template.
                requiredFrameworks = LoadedBSP.Combine(requiredFrameworks, testFrameworkIDs);
                if (testFrameworkIDs != null)
                {
                    // Created on demand so test-framework defaults can be stored even when no
                    // sample or template supplied parameters.
                    if (frameworkParameters == null)
                        frameworkParameters = new Dictionary<string, string>();

                    // ToDictionary throws ArgumentException if two external frameworks share an
                    // ID.
                    var externalFrameworks = ObraVikGlobals.Instance.BSPManager.LoadCompatibleExternalFrameworks(((LoadedBSP.LoadedMCU)state.MCUSettings.SelectedMCU).BSP.Toolchain)
                        .ToDictionary(x => x.ID, x => x);

                    foreach (var reqfw in testFrameworkIDs)
                    {
                        EmbeddedFramework fw;
                        // Default values overwrite any same-key parameters from the sample or
                        // template; required IDs not found among the external frameworks, or
                        // without configurable properties, add nothing.
                        if (externalFrameworks.TryGetValue(reqfw, out fw) && fw.ConfigurableProperties != null)
                            foreach (var kv in fw.ConfigurableProperties.GetDefaultPropertyValues())
                                frameworkParameters[kv.Key] = kv.Value;
                    }                    
                }
            }


            // The profile combines the chosen MCU with the final framework list, their parameters
            // and the test framework settings.
            var bsp = EmbeddedProfileHelper.Create(state.MCUSettings.SelectedMCU, requiredFrameworks, frameworkParameters, testFrameworkProps);
            // Only when the profile gets the BSP ID compared here and the template was built on
            // that same BSP is the template's BSP subdirectory reused; the flag then makes
            // SetupProjectSettings autodetect flags for each Makefile configuration.
            if (bsp.BspID == "com.obravik.bsp.in-place" && state.ProjectTemplate != null)
            {
                if (state.ProjectTemplate?.Profile?.BspID == bsp.BspID)
                {
                    bsp.BSPSubdirectory = state.ProjectTemplate.Profile.BSPSubdirectory;
                    m_WasMbedDetected = true;
                }
            }

            // The profile is written to the project directory under the file name supplied by the
            // MCU settings.
            XmlTools.SaveObject(bsp, Path.Combine(path, state.MCUSettings.GetEmbeddedProfileFileName()), PropertyEntry.EntryTypes);
            
            // Variables computed by GenerateCompletion when the wizard finished; they are extended
            // below and then used to expand paths and macros for sources and flags.
            var tgtcompleter = state.Completion.Variables;

            if (state.SelectedSample?.Frameworks != null)
            {
                foreach (var framework in state.SelectedSample.Frameworks)
                {
                    if (framework.AdditionalSystemVars != null)
                    {
                        // System variables from later frameworks replace same-named ones from
                        // earlier frameworks.
                        foreach (var sysvar in framework.AdditionalSystemVars)
                            tgtcompleter[sysvar.Key] = sysvar.Value;
                    }
                }
            }

            // The returned generator is null for MSBuild projects and custom builds; when not
            // null, SetupProjectConfig uses it to produce each Makefile configuration's build
            // settings.
            var buildSystem = SetupSourceFilesAndBuildSystem(state, proj, path, projectName, projectMacros, tgtcompleter);

            // Filled by the first SetupProjectConfig call through the ref parameter the lambdas
            // pass on; stays null if no configuration is set up.
            ObraVikProjectSettings2 baseProjectSettings = null;
            
            if (state.UseMSBuild)
            {
                // An empty projectType means an executable; only a new static library starts as
                // "StaticLibrary".
                var toolchain = state.MakeToolchainDefinition();
                MSBuildSetupParams setup = new MSBuildSetupParams()
                {
                    setupData = new BlueprintBasedProjectWizardState.BoardSetupData(toolchain, new ToolchainFlagsProvider(new DefaultFlagsSource()), new EndToolchainFlags(), false),
                    projectType = state.ProjectType == EmbeddedProjectType.NewStaticLibrary ? "StaticLibrary" : ""                    
                };

                // A template with MSBuild build settings decides the project type itself; target
                // types other than the two handled keep the value set above.
                if (state.ProjectType == EmbeddedProjectType.FromTemplate)
                {                    
                    if(state.ProjectTemplate?.BuildSettings is ObraVik.Backend.UserProjectTemplate.MSBuildSettingsTemplate)
                    {
                        switch((state.ProjectTemplate?.BuildSettings as ObraVik.Backend.UserProjectTemplate.MSBuildSettingsTemplate).ProjectType)
                        {
                            case ObraVik.Backend.Subsystems.ProjectTargetType.Executable:
                                setup.projectType = "";
                                break;
                            case ObraVik.Backend.Subsystems.ProjectTargetType.StaticLibrary:
                                setup.projectType = "StaticLibrary";
                                break;
                        }                        
                        setup.templateSetup = new MSBuildProjectSetup((state.ProjectTemplate.BuildSettings as ObraVik.Backend.UserProjectTemplate.MSBuildSettingsTemplate));
                    }
                }                

                // Sample language standards are translated to MSBuild options, which become null
                // when the standard is unknown; include directories and macros are expanded with
                // the completion variables first.
                if (state.ProjectType == EmbeddedProjectType.NewELF || state.ProjectType == EmbeddedProjectType.NewStaticLibrary)
                {
                    if (state.SelectedSample?.Sample?.Sample != null)
                    {
                        setup.cStandard = GetMSBuildExtraFlag(state.SelectedSample.Sample.Sample.CLanguageStandard);
                        setup.cxxStandard = GetMSBuildExtraFlag(state.SelectedSample.Sample.Sample.CPPLanguageStandard);
                        if (state.SelectedSample.Sample.Sample.AdditionalIncludeDirectories != null)
                            setup.additionalIncludes = VariableHelper.ExpandVariables(state.SelectedSample.Sample.Sample.AdditionalIncludeDirectories, tgtcompleter);
                        if (state.SelectedSample.Sample.Sample.PreprocessorMacros != null)
                            setup.additionalMacros = VariableHelper.ExpandVariables(state.SelectedSample.Sample.Sample.PreprocessorMacros, tgtcompleter);
                    }
                }

                // boardSetup is passed as null on this path, so the board flag merging in
                // SetupProjectConfig is skipped for MSBuild projects.
                SetupMSBuildProject(proj,
                    (config, isDebug) => SetupProjectConfig(state, proj.VcProject, config, isDebug, path, projectName, buildSystem, ref baseProjectSettings, null, tgtcompleter),
                    wizardArguments, setup, true);
            }
            else
            {
                // The Makefile path hands each configuration's board setup through to
                // SetupProjectConfig and provides the IntelliSense setup built from the wizard
                // state.
                SetupMakefileProject(proj,
                    (config, isDebug, boardSetup) => SetupProjectConfig(state, proj.VcProject, config, isDebug, path, projectName, buildSystem, ref baseProjectSettings, boardSetup, tgtcompleter),
                    path, projectName, state.BuildIntelliSenseSetup(path));
            }

            // Runs after all configurations exist; the autodetect engine is built from the first
            // configuration's settings, and the project is updated only if its build system is an
            // EmbeddedBuildSystem.
            if (baseProjectSettings != null)
            {
                using (var engine = new ObraVikAutodetectSupport(baseProjectSettings, null, false, null))
                {
                    var embeddedBuildSystem = engine.BuildSystem as EmbeddedBuildSystem;
                    if (embeddedBuildSystem != null)
                        embeddedBuildSystem.UpdateProject(proj, false);
                }
            }
        }

        /// <summary>
        /// After the base setup, Makefile configurations of projects flagged by SetupProject get
        /// their flags file imported from the project's directory, passed through flag
        /// autodetection and saved back for that configuration; other configurations are left as
        /// the base set them.
        /// </summary>
        protected override void SetupProjectSettings(SetupProjectEntry proj, VSVersionAdapter.IVCConfiguration config, ObraVikProjectSettings2 services)
        {
            base.SetupProjectSettings(proj, config, services);

            if(m_WasMbedDetected && config is VSVersionAdapter.IMakeConfiguration)
            {
                using (var engine = new ObraVikAutodetectSupport(services, null, false, null))
                {
                    var tc = ProjectFlagsFile.Import(proj, (config as VSVersionAdapter.IMakeConfiguration), Path.GetDirectoryName(proj.ProjectFileName));
                    List<string> newMacros;
                    engine.AutodetectMbedFlags(tc, out newMacros);
                    tc.Save(Path.GetDirectoryName(proj.ProjectFileName), config);
                }
            }
        }

        /// <summary>
        /// Adds the project's sources and returns the build system generator: a CMakeGenerator for
        /// CMake imports, null for custom-build imports, MSBuild projects of the new, import or
        /// template kinds and custom-build templates, and otherwise a Makefile generator.
        /// </summary>
        BuildSystemGenerator SetupSourceFilesAndBuildSystem(EmbeddedWizardState state, SetupProjectEntry proj, string path, string projectName, List<PreprocessorMacro> projectMacros, Dictionary<string, string> variables)
        {
            if (state.ProjectType == EmbeddedProjectType.ImportWithCustomBuild || state.ProjectType == EmbeddedProjectType.ImportCMake)
            {
                // Imported files are added only when a file list exists and the mode is not
                // DoNotImport; ImportWithSubdirs mirrors the source folders as pseudofolders.
                if (state.AllSourceFiles != null && state.ImportedSourceMode != SourceImportMode.DoNotImport)
                {
                    bool createSubdirs = state.ImportedSourceMode == SourceImportMode.ImportWithSubdirs;
                    proj.AddSourceFiles(state.AllSourceFiles, createSubdirs, false);
                }
                if (state.ProjectType == EmbeddedProjectType.ImportCMake)
                    return new CMakeGenerator(state.ImportSourceDir, state.CMakeImportSettings);
                else
                    return null;
            }

            // For a project named "Blink" the target becomes "Blink.elf", or "Blink.a" for a new
            // static library.
            var noext = Path.GetFileNameWithoutExtension(projectName);
            var ext = state.ProjectType == EmbeddedProjectType.NewStaticLibrary ? ".a" : ".elf";
            var sample = state.SelectedSample;

            // The branches are tried in this order, so an import into a new Makefile comes first,
            // then a selected sample, then a template, and only then a generated main file; a
            // selected sample therefore wins over a template.
            if (state.ProjectType == EmbeddedProjectType.ImportIntoNewMakefile)
            {
                bool createSubdirs = state.ImportedSourceMode == SourceImportMode.ImportWithSubdirs;

                // When copying, the whole source directory is copied into the project directory
                // and the project directory is then scanned, so the added files point at the
                // copies rather than the originals.
                if (state.CopyImportedSources)
                {
                    DirectoryReader.CopyDirectory(state.ImportSourceDir, path, null);
                    proj.AddSourceFiles(ObraVik.Wizard.Pages.SourceTreeScanner.ScanDirectory(path, false, null, null, false), createSubdirs, false);
                }
                else
                    proj.AddSourceFiles(state.AllSourceFiles, createSubdirs, false);
            }
            else if (state.SelectedSample != null)
                SetupSourceFilesFromSample(proj.VcProject, path, sample, !state.GenerateCPPFiles, variables, state.Completion.TestPlatform);
            else if(state.ProjectType == EmbeddedProjectType.FromTemplate && state.ProjectTemplate != null)
            {
                // The template's package contents are extracted into the project directory before
                // its virtual folder tree is mirrored into the project's pseudofolders.
                state.ProjectTemplate?.ExtractPackageContents(path);
                PopulateWithPseudoFolders(proj.VcProject.RootPseudofolder, state.ProjectTemplate.RootVirtualFolder);
            }
            else
            {
                // The generated main file takes the project name and the requested language, for
                // example "Blink.cpp" or "Blink.c", and its content comes from a library or
                // executable resource.
                string srcName = noext;

                if (state.GenerateCPPFiles)
                    srcName += ".cpp";
                else
                    srcName += ".c";

                if (state.ProjectType == EmbeddedProjectType.NewStaticLibrary)
                    WriteResourceFile("main_lib.c", Path.Combine(path, srcName));
                else
                    WriteResourceFile("main_embedded.c", Path.Combine(path, srcName));

                proj.VcProject.SourceFilesFolder.AddFile(srcName);
            }

            // MSBuild projects of these kinds need no generator; other project types fall through
            // to the checks below.
            switch (state.ProjectType)
            {
                case EmbeddedProjectType.NewELF:
                case EmbeddedProjectType.NewStaticLibrary:
                case EmbeddedProjectType.ImportIntoNewMakefile:
                case EmbeddedProjectType.FromTemplate:
                    if (state.UseMSBuild)
                        return null;
                    break;
            }

            // A template with custom build settings brings its own build commands, so no Makefile
            // is generated.
            if (state?.ProjectTemplate?.BuildSettings is ObraVik.Backend.UserProjectTemplate.CustomBuildSettingsTemplate)
                return null;

            // The Makefile generator comes from the service locator and builds a static library or
            // an executable, with optional binary and Intel HEX outputs and multithreaded builds.
            return ServiceLocator.Get<MakefileGenerator>().Create(proj.VcProject, path, noext + ext, state.MCUSettings.SelectedMCU,
                state.ProjectType == EmbeddedProjectType.NewStaticLibrary ? ObraVik.Backend.Subsystems.ProjectTargetType.StaticLibrary : ObraVik.Backend.Subsystems.ProjectTargetType.Executable,
                state.GenerateBin, state.GenerateIntelHex, state.MultiThreadedBuild, "Makefile");
        }

        /// <summary>
        /// Fills the project from a configured sample: marks ignored and binary files by full path,
        /// case-insensitively, copies the sample directory through a SampleCopier, copies test
        /// files, references extra BSP sources and copies any further listed files, placing headers
        /// and sources into their project folders.
        /// </summary>
        internal static void SetupSourceFilesFromSample(VSVersionAdapter.IVCProject vsProject, string path, ConfiguredSample configuredSample, bool copyC, Dictionary<string, string> variables, TestFrameworkDefinition.TestPlatform test)
        {
            Dictionary<string, bool> binaryFiles = new Dictionary<string, bool>(StringComparer.CurrentCultureIgnoreCase);
            Dictionary<string, bool> ignoredFiles = new Dictionary<string, bool>(StringComparer.CurrentCultureIgnoreCase);

            var sample = configuredSample.Sample.Sample;
            SampleCopier copier = null;
            // A copier exists only when the sample has a directory; otherwise the later copier
            // calls do nothing and only test files and additional sources are used.
            if (configuredSample.Sample.Directory != null)
            {                
                if (sample.IgnoredFiles != null)
                {
                    foreach (var s in sample.IgnoredFiles)
                        ignoredFiles[Path.Combine(configuredSample.Sample.Directory, s)] = true;
                }
                if (sample.BinaryFiles != null)
                {
                    foreach (var s in sample.BinaryFiles)
                        binaryFiles[Path.Combine(configuredSample.Sample.Directory, s)] = true;
                }
                // The sample's own sample.xml descriptor is excluded from the copy.
                ignoredFiles[Path.Combine(configuredSample.Sample.Directory, "sample.xml")] = true;
                // The sample directory is expanded with the variables before use, and copyC is
                // true when C++ files were not requested.
                copier = new SampleCopier(variables, configuredSample.Parameters, binaryFiles, ignoredFiles,
                    VariableHelper.ExpandVariables(configuredSample.Sample.Directory, variables), path) { DoCopyC = copyC, doNotUpgradeCtoCppHeaders = configuredSample.Sample.Sample.DoNotUpgradeCToCpp, testType = test, AllFilesCopiedAsIs = configuredSample.Sample.AllFilesCopiedAsIs};
            }

            // Test files come from the related test sample, if it is a TestFrameworkSample;
            // otherwise testFiles is null and this step is skipped.
            string[] testFiles = (configuredSample.Sample.RelatedTestSample as TestFrameworkDefinition.TestFrameworkSample)?.Files;
            if(testFiles != null)
            {
                Dictionary<string, string> localVars = new Dictionary<string, string>();
                // Each test file path is expanded twice: once also given PROJECTNAME as the
                // literal "$$PROJECTNAME$$" to find the source file, and once with the normal
                // variables to form the destination file name.
                localVars["PROJECTNAME"] = "$$PROJECTNAME$$";

                foreach (var f in testFiles)
                {
                    var vfile = VariableHelper.ExpandVariables(f, variables, localVars);
                    var fname = VariableHelper.ExpandVariables(f, variables);
                    var outfile = Path.Combine(path, Path.GetFileName(fname));
                    // File.Copy without overwrite throws IOException if the destination file
                    // already exists.
                    File.Copy(vfile, outfile);
                    vsProject.SourceFilesFolder.AddFile(Path.GetFileName(fname));
                }
            }

            // Samples marked NoImplicitCopy skip the directory copy; otherwise sources and headers
            // go into their respective project folders.
            if (!configuredSample.Sample.NoImplicitCopy)
                copier?.CopyDir(vsProject.SourceFilesFolder, vsProject.HeaderFilesFolder, "");

            // Pseudofolder cleanup runs only when a test platform was chosen.
            if (test != null)
                copier?.CleanupPseudofolders();

            // These BSP sources are only added to the project tree by reference through
            // CopyAdditionalSources; no files are copied.
            if(sample.AdditionalSourcesFromBSP != null)
                CopyAdditionalSources(sample.AdditionalSourcesFromBSP, vsProject.SourceFilesFolder, variables, path);

            if (sample.AdditionalSourcesToCopy != null)
            {
                foreach (var srcFile in sample.AdditionalSourcesToCopy)
                {
                    string sourcePath = VariableHelper.ExpandVariables(srcFile.SourcePath, variables);
                    // The target name falls back to the source file name, and both are expanded;
                    // target names with subdirectories work because the directory is created
                    // first, and an existing target is overwritten.
                    string targetPath = Path.Combine(path, VariableHelper.ExpandVariables((srcFile.TargetFileName ?? Path.GetFileName(sourcePath)), variables));
                    Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                    File.Copy(sourcePath, targetPath, true);
                    if (!srcFile.DoNotAddToSolutionExplorer)
                    {
                        // The extension is lowered, so "Config.HPP" also lands in the header
                        // folder; every other extension goes to the source folder.
                        var extension = Path.GetExtension(targetPath).ToLower();
                        if (extension == ".h" || extension == ".hpp")
                            vsProject.HeaderFilesFolder.AddFile(FileInfoHelper.CreatePseudoRelativeName(path, targetPath, false));
                        else
                            vsProject.SourceFilesFolder.AddFile(FileInfoHelper.CreatePseudoRelativeName(path, targetPath, false));
                    }
                }
            }
        }

        /// <summary>
        /// Recursively mirrors a virtual source tree: each directory becomes a subfolder under the
        /// parent folder, named "Shared sources" when it has no name, and each expanded file path
        /// is added relative to the given project directory.
        /// </summary>
        static void CopyAdditionalSources(VirtualSourceDir dir, VSVersionAdapter.IProjectFolder folder, Dictionary<string, string> variables, string directory)
        {
            var dstFolder = folder.AddFolder(dir.Name == null ? "Shared sources" : dir.Name, null);
            if (dir.Files != null)
            {
                foreach (var f in dir.Files)
                {
                    var path = VariableHelper.ExpandVariables(f, variables);
                    dstFolder.AddFile(FileInfoHelper.CreatePseudoRelativeName(directory, path, false));
                }
            }

            if (dir.Subdirs != null)
            {
                foreach (var d in dir.Subdirs)
                    CopyAdditionalSources(d, dstFolder, variables, directory);
            }
        }

        /// <summary>
        /// Builds one configuration's settings from the wizard state. With an external build
        /// generator it also merges MCU flags with the debug or release flags plus sample
        /// standards, includes and macros, and generates the build settings; board setup flags
        /// receive the completion macros and include directories, and the first settings produced
        /// are kept in baseSettings.
        /// </summary>
        ObraVikProjectSettings2 SetupProjectConfig(EmbeddedWizardState state, VSVersionAdapter.IVCProject vsProject, VSVersionAdapter.IVCConfiguration vsConfig,
            bool isDebug, string projectDir, string projectName, BuildSystemGenerator makefileSettings, ref ObraVikProjectSettings2 baseSettings, ProjectFlagsFile boardSetup,
            Dictionary<string, string> tcVars)
        {          
            ObraVikProjectSettings2 settings = state.GenerateProjectSettings(vsConfig, isDebug, projectDir, projectName);

            if (makefileSettings != null)
            {
                // Generators produce Makefile-style build settings, so any other configuration
                // kind is rejected with an exception.
                if (!(vsConfig is VSVersionAdapter.IMakeConfiguration))
                    throw new Exception("External build systems can only be used with Makefile configurations");

                ToolFlags mergedFlags;
                if (isDebug)
                    mergedFlags = state.MCUSettings.ToolFlags.Merge(DebugToolFlags);
                else
                    mergedFlags = state.MCUSettings.ToolFlags.Merge(ReleaseToolFlags);

                var sampleSettings = state.SelectedSample?.Sample?.Sample;
                if(sampleSettings != null)
                {
                    // A sample standard such as "gnu11" appends " -std=gnu11" to CFLAGS; the C++
                    // standard goes to CXXFLAGS the same way.
                    if (sampleSettings.CLanguageStandard != null)
                        mergedFlags.CFLAGS += " -std=" + sampleSettings.CLanguageStandard;
                    if (sampleSettings.CPPLanguageStandard != null)
                        mergedFlags.CXXFLAGS += " -std=" + sampleSettings.CPPLanguageStandard;
                    if (sampleSettings.AdditionalIncludeDirectories != null)                        
                        mergedFlags.IncludeDirectories = LoadedBSP.Combine(mergedFlags.IncludeDirectories, VariableHelper.ExpandVariables(sampleSettings.AdditionalIncludeDirectories, tcVars));
                    if (sampleSettings.PreprocessorMacros != null)
                        mergedFlags.PreprocessorMacros = LoadedBSP.Combine(mergedFlags.PreprocessorMacros, VariableHelper.ExpandVariables(sampleSettings.PreprocessorMacros, tcVars));
                }

                // The cast requires the selected MCU to be a LoadedBSP.LoadedMCU, otherwise
                // InvalidCastException is thrown; the toolchain is looked up by the BSP's
                // toolchain.
                var toolchain = new ToolchainListAdapter(ToolchainType.Embedded).FindToolchain(((LoadedBSP.LoadedMCU)state.MCUSettings.SelectedMCU).BSP.Toolchain, false);
                settings.Build = makefileSettings.GenerateBuildSettings(vsProject, (vsConfig as VSVersionAdapter.IMakeConfiguration),
                    isDebug, toolchain, mergedFlags, state.MCUSettings.ToolchainTestResult, false, null, boardSetup, null, null);
            }

            // Only the Makefile path supplies a board setup; completion include directories add
            // their source path as a raw include and their generated directory as an extra
            // property.
            if (boardSetup?.extraFlags != null)
            {
                boardSetup.extraFlags.PreprocessorMacros.AddRange(state.Completion.Macros);
                boardSetup.extraFlags.RawIncludeDirs.AddRange(state.Completion.IncludeDirs.Select(d => d.SourcePath));
                boardSetup.extraProperties.AddRange(state.Completion.IncludeDirs.Select(d => d.GeneratedIncludeDir));
            }

            // Source directory substitutions in the board flags are resolved against the BSP and
            // the project directory; with no board setup, nulls are passed on.
            if (((LoadedBSP.LoadedMCU)state.MCUSettings.SelectedMCU)?.BSP != null)
                BSPSubstitutionHelper.ReplaceSourceDirectorySubstitution(boardSetup?.extraFlags, ((LoadedBSP.LoadedMCU)state.MCUSettings.SelectedMCU).BSP, state.VSProjectDirectory, boardSetup?.extraProperties);

            // Only the first configuration's settings are kept, and SetupProject later uses them
            // to update the project.
            if (baseSettings == null)
                baseSettings = settings;

            // Template files are set up for every configuration, not just the first.
            if(state.ProjectType == EmbeddedProjectType.FromTemplate && state.ProjectTemplate != null)             
                SetupFilesFromTemplateProjects(settings, state.ProjectTemplate);

            return settings;
        }

        /// <summary>
        /// Builds the wizard pages over one shared state: each PageClosed handler writes a page's
        /// choices into it and each PageInitialized handler reads choices from earlier pages, so
        /// pages depend on the order given to the dialog. For example, the custom build page needs
        /// the MCU and the import directory set by the earlier pages.
        /// </summary>
        ObraVikWizardDialog CreateWizard(EmbeddedWizardState state, string name, string path)
        {
            // Later pages and SetupProject read the project directory from the state.
            state.VSProjectDirectory = path;
            EmbeddedWizardSettingsPage settingsPage = new EmbeddedWizardSettingsPage(name);
            // The settings page decides project type, build system, outputs, language, template
            // and test framework, which most later pages and visibility rules depend on.
            settingsPage.PageClosed += page =>
            {
                state.ProjectType = settingsPage.ProjectType;
                state.UseMSBuild = settingsPage.UseMSBuild;
                state.GenerateBin = settingsPage.GenerateBin;
                state.GenerateIntelHex = settingsPage.GenerateIntelHex;
                state.GenerateCPPFiles = settingsPage.GenerateCppFiles;
                state.GenerateIntelHex = settingsPage.GenerateIntelHex;
                state.CopyImportedSources = settingsPage.CopyImportedFiles;
                state.MultiThreadedBuild = settingsPage.MultithreadedBuild;
                state.ProjectTemplate = settingsPage.ProjectTemplate;
                state.TestFrameworkObject = settingsPage.SelectedTestFramework;
            };

            EmbeddedMCUSelectionPage mcuPage = new EmbeddedMCUSelectionPage();
            // The MCU page adapts to the template and the MSBuild choice made on the settings
            // page.
            mcuPage.PageInitialized += page =>
            {
                mcuPage.AutoHandlePageState(state.ProjectTemplate, state.UseMSBuild);
            };

            mcuPage.PageClosed += page =>
            {
                state.MCUSettings = mcuPage.MCUSettings;
            };

            EmbeddedImportSettingsPage importSettingsPage = new EmbeddedImportSettingsPage();

            importSettingsPage.PageClosed += page =>
            {
                state.ImportedSourceMode = importSettingsPage.SourceImportMode;
                state.ImportSourceDir = importSettingsPage.SourceDirectory;
            };

            EmbeddedImportConfiguration customBuildSettingsPage = new EmbeddedImportConfiguration(false);
            // Build and clean commands are autodetected with the selected MCU's toolchain and the
            // import directory from the import page.
            customBuildSettingsPage.PageInitialized += page =>
            {
                customBuildSettingsPage.AutoDetect(
                    new ToolchainListAdapter(ToolchainType.Embedded).FindToolchain(((LoadedBSP.LoadedMCU)state.MCUSettings.SelectedMCU).BSP.Toolchain, false),
                    state.ImportSourceDir);
            };

            customBuildSettingsPage.PageClosed += page =>
            {
                state.ImportBuildCommand = customBuildSettingsPage.BuildCommand;
                state.ImportCleanCommand = customBuildSettingsPage.CleanCommand;
                state.ImportedExecutableToDebug = customBuildSettingsPage.ExecutableToDebug;
                state.BuildDirectory = customBuildSettingsPage.BuildDirectory;
            };

            var sampleSelectionPage = new EmbeddedWizardSamplePage();
            // Samples are offered for the selected BSP and MCU and filtered by the chosen test
            // framework.
            sampleSelectionPage.PageInitialized += page =>
            {
                sampleSelectionPage.AutoHandlePageState(((LoadedBSP.LoadedMCU)state.MCUSettings.SelectedMCU)?.BSP, state.MCUSettings.SelectedMCU, state.TestFrameworkObject);                
            };

            sampleSelectionPage.PageClosed += page =>
            {
                state.SelectedSample = sampleSelectionPage.SelectedSample;
            };

            EmbeddedHardwareSettingsPage hardwareSettings = new EmbeddedHardwareSettingsPage();
            hardwareSettings.PageInitialized += page =>
            {
                hardwareSettings.AutoHandlePageState(state.MCUSettings.SelectedMCU, state.ProjectTemplate);
            };

            hardwareSettings.PageClosed += page =>
            {
                state.SelectedDebugMethod = hardwareSettings.SelectedDebugMethod;
            };

            EmbeddedCMakePage cmakePage = new EmbeddedCMakePage();
            // C library options are detected from the toolchain definition built from the state,
            // and the page is given the chosen MCU.
            cmakePage.PageInitialized += page =>
            {
                cmakePage.DetectClibraryOptionsIfNecessary(state.MakeToolchainDefinition(), state.VSProjectDirectory, null, null, null, null);
                cmakePage.SelectedMCU = state.MCUSettings.SelectedMCU;
            };

            cmakePage.PageClosed += page =>
            {
                state.ImportedSourceMode = cmakePage.SourceImportMode;
                state.ImportSourceDir = cmakePage.SourceDirectory;
                state.CMakeImportSettings = cmakePage.CMakeSettings;
                // A custom toolchain bin directory replaces the tested toolchain directory only
                // when both are present.
                if(state.MCUSettings.ToolchainTestResult != null && cmakePage.CustomToolchainBinDir != null)
                    state.MCUSettings.ToolchainTestResult.m_ToolchainDirOverride = cmakePage.CustomToolchainBinDir;
            };

            EmbeddedProjectConfigureOptionsPage configurePage = new EmbeddedProjectConfigureOptionsPage();
            configurePage.PageClosed += page =>
            {
                // This page and the execute options page both read into the same AdvancedSettings
                // field by reference.
                configurePage.ReadExtraFlagsPage(ref state.AdvancedSettings);
            };

            var executeBuildSettingsPage = new ConfigureCustomExecuteOptionsPage();
            executeBuildSettingsPage.PageClosed += page =>
            {
                executeBuildSettingsPage.ReadExtraFlagsPage(ref state.AdvancedSettings);
            };

            // Pages appear in this order; exceptions raised inside the wizard are shown through
            // the error message handler.
            ObraVikWizardDialog ret = new ObraVikWizardDialog("New Embedded Project", settingsPage, mcuPage, importSettingsPage, customBuildSettingsPage,
                sampleSelectionPage, cmakePage, hardwareSettings, configurePage, executeBuildSettingsPage) { ExceptionHandler = SupportClass.ShowErrorMessage };

            // The completion is computed once, when the wizard finishes, and may download packages
            // before SetupProject runs.
            ret.WizardFinished += (s, e) =>
            {
                state.Completion = GenerateCompletion(state, name);
            };

            // Visibility is recomputed from the live settings page values each time a page is
            // displayed; for example FromTemplate hides both option pages, NewStaticLibrary hides
            // the hardware and execute pages, and only ImportCMake shows the CMake page.
            ret.PageDisplayed += (s, e) =>
            {
                configurePage.Visible = settingsPage.MSBuildSelected && settingsPage.ProjectType != EmbeddedProjectType.FromTemplate;
                executeBuildSettingsPage.Visible = settingsPage.MSBuildSelected && settingsPage.ProjectType != EmbeddedProjectType.NewStaticLibrary && settingsPage.ProjectType != EmbeddedProjectType.FromTemplate;
                importSettingsPage.Visible = settingsPage.ProjectType == EmbeddedProjectType.ImportWithCustomBuild || settingsPage.ProjectType == EmbeddedProjectType.ImportIntoNewMakefile;
                cmakePage.Visible = settingsPage.ProjectType == EmbeddedProjectType.ImportCMake;
                customBuildSettingsPage.Visible = settingsPage.ProjectType == EmbeddedProjectType.ImportWithCustomBuild;
                hardwareSettings.Visible = settingsPage.ProjectType != EmbeddedProjectType.NewStaticLibrary;
                sampleSelectionPage.Visible = settingsPage.DisplaySamples;
            };

            ret.Initialize();
            return ret;
        }

        /// <summary>
        /// Prepares the completion data: resolves a template's test framework, installs missing
        /// required framework packages, collects the sample, template and test frameworks, builds
        /// the variable dictionary and adds include directories and macros from frameworks,
        /// conditional BSP flags and the test platform.
        /// </summary>
        EmbeddedCompletionEntry GenerateCompletion(EmbeddedWizardState state, string projectName)
        {
            if (state.ProjectType == EmbeddedProjectType.FromTemplate)
            {
                // A template's test framework is looked up by ID only if the user picked none; an
                // unknown ID throws.
                if (state.ProjectTemplate?.Profile?.TestFrameworkID != null && state.TestFrameworkObject == null)
                {
                    var testFramework = ObraVikGlobals.MakeTestFrameworkMapAndFlushCaches().FirstOrDefault(kv => kv.Key.ID == state.ProjectTemplate.Profile.TestFrameworkID);
                    if (testFramework.Key == null)
                        throw new Exception("Unknown test framework: " + state.ProjectTemplate.Profile.TestFrameworkID);
                    state.TestFrameworkObject = testFramework.Key;
                }
            }

            // A null count or zero required frameworks skips the installation step.
            int? requiredCount = state.TestFrameworkObject?.Embedded?.RequiredFrameworks?.Length;
            if ((requiredCount ?? 0) > 0)
            {
                var externalFrameworks = ObraVikGlobals.Instance.BSPManager.LoadCompatibleExternalFrameworks(((LoadedBSP.LoadedMCU)state.MCUSettings.SelectedMCU).BSP.Toolchain)
                    .ToDictionary(x => x.ID, x => x);

                bool needNewerVersion = false;
                Dictionary<string, bool> missingFrameworks = new Dictionary<string, bool>();
                foreach (var id in state.TestFrameworkObject.Embedded.RequiredFrameworks)
                {
                    var idAndVersion = StringHelper.SplitAt(id, '@', id, null);
                    EmbeddedFramework framework;
                    // False marks a framework as still needed; an installed framework older than
                    // the requested version is also needed and forces the newer-version catalog
                    // request.
                    if (!externalFrameworks.TryGetValue(idAndVersion.Key, out framework))
                        missingFrameworks[idAndVersion.Key] = false;
                    else if (idAndVersion.Value != null)
                    {
                        if (VersionComparer.Compare(framework.RelatedEFP?.Package?.PackageVersion, idAndVersion.Value) < 0)
                        {
                            missingFrameworks[idAndVersion.Key] = false;
                            needNewerVersion = true;
                        }
                    }
                }

                if (missingFrameworks.Count > 0)
                {
                    // Two passes: the first argument to DownloadCatalog is true on the second pass
                    // or when a newer version is needed.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        var catalog = Backend.DownloadablePackageCatalog.DownloadCatalog(needNewerVersion || pass == 1, false);
                        var packagesToInstall = new Dictionary<Backend.DownloadablePackageCatalog.EFPSummary, bool>();
                        if (catalog?.Packages != null)
                        {
                            foreach (var pkg in catalog.Packages)
                            {
                                var efp = pkg as Backend.DownloadablePackageCatalog.EFPSummary;
                                if (efp?.Frameworks != null)
                                {
                                    foreach (var fw in efp.Frameworks)
                                    {
                                        // The empty-string fallback avoids ContainsKey(null),
                                        // which throws ArgumentNullException on a Dictionary.
                                        if (missingFrameworks.ContainsKey(fw.ID ?? ""))
                                        {
                                            missingFrameworks[fw.ID] = true;
                                            packagesToInstall[efp] = true;
                                        }
                                    }
                                }
                            }
                        }

                        // If any framework is still unfound, the first pass moves on to the second
                        // and the second pass throws naming the first one; if all are found, their
                        // packages are installed and the loop ends after a reload.
                        if (missingFrameworks.Values.Contains(false))
                        {
                            if (pass != 0)
                                throw new Exception("Don't know how to install " + missingFrameworks.FirstOrDefault(kv => !kv.Value).Key);
                        }
                        else
                        {
                            // Installation reports success as a count above zero; zero ends in the
                            // download-failed exception.
                            var jobs = packagesToInstall.Keys.Select(p => p.ToInstallationJob()).ToList();
                            if (PackageInstaller.InstallPackages(jobs, ObraVikGlobals.Instance.Settings.Common.Other.DownloadThreads) > 0)
                            {
                                ObraVikGlobals.Instance.ReloadExternalFrameworks();
                                break;
                            }
                            throw new Exception("Package download failed");
                        }
                    }
                }
            }

            // Frameworks come from the selected sample first, otherwise from the template's
            // referenced frameworks resolved against the MCU.
            IEnumerable<EmbeddedFramework> frameworks = null;
            Dictionary<string, string> frameworkParameters = null;
            EmbeddedBuildSystem.FrameworkResolver resolver = null;

            if (state.SelectedSample?.Frameworks != null)
            {
                frameworks = state.SelectedSample.Frameworks;
                frameworkParameters = state.SelectedSample.FrameworkParameters;
            }
            else if (state.ProjectType == EmbeddedProjectType.FromTemplate && state.ProjectTemplate != null)
            {
                // One resolver is created on first need and shared by the template and test
                // framework steps.
                if (resolver == null)
                    resolver = new EmbeddedBuildSystem.FrameworkResolver(state.MCUSettings.SelectedMCU);
                frameworks = resolver.Resolve(state.ProjectTemplate.Profile.ReferencedFrameworks);
                frameworkParameters = PropertyDictionary.ReadPropertyDictionary(state.ProjectTemplate.Profile.FrameworkProperties);
            }

            if (state.TestFrameworkObject?.Embedded?.RequiredFrameworks != null)
            {
                if (resolver == null)
                    resolver = new EmbeddedBuildSystem.FrameworkResolver(state.MCUSettings.SelectedMCU);
                var testFrameworks = resolver.Resolve(state.TestFrameworkObject.Embedded.RequiredFrameworks.Select(id => StringHelper.GetPartBefore(id, '@', id)));
                // Null collections are skipped and duplicates removed, so a framework needed by
                // both the sample and the test framework contributes flags once.
                frameworks = CollectionHelper.ConcatNonNull(new[] { frameworks, testFrameworks }).Distinct().ToArray();
            }

            EmbeddedCompletionEntry result = new EmbeddedCompletionEntry();
            var mcu = (LoadedBSP.LoadedMCU)state.MCUSettings.SelectedMCU;
            // Variables start from the MCU's build system dictionary, or empty when no MCU is
            // selected.
            Dictionary<string, string> variables = state.MCUSettings.SelectedMCU != null
                ? state.MCUSettings.SelectedMCU.BuildSystemDictionary(ObraVikGlobals.Instance.BSPManager, ObraVikGlobals.Instance.ToolchainManager)
                : new Dictionary<string, string>();

            // For a project named "Blink" both variables become "Blink".
            variables["SYS:PRJWIZARD:PROJECTNAMEBASE"] = projectName;
            variables["PROJECTNAME"] = projectName;
            // The vendor sample path uses forward slashes, so "bsp\samples" becomes "bsp/samples".
            if (mcu?.BSP?.BSP?.VendorSampleDirectoryPath != null)
                variables["SYS:VSAMPLE_DIR"] = Path.Combine(mcu.BSP.Directory, mcu.BSP.BSP.VendorSampleDirectoryPath).Replace('\\', '/');

            result.Variables = variables;
            if (frameworks != null)
            {
                // Each framework's include directories and macros are expanded with the variables
                // and framework parameters.
                foreach (var fw in frameworks)
                    result.AddFlags(fw.AdditionalIncludeDirs, fw.AdditionalPreprocessorMacros, variables, frameworkParameters);

                // Conditional BSP flags are checked only when frameworks exist, each condition
                // being evaluated against the variables, parameters and the framework dictionary.
                if (mcu.BSP.BSP.ConditionalFlags != null)
                {
                    var frameworkDictionary = EmbeddedProfileHelper.MakeFrameworkDictionary(frameworks);
                    foreach (var conditionalFlags in mcu.BSP.BSP.ConditionalFlags)
                    {
                        if (conditionalFlags.FlagCondition.IsTrue(variables, frameworkParameters, frameworkDictionary))
                            result.AddFlags(conditionalFlags.Flags?.IncludeDirectories, conditionalFlags.Flags?.PreprocessorMacros, variables, frameworkParameters);
                    }
                }
            }

            // The test platform, if any, adds its own include directories and macros after the
            // framework flags.
            result.TestPlatform = TestPlatformSelector.Select(state.TestFrameworkObject, ToolchainType.Embedded);
            if (result.TestPlatform != null)
                result.AddFlags(result.TestPlatform.AdditionalIncludeDirs, result.TestPlatform.AdditionalPreprocessorMacros, variables, frameworkParameters);

            return result;
        }
    }
}
