using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ObraVik.Wizard.Common;
using ObraVikProjectHelpers;
using ZalmeZa.Commands;

namespace ObraVik.Wizard.Panes
{
    public delegate void WizardPaneChangedHandler(WizardPaneBase sender);

    /// <summary>
    /// A page of the older wizards: a table of labelled fields; PropertyChanged is raised whenever one changes.
    /// SharedContext is what the panes of one wizard have in common.
    /// </summary>
    public abstract class WizardPaneBase : WizardPage
    {
        public event WizardPaneChangedHandler PropertyChanged;
        public object SharedContext;
        protected readonly TableLayoutPanel Table = new TableLayoutPanel { ColumnCount = 2, AutoScroll = true };

        protected WizardPaneBase(string title) : base(title, null)
        {
            Control = Table;
        }

        protected TextBox AddField(string label, string value = "", bool multiline = false)
        {
            var box = new TextBox { Width = 380, Text = value, Multiline = multiline, Height = multiline ? 80 : 20, ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None };
            Table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            Table.Controls.Add(box);
            box.TextChanged += (s, e) => OnPropertyChanged();
            return box;
        }

        protected void OnPropertyChanged()
        {
            PropertyChanged?.Invoke(this);
        }

        protected static string[] Lines(TextBox box)
        {
            return box.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l != "").ToArray();
        }

        /// <summary>
        /// Writes what the pane edits of the advanced settings (include directories, path mappings ...) into them.
        /// </summary>
        public virtual void MergeAdvancedSettings(ref CommonAdvancedSettings settings)
        {
        }
    }

    /// <summary>
    /// The commands of a custom project: how it is built and cleaned, the program it builds and the GDB that
    /// debugs it, on this computer or on a remote host.
    /// </summary>
    public class CustomWizardPaneImpl : WizardPaneBase
    {
        readonly TextBox _Build, _Clean, _WorkingDirectory, _Target, _GDB, _Arguments, _Host, _User;

        public CustomWizardPaneImpl() : base("Build and debug commands")
        {
            _Build = AddField("Build command:", "make");
            _Clean = AddField("Clean command:", "make clean");
            _WorkingDirectory = AddField("Working directory:", "$(ProjectDir)");
            _Target = AddField("Program to debug:");
            _Arguments = AddField("Program arguments:");
            _GDB = AddField("GDB:", "gdb");
            _Host = AddField("Remote host (empty for this computer):");
            _User = AddField("Remote user:");
        }

        static CommandLineAction ParseCommand(string text, string workingDirectory)
        {
            text = text.Trim();
            if (text == "")
                return null;
            int space = text.IndexOf(' ');
            return new CommandLineAction { Command = space < 0 ? text : text.Substring(0, space), Arguments = space < 0 ? null : text.Substring(space + 1).Trim(), WorkingDirectory = workingDirectory };
        }

        public CommandLineAction BuildCommand => ParseCommand(_Build.Text, _WorkingDirectory.Text);
        public CommandLineAction CleanCommand => ParseCommand(_Clean.Text, _WorkingDirectory.Text);
        public string AbsoluteTargetPath => _Target.Text.Trim() == "" ? null : _Target.Text.Trim();

        public GDBLaunchParameters GDBLaunch => new GDBLaunchParametersNewInstance
        {
            GDBExe = _GDB.Text.Trim(),
            DebuggedProgram = AbsoluteTargetPath,
            ProgramArguments = _Arguments.Text,
            WorkingDirectory = _WorkingDirectory.Text,
        };

        public RemoteHostSettings RemoteHost => _Host.Text.Trim() == "" ? null : new RemoteHostSettings { HostName = _Host.Text.Trim(), UserName = _User.Text.Trim(), Transport = TransportType.SSH };

        /// <summary>
        /// Custom actions around the commands are added later in the project's properties; the wizard has none.
        /// </summary>
        public CustomActionList CustomPreBuildCommands => null;
        public CustomActionList CustomPostBuildCommands => null;
        public CustomActionList CustomPreCleanCommands => null;
        public CustomActionList CustomPostCleanCommands => null;
        public CustomActionList CustomPreGdbCommands => null;
        public CustomActionList CustomPostGdbCommands => null;
    }

    /// <summary>
    /// The include directories of the remote host's headers that IntelliSense uses.
    /// </summary>
    public class RemoteHostPane : WizardPaneBase
    {
        readonly TextBox _IncludeDirs;
        readonly CheckBox _Refetch = new CheckBox { Text = "Fetch the directories again when the project is opened", AutoSize = true };

        public RemoteHostPane() : base("Include directories")
        {
            _IncludeDirs = AddField("Include directories (one per line):", "", true);
            Table.Controls.Add(new Label());
            Table.Controls.Add(_Refetch);
            _Refetch.CheckedChanged += (s, e) => OnPropertyChanged();
        }

        public override void MergeAdvancedSettings(ref CommonAdvancedSettings settings)
        {
            settings.ImportedIncludeDirectories = new List<string>(Lines(_IncludeDirs));
            settings.RefetchIncludeDirs = _Refetch.Checked;
        }
    }

    /// <summary>
    /// How the paths that GDB reports map to local files: lines "remote directory => local directory".
    /// </summary>
    public class SourceDirMappingPane : WizardPaneBase
    {
        readonly TextBox _Mappings;

        public SourceDirMappingPane() : base("Source directory mapping")
        {
            _Mappings = AddField("Mappings (remote => local, one per line):", "", true);
        }

        public override void MergeAdvancedSettings(ref CommonAdvancedSettings settings)
        {
            var entries = Lines(_Mappings).Select(l => l.Split(new[] { "=>" }, 2, StringSplitOptions.None)).Where(p => p.Length == 2)
                .Select(p => new SourceDirMappingEntry { RemoteDir = p[0].Trim(), LocalDir = p[1].Trim() }).ToList();
            settings.AlternativeSourceDirMapping = entries.Count == 0 ? null : new SourceDirMapping { PathStyle = GDBPathStyle.RemoteUnix, Directories = entries };
        }
    }

    /// <summary>
    /// The last page: the project's name and folder, as the wizard creates it.
    /// </summary>
    public class NameAndLocationPane : WizardPaneBase
    {
        public NameAndLocationPane() : base("Name and location")
        {
            Table.Controls.Add(new Label { Text = "The project is created in the folder chosen in the New Project dialog.", AutoSize = true });
        }
    }
}
