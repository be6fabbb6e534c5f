using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ObraVik;
using ObraVik.Backend.Subsystems;
using ObraVik.Backend.Subsystems.Build;
using ObraVik.Backend.Subsystems.Debugging;
using ObraVik.Backend.Subsystems.Project;
using ObraVik.Wizard;
using ObraVik.Wizard.Toolchains;
using ObraVik.Wizard.Windows;
using VSVersionAdapter;

/// <summary>
/// The New Windows Project wizard: a program or library built on this computer by a MinGW or Cygwin toolchain,
/// from one of the GCC templates, with a generated Makefile and a settings file per configuration.
/// </summary>
public class WindowsProjectTemplate : ProjectWizardImpl
{
    static readonly WindowsProjectType[] OfferedTypes = { WindowsProjectType.NewApp, WindowsProjectType.NewStaticLibrary, WindowsProjectType.NewDynamicLibrary };

    public override IVCProject CreateProject(WizardArguments wizardArguments, string projectDirectory, string projectName)
    {
        var templates = ProjectTemplateCatalog.LoadTemplates("GCC");
        var type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        type.Items.AddRange(OfferedTypes.Cast<object>().ToArray());
        type.SelectedIndex = 0;
        var template = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
        var kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300, Items = { "MinGW", "Cygwin" }, SelectedIndex = 0 };
        var root = new TextBox { Width = 300, Text = @"C:\MinGW" };
        type.SelectedIndexChanged += (s, e) => FillTemplates(template, templates, (WindowsProjectType)type.SelectedItem);
        FillTemplates(template, templates, WindowsProjectType.NewApp);
        var page = new TableLayoutPanel { ColumnCount = 2 };
        page.Controls.AddRange(new Control[] { new Label { Text = "Project type:", AutoSize = true }, type, new Label { Text = "Template:", AutoSize = true }, template,
            new Label { Text = "Toolchain:", AutoSize = true }, kind, new Label { Text = "Toolchain folder:", AutoSize = true }, root });

        ToolchainDefinition toolchain = null;
        var wizardPage = new WizardPage("Project type, template and toolchain", page);
        wizardPage.PageClosed += p =>
        {
            toolchain = kind.SelectedIndex == 0 ? new MinGWToolchainLocator().FindToolchain(root.Text) : new CygwinToolchainLocator().FindToolchain(root.Text);
            if (toolchain == null)
                throw new Exception("No GCC was found in " + Path.Combine(root.Text, "bin"));
            if (template.SelectedItem == null)
                throw new Exception("Select a template of the project");
        };
        using (var wizard = new ObraVikWizardDialog("New Windows Project", wizardPage) { ExceptionHandler = SupportClass.ShowErrorMessage })
        {
            wizard.Initialize();
            if (wizard.ShowDialog() != DialogResult.OK)
                throw new OperationCanceledException();
        }

        var proj = wizardArguments.SetupProjectAndPseudofolders(projectDirectory, projectName);
        GenerateProject((WindowsProjectType)type.SelectedItem, (ProjectTemplate)template.SelectedItem, toolchain, proj, projectDirectory, projectName);
        return proj.VcProject;
    }

    static void FillTemplates(ComboBox box, System.Collections.Generic.List<ProjectTemplate> templates, WindowsProjectType type)
    {
        box.Items.Clear();
        box.Items.AddRange(templates.Where(t => type == WindowsProjectType.NewApp ? t.App : (type == WindowsProjectType.NewStaticLibrary ? t.StaticLib : t.DynamicLib)).ToArray());
        if (box.Items.Count > 0)
            box.SelectedIndex = 0;
    }

    /// <summary>
    /// Writes the template's sources, a Makefile and a flags and settings file per configuration, built by the
    /// toolchain's make and debugged with its GDB.
    /// </summary>
    public void GenerateProject(WindowsProjectType type, ProjectTemplate template, ToolchainDefinition toolchain, SetupProjectEntry proj, string projectDirectory, string projectName)
    {
        var targetType = type == WindowsProjectType.NewStaticLibrary ? ProjectTargetType.StaticLibrary : (type == WindowsProjectType.NewDynamicLibrary ? ProjectTargetType.SharedLibrary : ProjectTargetType.Executable);
        string extension = targetType == ProjectTargetType.StaticLibrary ? ".a" : (targetType == ProjectTargetType.SharedLibrary ? ".dll" : ".exe");
        proj.AddSourceFiles(ProjectTemplateCatalog.ExtractTemplate(template, projectDirectory, projectName), true, false);
        ServiceLocator.Get<MakefileGenerator>().Create(proj.VcProject, projectDirectory, projectName + extension, null, targetType, false, false, false, "Makefile");

        SetupMakefileProject(proj, (config, isDebug, flags) =>
        {
            flags.ImportFlags((isDebug ? DebugToolFlags : ReleaseToolFlags).Merge(template.ExtraFlags), toolchain, null);
            var build = new BasicCustomBuildSubsystemSettings
            {
                Toolchain = toolchain,
                MainBuildDirectory = "$(SourceDir)",
                BuildCommand = toolchain.GenerateMakeCommand(null, isDebug),
                CleanCommand = toolchain.GenerateMakeCommand("clean", isDebug),
                AbsoluteTargetPath = targetType == ProjectTargetType.StaticLibrary ? null : "$(ConfigurationName)/" + projectName + extension,
            };
            return new ObraVikProjectSettings2
            {
                ConfigurationName = isDebug ? "Debug" : "Release",
                Project = new WindowsProjectSubsystemSettings { CustomSourceDirectories = toolchain.SourceDirMapping },
                Build = build,
                Debug = new RemoteDebugSubsystemSettings { LaunchGDBSettings = toolchain.BuildGDBLaunchSettings("$(TargetPath)", "", null) },
            };
        }, projectDirectory, projectName, new ToolchainIntelliSenseSetup());
    }
}
