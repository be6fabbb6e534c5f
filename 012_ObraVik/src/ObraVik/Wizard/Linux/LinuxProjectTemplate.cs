using System;
using System.IO;
using System.Linq;
using ObraVik;
using ObraVik.Wizard;
using ObraVik.Wizard.Linux;
using VSVersionAdapter;

/// <summary>
/// The New Linux Project wizard: the user chooses the kind of project, its template and where it is built; the
/// wizard writes the template's sources, the build files (a Makefile, or the template's CMake or qmake file) and
/// a settings file per configuration, and makes the configurations build with ObraVik.
/// </summary>
public class LinuxProjectTemplate : ProjectWizardImpl
{
    public override IVCProject CreateProject(WizardArguments wizardArguments, string projectDirectory, string projectName)
    {
        var state = new LinuxWizardState { VSProjectDirectory = projectDirectory };
        using (var wizard = new LinuxWizardDialog(state, projectName))
            if (wizard.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                throw new OperationCanceledException();

        if (state.VSProjectDirectory != null)
            projectDirectory = state.VSProjectDirectory;
        var proj = wizardArguments.SetupProjectAndPseudofolders(projectDirectory, projectName);
        GenerateProject(state, proj, projectDirectory, projectName);
        return proj.VcProject;
    }

    /// <summary>
    /// Writes the project's files and settings as the wizard's state describes them.
    /// </summary>
    public void GenerateProject(LinuxWizardState state, SetupProjectEntry proj, string projectDirectory, string projectName)
    {
        Directory.CreateDirectory(projectDirectory);
        if (state.Completion == null)
            state.Completion = new LinuxWizardCompletionResult();

        ObraVik.Wizard.Pages.VirtualDirRecord files = null;
        if (state.IsImportedProject)
            files = state.Completion.ImportedSourceFiles;
        else if (state.NewProjectTemplate != null)
            files = ProjectTemplateCatalog.ExtractTemplate(state.NewProjectTemplate, projectDirectory, projectName);
        proj.AddSourceFiles(files, true, false);

        var common = state.GenerateCommonSettings();
        if (common != null)
            BSPEngine.XmlTools.SaveObject(common, Path.Combine(projectDirectory, Path.ChangeExtension(projectName, ".vgdbsettings")));

        bool generatedMakefile = false;
        var helper = state.CreateProjectHelper();
        if (helper != null)
            helper.GenerateBuildFiles(projectDirectory, projectName, state.MakefileTargetType, files == null ? new string[0] : files.AllFiles().Select(f => FileInfoHelper.CreatePseudoRelativeName(projectDirectory, f.FSPath, false)));
        else if (!state.IsImportedProject && !state.UseMSBuild)
        {
            ServiceLocator.Get<MakefileGenerator>().Create(proj.VcProject, projectDirectory, projectName + state.ProjectOutputExtension, null, state.MakefileTargetType, false, false, false, "Makefile");
            generatedMakefile = true;
        }

        SetupMakefileProject(proj, (config, isDebug, flags) =>
        {
            var settings = state.GenerateProjectSettings(proj.VcProject, config, isDebug, projectDirectory, projectName);
            if (generatedMakefile)
                flags.ImportFlags(ConfigurationFlags(state, isDebug), state.TargetSettings.Toolchain, null);
            return settings;
        }, projectDirectory, projectName, new ToolchainIntelliSenseSetup(state.Completion.MappedIncludeDirs, state.Completion.MappedForcedIncludes, state.SpecsWithExtraFlags));
    }

    /// <summary>
    /// The flags of a configuration: those of Debug or Release builds, the template's and the chosen language
    /// standard.
    /// </summary>
    BSPEngine.ToolFlags ConfigurationFlags(LinuxWizardState state, bool isDebug)
    {
        var flags = (isDebug ? DebugToolFlags : ReleaseToolFlags).Merge(state.ExtraFlags).Merge(state.TargetSettings.ToolFlags);
        var standard = state.CLanguageStandardFlags;
        if (standard != null)
        {
            if (standard.CompilerOption.Contains("++"))
                flags.CXXFLAGS = BSPEngine.LoadedBSP.Combine(flags.CXXFLAGS, standard.CompilerOption, " ");
            else
                flags.CFLAGS = BSPEngine.LoadedBSP.Combine(flags.CFLAGS, standard.CompilerOption, " ");
        }
        return flags;
    }
}
