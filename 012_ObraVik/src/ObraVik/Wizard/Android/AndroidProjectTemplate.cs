/*
 * Runs the New Android Project wizard and generates the project from the template picked in it.
 * CreateProject checks the Android licence, shows a one-page dialog with the Android templates,
 * sets up the project and reads the NDK folder from the settings, then hands these to
 * GenerateProject. GenerateProject extracts the template's files into the project folder and sets
 * each configuration up as a makefile project whose build and clean commands run ndk-build. A
 * missing licence or a cancelled dialog ends creation with OperationCanceledException.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ObraVik;
using ObraVik.Backend.Subsystems.Build;
using ObraVik.Backend.Subsystems.Debugging;
using ObraVik.Backend.Subsystems.Project;
using ObraVik.Wizard;
using VSVersionAdapter;
using ZalmeZa.Commands;

/// <summary>
/// The New Android Project wizard: an application from one of the Android templates, whose native code the NDK
/// (ndk-build, from the NDK folder of ObraVik's Android settings) builds. Android support is a licensed feature.
/// </summary>
public class AndroidProjectTemplate : ProjectWizardImpl
{
    public override IVCProject CreateProject(WizardArguments wizardArguments, string projectDirectory, string projectName)
    {
        // Without the licence the error is shown first, then creation is cancelled before any
        // project files are set up.
        if (!LicensingUtils.IsFeatureSupported(LicensingUtils.SupportedFeature.Android))
        {
            SupportClass.ShowErrorMessage(new Exception("Your edition of ObraVik does not support Android projects."));
            throw new OperationCanceledException();
        }

        var template = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        template.Items.AddRange(ProjectTemplateCatalog.LoadTemplates("Android").ToArray());
        // An empty catalog leaves nothing selected, so the closing check below fails.
        if (template.Items.Count > 0)
            template.SelectedIndex = 0;
        var page = new WizardPage("Application template", template);
        page.PageClosed += p =>
        {
            if (template.SelectedItem == null)
                throw new Exception("Select a template of the application");
        };
        using (var wizard = new ObraVikWizardDialog("New Android Project", page) { ExceptionHandler = SupportClass.ShowErrorMessage })
        {
            wizard.Initialize();
            // Project setup starts only after the dialog returns OK; otherwise creation is
            // cancelled.
            if (wizard.ShowDialog() != DialogResult.OK)
                throw new OperationCanceledException();
        }

        var proj = wizardArguments.SetupProjectAndPseudofolders(projectDirectory, projectName);
        // When the package instance is absent, fresh default settings supply the NDK folder.
        var settings = ObraVik.VSPackage.ObraVikPackage.Instance?.Config ?? new ObraVikSettings(true);
        GenerateProject((ProjectTemplate)template.SelectedItem, settings.Android.Tools.NDKPath, proj, projectDirectory, projectName);
        return proj.VcProject;
    }

    /// <summary>
    /// Writes the template's files and a settings file per configuration that builds them with ndk-build.
    /// </summary>
    public void GenerateProject(ProjectTemplate template, string ndkPath, SetupProjectEntry proj, string projectDirectory, string projectName)
    {
        proj.AddSourceFiles(ProjectTemplateCatalog.ExtractTemplate(template, projectDirectory, projectName), true, false);
        // An empty NDK path leaves the bare command name; "C:\ndk" gives "C:\ndk\ndk-build".
        string ndkBuild = string.IsNullOrEmpty(ndkPath) ? "ndk-build" : Path.Combine(ndkPath, "ndk-build");

        // Debug passes NDK_DEBUG=1 and Release NDK_DEBUG=0, both run from the build directory. The
        // target path is the template's output name with the name variable replaced by the project
        // name, and stays null when the template gives none.
        SetupMakefileProject(proj, (config, isDebug, flags) => new ObraVikProjectSettings2
        {
            ConfigurationName = isDebug ? "Debug" : "Release",
            Project = new WindowsProjectSubsystemSettings(),
            Build = new BasicCustomBuildSubsystemSettings
            {
                MainBuildDirectory = "$(SourceDir)",
                BuildCommand = new CommandLineAction { Command = ndkBuild, Arguments = "NDK_DEBUG=" + (isDebug ? "1" : "0"), WorkingDirectory = "$(BuildDir)" },
                CleanCommand = new CommandLineAction { Command = ndkBuild, Arguments = "clean", WorkingDirectory = "$(BuildDir)" },
                AbsoluteTargetPath = template.PrimaryOutputName?.Replace(ProjectTemplateCatalog.NameVariable, projectName),
            },
            Debug = new AndroidDebugSubsystemSettings(),
        }, projectDirectory, projectName, new ToolchainIntelliSenseSetup());
    }
}
