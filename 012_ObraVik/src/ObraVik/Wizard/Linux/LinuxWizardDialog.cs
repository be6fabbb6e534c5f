/*
 * Builds a two-page wizard whose controls live in local variables captured by the page handlers.
 * The first page picks a project kind, a template filtered to that kind and an optional language
 * standard; the second picks a local or SSH build and the compiler and debugger names. Nothing
 * reaches the state until a page's PageClosed handler runs on Next or Finish. A handler that
 * throws leaves its page open, because the base dialog routes the exception to ExceptionHandler
 * before moving on.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ObraVik.Wizard.Toolchains;
using ZalmeZa.Commands;

namespace ObraVik.Wizard.Linux
{
    /// <summary>
    /// The pages of the New Linux Project wizard: the kind of project and its template, then the machine that
    /// builds it and its compiler. Leaving a page writes its choices into the wizard's state.
    /// </summary>
    public class LinuxWizardDialog : ObraVikWizardDialog
    {
        static readonly LinuxProjectType[] OfferedTypes = { LinuxProjectType.NewApp, LinuxProjectType.NewStaticLibrary, LinuxProjectType.NewDynamicLibrary };

        public LinuxWizardDialog(LinuxWizardState state, string projectName)
            : base("New Linux Project", new WizardPage("Project type and template", new TableLayoutPanel { ColumnCount = 2 }), new WizardPage("Build machine and toolchain", new TableLayoutPanel { ColumnCount = 2 }))
        {
            // Without a handler, exceptions thrown by the page checks below would escape the
            // dialog instead of showing as messages.
            ExceptionHandler = SupportClass.ShowErrorMessage;
            var templates = ProjectTemplateCatalog.LoadTemplates("GCC");

            var typePage = (TableLayoutPanel)_Pages[0].Control;
            var type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
            type.Items.AddRange(OfferedTypes.Cast<object>().ToArray());
            var template = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
            var standard = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
            standard.Items.Add("(compiler's default)");
            standard.Items.AddRange(CLanguageStandardList.AllLanguages);
            standard.SelectedIndex = 0;
            // Any kind other than NewApp or NewStaticLibrary falls through to the DynamicLib flag.
            // If no template matches, the list stays empty with nothing selected, which the first
            // page's check then rejects.
            type.SelectedIndexChanged += (s, e) =>
            {
                var kind = (LinuxProjectType)type.SelectedItem;
                template.Items.Clear();
                template.Items.AddRange(templates.Where(t => kind == LinuxProjectType.NewApp ? t.App : (kind == LinuxProjectType.NewStaticLibrary ? t.StaticLib : t.DynamicLib)).ToArray());
                if (template.Items.Count > 0)
                    template.SelectedIndex = 0;
            };
            // Set only after the handler is attached, so that the handler fires and fills the
            // template list for the first kind.
            type.SelectedIndex = 0;
            AddRow(typePage, "Project type:", type);
            AddRow(typePage, "Template:", template);
            AddRow(typePage, "Language standard:", standard);
            _Pages[0].PageClosed += page =>
            {
                // Rejecting the page here stops the user from moving forward until a template is
                // chosen.
                if (template.SelectedItem == null)
                    throw new Exception("Select a template of the project");
                state.ProjectType = (LinuxProjectType)type.SelectedItem;
                state.NewProjectTemplate = (ProjectTemplate)template.SelectedItem;
                // Index 0 holds the placeholder string, so the cast with as gives null, meaning no
                // standard flag is added.
                state.CLanguageStandardFlags = standard.SelectedItem as CLanguageStandard;
            };

            var targetPage = (TableLayoutPanel)_Pages[1].Control;
            var local = new RadioButton { Text = "This computer", Checked = true, AutoSize = true };
            var remote = new RadioButton { Text = "A Linux machine over SSH", AutoSize = true };
            var host = new TextBox { Width = 300 };
            var user = new TextBox { Width = 300, Text = Environment.UserName };
            var compiler = new TextBox { Width = 300, Text = "gcc" };
            var gdb = new TextBox { Width = 300, Text = "gdb" };
            AddRow(targetPage, "Build on:", local);
            AddRow(targetPage, "", remote);
            AddRow(targetPage, "Host name:", host);
            AddRow(targetPage, "User name:", user);
            AddRow(targetPage, "C compiler:", compiler);
            AddRow(targetPage, "Debugger:", gdb);
            _Pages[1].PageClosed += page =>
            {
                string gcc = compiler.Text.Trim();
                // The C++ compiler name is derived from the C one by replacing a trailing gcc:
                // "x86_64-linux-gnu-gcc" gives "x86_64-linux-gnu-g++", while "clang" is used for
                // both.
                var toolchain = new ToolchainDefinition
                {
                    GCC = gcc,
                    GXX = gcc.EndsWith("gcc") ? gcc.Substring(0, gcc.Length - 3) + "g++" : gcc,
                    GDB = gdb.Text.Trim(),
                };
                // BuildOnWindows is true only when the local radio button is checked.
                state.TargetSettings.BuildOnWindows = local.Checked;
                state.TargetSettings.Toolchain = toolchain;
                if (remote.Checked)
                {
                    if (string.IsNullOrWhiteSpace(host.Text))
                        throw new Exception("Enter the name of the build machine");
                    // Name fields are trimmed; the host check runs first, so a blank host keeps
                    // the page open.
                    state.TargetSettings.BuildHost = new RemoteHostSettings { HostName = host.Text.Trim(), UserName = user.Text.Trim(), Transport = TransportType.SSH };
                    // The same remote machine also serves as the deploy target.
                    state.TargetSettings.DeployHost = state.TargetSettings.BuildHost;
                }
                else
                    state.TargetSettings.ToolchainTestResult = ToolchainTestResults.TestToolchain(toolchain);
            };
            // Called last so that the first page is shown only after every handler is attached.
            Initialize();
        }

        /// <summary>
        /// In a two-column panel, each pair of added controls fills one row: the label first, then
        /// the control.
        /// </summary>
        static void AddRow(TableLayoutPanel panel, string label, Control control)
        {
            panel.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            panel.Controls.Add(control);
        }
    }
}
