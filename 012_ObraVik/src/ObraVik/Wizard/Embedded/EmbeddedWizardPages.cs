/*
 * Windows Forms pages of the embedded project wizard, each a two-column table of labelled controls
 * that the user fills in. Each page exposes the user's choices as properties that are read
 * whenever needed, so most values are not stored. Pages that depend on earlier answers (device,
 * template, toolchain) have an AutoHandlePageState, AutoDetect or Detect method that refills them
 * and must run before their properties are read. PageClosed handlers check the input and throw an
 * Exception with a message when it is unusable. The MCU page also computes the device's settings
 * there. The last two pages write into a CommonAdvancedSettings, and only when the user entered
 * something.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BSPEngine;
using ObraVik.Backend.UserProjectTemplate;
using ObraVik.TestEngine;
using ObraVik.Wizard.Common;
using ObraVik.Wizard.Linux;
using ObraVik.Wizard.Toolchains;
using ObraVikProjectHelpers;
using ZalmeZa.Commands;

namespace ObraVik.Wizard.Embedded
{
    /// <summary>
    /// A page of the embedded wizard: a table of labelled fields.
    /// </summary>
    public abstract class EmbeddedPageBase : WizardPage
    {
        /// <summary>
        /// Two columns: each Add call fills one row, with the label in column 0 and the control in
        /// column 1.
        /// </summary>
        protected readonly TableLayoutPanel Table = new TableLayoutPanel { ColumnCount = 2, AutoScroll = true };

        /// <summary>
        /// The table is the page's content; subclasses fill it in their constructors.
        /// </summary>
        protected EmbeddedPageBase(string title) : base(title, null)
        {
            Control = Table;
        }

        /// <summary>
        /// The label must be added before the control because the table fills its cells in the
        /// order controls are added. An empty label keeps column 0 blank, so check boxes still sit
        /// in column 1.
        /// </summary>
        protected T Add<T>(string label, T control) where T : Control
        {
            Table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            Table.Controls.Add(control);
            return control;
        }

        /// <summary>
        /// DropDownList lets the user pick only listed items. Selecting index 0 means SelectedItem
        /// is set as soon as the box has items. An empty box, like _Template, has no selection even
        /// after items are added later.
        /// </summary>
        protected static ComboBox Choice(params object[] items)
        {
            var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
            box.Items.AddRange(items);
            if (items.Length > 0)
                box.SelectedIndex = 0;
            return box;
        }

        /// <summary>
        /// Splitting on CR and LF separately leaves an empty piece between them, which
        /// RemoveEmptyEntries drops; lines holding only spaces are dropped after trimming. "a\r\n
        /// \r\n b " gives ["a", "b"].
        /// </summary>
        protected static string[] Lines(TextBox box)
        {
            return box.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l != "").ToArray();
        }
    }

    /// <summary>
    /// What to create: a new program or library, an import, a project from a user's template; how it is built.
    /// </summary>
    public class EmbeddedWizardSettingsPage : EmbeddedPageBase
    {
        /// <summary>
        /// Lists the enum's values, and the first one is selected; ProjectType casts SelectedItem
        /// back to the enum.
        /// </summary>
        readonly ComboBox _Type = Choice(Enum.GetValues(typeof(EmbeddedProjectType)).Cast<object>().ToArray());
        readonly CheckBox _MSBuild = new CheckBox { Text = "Build with MSBuild instead of a Makefile", AutoSize = true };
        readonly CheckBox _Bin = new CheckBox { Text = "Generate a binary image (.bin)", AutoSize = true };
        readonly CheckBox _Hex = new CheckBox { Text = "Generate an Intel HEX image", AutoSize = true };
        readonly CheckBox _Cpp = new CheckBox { Text = "C++ sources", AutoSize = true, Checked = true };
        readonly CheckBox _Copy = new CheckBox { Text = "Copy imported sources into the project", AutoSize = true };
        readonly CheckBox _Parallel = new CheckBox { Text = "Build in parallel", AutoSize = true, Checked = true };
        readonly ComboBox _Template = Choice();
        readonly ComboBox _TestFramework = Choice("(none)");

        public EmbeddedWizardSettingsPage(string projectName) : base("New embedded project " + projectName)
        {
            Add("Project type:", _Type);
            Add("", _MSBuild);
            Add("", _Bin);
            Add("", _Hex);
            Add("", _Cpp);
            Add("", _Copy);
            Add("", _Parallel);
            // Template items are added after Choice ran, so no template is selected until the user
            // picks one.
            _Template.Items.AddRange(XmlTools.LoadFromLocalAppData<EmbeddedUserProjectTemplate>(Path.Combine("ObraVik", "EmbeddedTemplates"), ".xml").ToArray());
            Add("User template:", _Template);
            // Only frameworks that define Embedded data are offered; they follow the "(none)"
            // string item, which stays selected by default.
            _TestFramework.Items.AddRange(ObraVikGlobals.MakeTestFrameworkMapAndFlushCaches().Keys.Where(f => f.Embedded != null).ToArray());
            Add("Test framework:", _TestFramework);
        }

        public EmbeddedProjectType ProjectType => (EmbeddedProjectType)_Type.SelectedItem;
        public bool UseMSBuild => _MSBuild.Checked;
        /// <summary>
        /// Reads the same check box as UseMSBuild.
        /// </summary>
        public bool MSBuildSelected => _MSBuild.Checked;
        public bool GenerateBin => _Bin.Checked;
        public bool GenerateIntelHex => _Hex.Checked;
        public bool GenerateCppFiles => _Cpp.Checked;
        public bool CopyImportedFiles => _Copy.Checked;
        public bool MultithreadedBuild => _Parallel.Checked;
        /// <summary>
        /// Null unless the type is FromTemplate, even if a template is selected in the box.
        /// </summary>
        public EmbeddedUserProjectTemplate ProjectTemplate => ProjectType == EmbeddedProjectType.FromTemplate ? _Template.SelectedItem as EmbeddedUserProjectTemplate : null;
        /// <summary>
        /// The "(none)" item is a string, so the as cast yields null for it.
        /// </summary>
        public TestFrameworkDefinition SelectedTestFramework => _TestFramework.SelectedItem as TestFrameworkDefinition;
        /// <summary>
        /// Samples are offered for new programs.
        /// </summary>
        public bool DisplaySamples => ProjectType == EmbeddedProjectType.NewELF;
    }

    /// <summary>
    /// The device, from the installed BSPs; leaving the page tests the BSP's toolchain.
    /// </summary>
    public class EmbeddedMCUSelectionPage : EmbeddedPageBase
    {
        readonly MCUSelector _Selector = new MCUSelector { Width = 500, Height = 300 };

        public EmbeddedMCUSelectionPage() : base("Device")
        {
            // The selector spans both columns rather than being a labelled row.
            Table.Controls.Add(_Selector);
            Table.SetColumnSpan(_Selector, 2);
            // MCUSettings is replaced only when MakeSettings returns; with no device selected it
            // throws and the previous value stays.
            PageClosed += page => MCUSettings = MakeSettings(_Selector.SelectedMCU);
        }

        /// <summary>
        /// Lists the devices of the installed BSPs, selecting the template's device when there is a template.
        /// </summary>
        public void AutoHandlePageState(EmbeddedUserProjectTemplate template, bool useMSBuild)
        {
            // Resetting first means repeated calls do not list the BSPs twice.
            _Selector.Reset();
            // The preselected device is the one whose BSP package ID and MCU ID both equal the
            // template profile's; with no template or no match, FirstOrDefault passes null.
            foreach (var bsp in ObraVikGlobals.Instance.BSPManager.LoadBSPs(ObraVikGlobals.Instance.ToolchainManager))
                _Selector.AddBSP(bsp, bsp.MCUs.FirstOrDefault(m => bsp.BSP.PackageID == template?.Profile?.BspID && m.ExpandedMCU.ID == template?.Profile?.MCUID));
        }

        internal EmbeddedMCUSettings MCUSettings { get; private set; }

        /// <summary>
        /// The device's settings: the BSP's and the device's flags, and what testing the BSP's toolchain found
        /// (nothing when the toolchain is not installed).
        /// </summary>
        internal static EmbeddedMCUSettings MakeSettings(LoadedBSP.LoadedMCU mcu)
        {
            // MakeSettings dereferences the device below, so a missing selection is reported here.
            if (mcu == null)
                throw new Exception("Select a device");
            var toolchain = new ToolchainListAdapter(ToolchainType.Embedded).FindToolchain(mcu.BSP.Toolchain, false);
            // The BSP's flags (or empty flags) are merged with the device's compilation flags. The
            // toolchain is tested only when FindToolchain found it, otherwise ToolchainTestResult
            // is null.
            return new EmbeddedMCUSettings
            {
                SelectedMCU = new LoadedBSP.ConfiguredMCU(mcu),
                ToolFlags = (mcu.BSP.BSP.Flags ?? new ToolFlags()).Merge(mcu.ExpandedMCU.CompilationFlags),
                ToolchainTestResult = toolchain == null ? null : ToolchainTestResults.TestToolchain(toolchain),
            };
        }
    }

    /// <summary>
    /// The folder of the sources to import, and whether its subfolders become folders of the project.
    /// </summary>
    public class EmbeddedImportSettingsPage : EmbeddedPageBase
    {
        readonly TextBox _Directory = new TextBox { Width = 320 };
        readonly ComboBox _Mode = Choice(Enum.GetValues(typeof(SourceImportMode)).Cast<object>().ToArray());

        public EmbeddedImportSettingsPage() : base("Imported sources")
        {
            Add("Source folder:", _Directory);
            Add("Import:", _Mode);
            PageClosed += page =>
            {
                // Blank text fails Directory.Exists too, so an empty folder is rejected with the
                // message " does not exist".
                if (!Directory.Exists(SourceDirectory))
                    throw new Exception(SourceDirectory + " does not exist");
            };
        }

        public string SourceDirectory => _Directory.Text.Trim();
        public SourceImportMode SourceImportMode => (SourceImportMode)_Mode.SelectedItem;
    }

    /// <summary>
    /// The commands that build and clean an imported project, and the program it builds.
    /// </summary>
    public class EmbeddedImportConfiguration : EmbeddedPageBase
    {
        /// <summary>
        /// Build directory, build, clean and program text boxes, read back through the properties
        /// at the end of the class.
        /// </summary>
        readonly TextBox _Build = new TextBox { Width = 320 }, _Clean = new TextBox { Width = 320 }, _Executable = new TextBox { Width = 320 }, _Directory = new TextBox { Width = 320 };
        readonly bool _RequireExecutable;

        public EmbeddedImportConfiguration(bool requireExecutable) : base("Build commands")
        {
            _RequireExecutable = requireExecutable;
            Add("Build directory:", _Directory);
            Add("Build command:", _Build);
            Add("Clean command:", _Clean);
            Add("Program to debug:", _Executable);
            PageClosed += page =>
            {
                // Only pages built with requireExecutable demand a program; a blank box counts as
                // none.
                if (_RequireExecutable && ExecutableToDebug == null)
                    throw new Exception("Enter the program to debug");
            };
        }

        /// <summary>
        /// Proposes make with the toolchain's make when the folder has a Makefile.
        /// </summary>
        public void AutoDetect(ToolchainDefinition toolchain, string directory)
        {
            // A null directory clears the box.
            _Directory.Text = directory ?? "";
            // Without a Makefile, the build and clean boxes keep whatever they held.
            if (directory != null && File.Exists(Path.Combine(directory, "Makefile")))
            {
                // With no toolchain or no Make set, this proposes "make" and "make clean".
                _Build.Text = toolchain?.Make ?? "make";
                _Clean.Text = (toolchain?.Make ?? "make") + " clean";
            }
        }

        /// <summary>
        /// Returns null for blank text, otherwise a command with the working directory given by the
        /// caller.
        /// </summary>
        static CommandLineAction Parse(string text, string directory)
        {
            text = text.Trim();
            if (text == "")
                return null;
            // The command ends at the first space and the rest becomes the arguments. "make -j4
            // all" gives Command "make" and Arguments "-j4 all"; "make" alone gives null
            // arguments.
            int space = text.IndexOf(' ');
            return new CommandLineAction { Command = space < 0 ? text : text.Substring(0, space), Arguments = space < 0 ? null : text.Substring(space + 1), WorkingDirectory = directory };
        }

        /// <summary>
        /// The working directory is the literal "$(BuildDir)", not the text of the build directory
        /// box.
        /// </summary>
        public CommandLineAction BuildCommand => Parse(_Build.Text, "$(BuildDir)");
        public CommandLineAction CleanCommand => Parse(_Clean.Text, "$(BuildDir)");
        /// <summary>
        /// Null when the box is blank after trimming.
        /// </summary>
        public string ExecutableToDebug => _Executable.Text.Trim() == "" ? null : _Executable.Text.Trim();
        public string BuildDirectory => _Directory.Text.Trim();
    }

    /// <summary>
    /// A sample of the device's BSP to start from; its frameworks are resolved for the device.
    /// </summary>
    public class EmbeddedWizardSamplePage : EmbeddedPageBase
    {
        readonly SampleProjectSelector _Selector = new SampleProjectSelector { Width = 500, Height = 300 };
        /// <summary>
        /// Set by AutoHandlePageState and used by SelectedSample to resolve the sample's
        /// frameworks, so that method must run first.
        /// </summary>
        LoadedBSP.ConfiguredMCU _MCU;

        public EmbeddedWizardSamplePage() : base("Sample")
        {
            Table.Controls.Add(_Selector);
            Table.SetColumnSpan(_Selector, 2);
        }

        public void AutoHandlePageState(LoadedBSP bsp, LoadedBSP.ConfiguredMCU mcu, TestFrameworkDefinition testFramework)
        {
            // Resetting clears the samples of a previous device before the new BSP's samples are
            // added.
            _MCU = mcu;
            _Selector.Reset();
            if (bsp != null)
                _Selector.AddSamples(bsp.Samples);
            // Picks a sample even when the user changes nothing, so SelectedSample is not null
            // whenever one is available.
            _Selector.SelectFirstAvailableSample();
        }

        public ConfiguredSample SelectedSample
        {
            get
            {
                // No selection gives null, and no frameworks are resolved.
                if (_Selector.SelectedSample == null)
                    return null;
                // A new configured sample is built on each read, with its frameworks resolved
                // again.
                var sample = _Selector.BuildConfiguredSample();
                // Resolve throws "Unknown framework: " plus the ID for a required framework that
                // neither the device's BSP nor a compatible external framework package provides.
                sample.Frameworks = new EmbeddedBuildSystem.FrameworkResolver(_MCU).Resolve(sample.Sample.Sample.RequiredFrameworks);
                sample.FrameworkParameters = sample.Parameters;
                return sample;
            }
        }
    }

    /// <summary>
    /// How the device is debugged: one of its BSP's debug methods with its settings.
    /// </summary>
    public class EmbeddedHardwareSettingsPage : EmbeddedPageBase
    {
        readonly EmbeddedDebugSettingsControl _Control = new EmbeddedDebugSettingsControl { Width = 500, Height = 300 };

        public EmbeddedHardwareSettingsPage() : base("Debug method")
        {
            Table.Controls.Add(_Control);
            Table.SetColumnSpan(_Control, 2);
        }

        public void AutoHandlePageState(LoadedBSP.ConfiguredMCU mcu, EmbeddedUserProjectTemplate template)
        {
            // Clears the previous device's methods before adding this BSP's known debug methods.
            _Control.Reset();
            _Control.MCU = mcu;
            if (mcu?.BSP != null)
                _Control.AddDebugMethods(mcu.BSP.KnownDebugMethods);
            // Runs after the methods are added, so it can choose among them.
            _Control.AutoselectDebugMethod();
        }

        /// <summary>
        /// Null when no method is selected, otherwise the control's configured method.
        /// </summary>
        public ConfiguredDebugMethod SelectedDebugMethod => _Control.SelectedDebugMethod == null ? null : _Control.ConfiguredMethod;
    }

    /// <summary>
    /// An imported CMake project: its sources, CMake, and another folder of the toolchain's binaries.
    /// </summary>
    public class EmbeddedCMakePage : EmbeddedPageBase
    {
        /// <summary>
        /// CMake defaults to "cmake", found by name when no path is entered.
        /// </summary>
        readonly TextBox _Directory = new TextBox { Width = 320 }, _CMake = new TextBox { Width = 320, Text = "cmake" }, _Arguments = new TextBox { Width = 320 }, _ToolchainDir = new TextBox { Width = 320 };
        readonly ComboBox _Mode = Choice(Enum.GetValues(typeof(SourceImportMode)).Cast<object>().ToArray());

        public EmbeddedCMakePage() : base("CMake project")
        {
            Add("Source folder:", _Directory);
            Add("Import:", _Mode);
            Add("CMake:", _CMake);
            Add("CMake arguments:", _Arguments);
            Add("Toolchain binaries (optional):", _ToolchainDir);
        }

        public LoadedBSP.ConfiguredMCU SelectedMCU { get; set; }

        /// <summary>
        /// Proposes linking with the toolchain's reduced C library (nano.specs) when it has one and the arguments
        /// choose none.
        /// </summary>
        public void DetectClibraryOptionsIfNecessary(ToolchainDefinition toolchain, string projectDirectory, string cFlags, string cxxFlags, string ldFlags, string sysroot)
        {
            // The folder is filled only while empty, so text the user typed survives repeated
            // calls.
            if (_Directory.Text == "")
                _Directory.Text = projectDirectory ?? "";
            // Skips detection without an existing GCC. It also skips when the arguments contain
            // "specs" anywhere, which stops a second call from appending nano.specs twice.
            if (toolchain?.GCC == null || !File.Exists(toolchain.GCC) || _Arguments.Text.Contains("specs"))
                return;
            // GCC prints the full path of a file it finds, and only the bare name otherwise; the
            // checks below tell the two apart.
            string specs = RunCompiler(toolchain.GCC, "-print-file-name=nano.specs");
            // Trim drops the leading space when the arguments were empty.
            if (specs != null && Path.IsPathRooted(specs) && File.Exists(specs))
                _Arguments.Text = (_Arguments.Text + " -DCMAKE_EXE_LINKER_FLAGS=--specs=nano.specs").Trim();
        }

        /// <summary>
        /// Runs the compiler and returns its trimmed standard output, or null when it exits with a
        /// nonzero code.
        /// </summary>
        static string RunCompiler(string compiler, string arguments)
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo(compiler, arguments) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            using (var process = System.Diagnostics.Process.Start(startInfo))
            {
                // Reading all output before WaitForExit keeps the process from blocking on a full
                // output pipe.
                string output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return process.ExitCode == 0 ? output : null;
            }
        }

        public SourceImportMode SourceImportMode => (SourceImportMode)_Mode.SelectedItem;
        public string SourceDirectory => _Directory.Text.Trim();
        /// <summary>
        /// A new object on each read; BuildDirectory keeps its default, and blank arguments become
        /// null.
        /// </summary>
        public CMakeImportSettings CMakeSettings => new CMakeImportSettings { CMakeExecutable = _CMake.Text.Trim(), AdditionalArguments = _Arguments.Text.Trim() == "" ? null : _Arguments.Text.Trim() };
        public string CustomToolchainBinDir => _ToolchainDir.Text.Trim() == "" ? null : _ToolchainDir.Text.Trim();
    }

    /// <summary>
    /// GDB commands run when a debug session of an MSBuild project starts.
    /// </summary>
    public class EmbeddedProjectConfigureOptionsPage : EmbeddedPageBase
    {
        readonly TextBox _Startup = new TextBox { Width = 320, Height = 80, Multiline = true };

        public EmbeddedProjectConfigureOptionsPage() : base("Debugger startup")
        {
            Add("GDB commands after the target is selected:", _Startup);
        }

        /// <summary>
        /// Writes to settings.GDBStartup, which must already be set.
        /// </summary>
        public void ReadExtraFlagsPage(ref CommonAdvancedSettings settings)
        {
            var commands = Lines(_Startup);
            // Without any non-blank line, the settings' existing startup commands stay as they
            // are.
            if (commands.Length > 0)
                settings.GDBStartup.GDBStartupCommands = commands;
        }
    }

    /// <summary>
    /// How the paths of the program's sources map to local files when it was built elsewhere.
    /// </summary>
    public class ConfigureCustomExecuteOptionsPage : EmbeddedPageBase
    {
        readonly TextBox _Mappings = new TextBox { Width = 320, Height = 80, Multiline = true };

        public ConfigureCustomExecuteOptionsPage() : base("Source paths")
        {
            Add("Mappings (remote => local, one per line):", _Mappings);
        }

        public void ReadExtraFlagsPage(ref CommonAdvancedSettings settings)
        {
            // Each line is split at its first "=>", and lines without one are dropped. "/build/src
            // => C:\src" maps "/build/src" to "C:\src"; any later "=>" stays in the local part.
            var entries = Lines(_Mappings).Select(l => l.Split(new[] { "=>" }, 2, StringSplitOptions.None)).Where(p => p.Length == 2)
                .Select(p => new SourceDirMappingEntry { RemoteDir = p[0].Trim(), LocalDir = p[1].Trim() }).ToList();
            // With no valid line, the existing mapping is left unchanged.
            if (entries.Count > 0)
                settings.AlternativeSourceDirMapping = new SourceDirMapping { PathStyle = GDBPathStyle.AsIs, Directories = entries };
        }
    }
}
