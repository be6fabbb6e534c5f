using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BSPEngine;
using Microsoft.Win32;
using ObraVik;
using ObraVik.Add_In;
using ObraVik.Wizard.Pages;
using ZalmeZa.Commands;

/// <summary>
/// A dialog of the add-in's commands: its fields, a label and a control a row, above OK and Cancel.
/// </summary>
class AddInDialog : Form
{
	protected readonly TableLayoutPanel Fields = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };

	protected AddInDialog(string title)
	{
		Text = title;
		Size = new System.Drawing.Size(640, 360);
		StartPosition = FormStartPosition.CenterParent;
		Fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		Fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
		var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
		var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 36 };
		buttons.Controls.Add(cancel);
		buttons.Controls.Add(ok);
		Controls.Add(Fields);
		Controls.Add(buttons);
		AcceptButton = ok;
		CancelButton = cancel;
	}

	protected T AddRow<T>(string label, T control) where T : Control
	{
		Fields.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
		control.Dock = DockStyle.Fill;
		Fields.Controls.Add(control);
		return control;
	}
}

/// <summary>The product, its version and the state of its licence</summary>
class AboutWindow : AddInDialog
{
	public AboutWindow() : base("About " + ObraVikVersion.Constants.ProductName)
	{
		AddRow("Product", new Label { Text = ObraVikVersion.Constants.ProductName + " " + ObraVikVersion.Constants.UserFriendlyVersion });
		AddRow("Version", new Label { Text = ObraVikVersion.Constants.FileVersion });
		AddRow("Licence", new Label { Text = ChecksumHost.CheckState.IsActivated() ? "Activated" : "No licence is activated on this computer" });
		AddRow("", new Label { Text = ObraVikVersion.Constants.Copyright, AutoSize = true });
	}
}

/// <summary>The folders of the Android tools (JDK, SDK, NDK, Ant) in the global settings</summary>
class AndroidSettingsWindow : AddInDialog
{
	readonly TextBox _JDK, _SDK, _NDK, _ANT;

	public AndroidSettingsWindow() : base("Android settings")
	{
		var tools = ObraVikGlobals.Instance.Settings.Android.Tools;
		_JDK = AddRow("Java JDK", new TextBox { Text = tools.JDKPath });
		_SDK = AddRow("Android SDK", new TextBox { Text = tools.SDKPath });
		_NDK = AddRow("Android NDK", new TextBox { Text = tools.NDKPath });
		_ANT = AddRow("Apache ANT", new TextBox { Text = tools.ANTPath });
	}

	protected override void OnFormClosed(FormClosedEventArgs e)
	{
		base.OnFormClosed(e);
		if (DialogResult != DialogResult.OK)
			return;
		var settings = ObraVikGlobals.Instance.Settings;
		settings.Android.Tools.JDKPath = _JDK.Text;
		settings.Android.Tools.SDKPath = _SDK.Text;
		settings.Android.Tools.NDKPath = _NDK.Text;
		settings.Android.Tools.ANTPath = _ANT.Text;
		settings.Save();
	}

	/// <summary>The installed JDK: JAVA_HOME, else the registered current version; throws when there is none</summary>
	public static string DetectJdkPath()
	{
		string home = Environment.GetEnvironmentVariable("JAVA_HOME");
		if (!string.IsNullOrEmpty(home) && Directory.Exists(home))
			return home;
		using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\JavaSoft\Java Development Kit"))
		{
			string version = key?.GetValue("CurrentVersion") as string;
			using (var versionKey = version == null ? null : key.OpenSubKey(version))
				home = versionKey?.GetValue("JavaHome") as string;
		}
		if (string.IsNullOrEmpty(home) || !Directory.Exists(home))
			throw new Exception("No Java JDK is installed");
		return home;
	}
}

/// <summary>The Android frameworks installed beside the embedded packages (an XML file each)</summary>
class AndroidFrameworksWindow : AddInDialog
{
	public AndroidFrameworksWindow() : base("Android frameworks")
	{
		var list = AddRow("Installed", new ListBox());
		string root = Path.Combine(BSPManager.BaseDirectory, "AndroidFrameworks");
		if (Directory.Exists(root))
			foreach (string file in Directory.GetFiles(root, "*.xml", SearchOption.AllDirectories))
			{
				var framework = XmlTools.LoadObject<ObraVik.Android.Frameworks.AndroidFramework>(file);
				list.Items.Add(framework.Name + " " + framework.Version + " (" + Path.GetDirectoryName(file) + ")");
			}
	}
}

/// <summary>Whether the Android tools of the global settings are complete enough to build and debug apps</summary>
class AndroidCompatibilityWindow : AddInDialog
{
	public AndroidCompatibilityWindow() : base("Android compatibility")
	{
		var checks = ObraVikGlobals.Instance.Settings.AndroidChecks;
		AddRow("Android SDK", new Label { Text = checks.SDKValid ? "found" : "missing" });
		AddRow("Android SDK and NDK", new Label { Text = checks.SDKAndNDKValid ? "found" : "missing" });
		AddRow("Java JDK and Apache ANT", new Label { Text = checks.JDKAndANTValid ? "found" : "missing" });
	}
}

/// <summary>The include directories cached from remote machines, a cache a machine; Open manages one</summary>
class SymbolCacheManagerWindow : AddInDialog
{
	public SymbolCacheManagerWindow() : base("Remote source cache")
	{
		var cache = new ObraVik.DeviceIncludeCache();
		var list = AddRow("Machines", new ListBox());
		if (Directory.Exists(cache.DeviceIncludeDirs))
			foreach (string dir in Directory.GetDirectories(cache.DeviceIncludeDirs))
				list.Items.Add(cache.GetDeviceCacheDirectory(Path.GetFileName(dir), false));
		var open = AddRow("", new Button { Text = "Open" });
		open.Click += (s, e) =>
		{
			if (list.SelectedItem is ObraVik.DeviceIncludeCache.DeviceCache selected)
				using (var form = new ObraVik.Dialogs.DeviceCacheManagementForm(selected))
					form.ShowDialog(this);
		};
	}
}

/// <summary>The folders shared with remote machines (an SMB settings file a machine); Delete forgets a machine's</summary>
class SharedFolderConfigurationWindow : AddInDialog
{
	public static string SettingsDirectory => Path.Combine(BSPManager.BaseDirectory, "SharedFolders");

	public SharedFolderConfigurationWindow() : base("Shared folders")
	{
		var list = AddRow("Machines", new ListBox());
		if (Directory.Exists(SettingsDirectory))
			foreach (string file in Directory.GetFiles(SettingsDirectory, "*.xml"))
			{
				var settings = XmlTools.LoadObject<ObraVik.Mount_Manager.SMBSettingsForRemoteHost>(file);
				settings.XMLFileName = file;
				list.Items.Add(new KeyValuePair<string, ObraVik.Mount_Manager.SMBSettingsForRemoteHost>(settings.HostName + ": " + string.Join(", ", settings.SharedFolders.Select(f => f.FolderPath + " as " + f.ShareName)), settings));
			}
		list.DisplayMember = "Key";
		var delete = AddRow("", new Button { Text = "Delete" });
		delete.Click += (s, e) =>
		{
			if (list.SelectedItem is KeyValuePair<string, ObraVik.Mount_Manager.SMBSettingsForRemoteHost> selected)
			{
				File.Delete(selected.Value.XMLFileName);
				list.Items.Remove(selected);
			}
		};
	}
}

/// <summary>
/// Picks a Quick Debug preset, or makes one for a program run by the machine's gdb (or the gdb named), to start
/// debugging without a project.
/// </summary>
class QuickDebugWindow : AddInDialog
{
	readonly ComboBox _Presets = new ComboBox();
	readonly TextBox _Program = new TextBox(), _Arguments = new TextBox(), _Directory = new TextBox(), _GDB = new TextBox();
	readonly CheckBox _Save = new CheckBox { Text = "Save the preset" };

	public QuickDebugWindow() : base("Quick Debug")
	{
		_Presets.Items.AddRange(QuickDebugPreset.LoadAll().Cast<object>().ToArray());
		_Presets.SelectedIndexChanged += (s, e) =>
		{
			var settings = (_Presets.SelectedItem as QuickDebugPreset)?.Settings as ProgramQuickDebugSettings;
			_Program.Text = settings?.DebuggedProgram?.Command;
			_Arguments.Text = settings?.DebuggedProgram?.Arguments;
			_Directory.Text = settings?.DebuggedProgram?.WorkingDirectory;
			_GDB.Text = settings?.Toolchain?.GDB;
		};
		AddRow("Preset", _Presets);
		AddRow("Program", _Program);
		AddRow("Arguments", _Arguments);
		AddRow("Working directory", _Directory);
		AddRow("GDB (empty: gdb)", _GDB);
		AddRow("", _Save);
	}

	/// <summary>The preset with the program as the window shows it; null without a program</summary>
	public QuickDebugPreset GetCurrentPreset()
	{
		if (string.IsNullOrEmpty(_Program.Text))
			return null;
		var preset = _Presets.SelectedItem as QuickDebugPreset ?? new QuickDebugPreset { Name = string.IsNullOrEmpty(_Presets.Text) ? Path.GetFileNameWithoutExtension(_Program.Text) : _Presets.Text };
		var settings = preset.Settings as ProgramQuickDebugSettings ?? new ProgramQuickDebugSettings();
		settings.DebuggedProgram = new CommandLineAction { Command = _Program.Text, Arguments = _Arguments.Text, WorkingDirectory = _Directory.Text };
		if (!string.IsNullOrEmpty(_GDB.Text))
			settings.Toolchain = new ObraVik.Wizard.Toolchains.ToolchainDefinition { GDB = _GDB.Text };
		preset.Settings = settings;
		return preset;
	}

	public bool ShouldSaveCurrentPreset()
	{
		return _Save.Checked;
	}
}

/// <summary>Picks an Android Quick Debug preset, or makes one for an .apk file, to debug an app without a project</summary>
class AndroidQuickDebugWindow : AddInDialog
{
	readonly ComboBox _Presets = new ComboBox();
	readonly TextBox _APK = new TextBox(), _Activity = new TextBox(), _Libraries = new TextBox();
	readonly CheckBox _Save = new CheckBox { Text = "Save the preset" };

	public AndroidQuickDebugWindow() : base("Debug an Android app")
	{
		_Presets.Items.AddRange(AndroidQuickDebugPreset.LoadAll().Cast<object>().ToArray());
		_Presets.SelectedIndexChanged += (s, e) =>
		{
			var preset = _Presets.SelectedItem as AndroidQuickDebugPreset;
			_APK.Text = preset?.APKFile;
			_Activity.Text = preset?.StartupActivity;
			_Libraries.Text = preset?.LibraryDirectory;
		};
		AddRow("Preset", _Presets);
		AddRow(".apk file", _APK);
		AddRow("Startup activity", _Activity);
		AddRow("Native libraries", _Libraries);
		AddRow("", _Save);
	}

	public AndroidQuickDebugPreset GetCurrentPreset()
	{
		if (string.IsNullOrEmpty(_APK.Text))
			return null;
		var preset = _Presets.SelectedItem as AndroidQuickDebugPreset ?? new AndroidQuickDebugPreset { Name = string.IsNullOrEmpty(_Presets.Text) ? Path.GetFileNameWithoutExtension(_APK.Text) : _Presets.Text };
		preset.APKFile = _APK.Text;
		preset.StartupActivity = _Activity.Text;
		preset.LibraryDirectory = _Libraries.Text;
		return preset;
	}

	public bool ShouldSaveCurrentPreset()
	{
		return _Save.Checked;
	}
}

/// <summary>
/// Picks a folder whose source and header files (by the extensions of the global settings) are added to a
/// project, under the project folder it was opened on.
/// </summary>
class ImportFolderContentsWindow : AddInDialog
{
	readonly TextBox _Folder;
	readonly CheckBox _VirtualFolders = new CheckBox { Text = "Mirror the folders as virtual folders", Checked = true };
	readonly CheckBox _IncludeDirs = new CheckBox { Text = "Add the folders of the headers to the include directories", Checked = true };

	/// <summary>hostSettings: the project's build machine (its files are imported from the local copy); prefix: the project folder it goes to</summary>
	public ImportFolderContentsWindow(RemoteHostSettings hostSettings, string projectDirectory, string prefix) : base("Import folder")
	{
		_Folder = AddRow("Folder", new TextBox { Text = Path.Combine(projectDirectory, prefix) });
		if (hostSettings != null)
			AddRow("Build machine", new Label { Text = hostSettings.HostName });
		AddRow("", _VirtualFolders);
		AddRow("", _IncludeDirs);
	}

	static string[] Extensions(string list)
	{
		return string.IsNullOrEmpty(list) ? null : list.Split(new[] { ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.StartsWith("*") ? e.Substring(1) : e).ToArray();
	}

	public VirtualDirRecord GetInputDirItems()
	{
		var files = ObraVikGlobals.Instance.Settings.Common.Files;
		return SourceTreeScanner.ScanDirectory(_Folder.Text, false, Extensions(files.SourceExtensionsToImport), Extensions(files.HeaderExtensionsToImport), false);
	}

	public bool GetUseVirtualFolders() => _VirtualFolders.Checked;

	public bool GetAddIncludeDirectories() => _IncludeDirs.Checked;
}

/// <summary>The saved SSH connections to other machines (the port supplier's hosts): Add saves one, Delete forgets one</summary>
class ManageHostsWindow : AddInDialog
{
	readonly ListBox _Hosts;
	readonly TextBox _Host, _User, _Password;

	public ManageHostsWindow() : base("Saved hosts")
	{
		_Hosts = AddRow("Hosts", new ListBox());
		_Host = AddRow("Host", new TextBox());
		_User = AddRow("User name", new TextBox());
		_Password = AddRow("Password", new TextBox { UseSystemPasswordChar = true });
		var add = AddRow("", new Button { Text = "Add" });
		add.Click += (s, e) =>
		{
			new PortSupplierSettings.HostList().AddHost(new VisualTTY.SSHConnectionSettings
			{
				HostName = _Host.Text,
				UserName = _User.Text,
				AuthenticationType = VisualTTY.AuthType.Password,
				EncryptedSavedPassword = PasswordEncryption.Encrypt(_Password.Text, LinuxTarget.PasswordPurpose),
			});
			Reload();
		};
		var delete = AddRow("", new Button { Text = "Delete" });
		delete.Click += (s, e) =>
		{
			if (_Hosts.SelectedItem is VisualTTY.SSHConnectionSettings host)
			{
				File.Delete(host.FileName);
				Reload();
			}
		};
		Reload();
	}

	void Reload()
	{
		_Hosts.Items.Clear();
		_Hosts.Items.AddRange(new PortSupplierSettings.HostList().GetAllHosts().Cast<object>().ToArray());
	}
}

/// <summary>
/// Adds a configuration to a project: a copy of one of its Makefile configurations, with its own settings file
/// (the project's settings, built on the machine the dialog names).
/// </summary>
abstract class ConfigurationForm : AddInDialog
{
	readonly TextBox _Name;
	readonly ComboBox _Base = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };

	protected ConfigurationForm(string title) : base(title)
	{
		_Name = AddRow("Name", new TextBox());
		AddRow("Copy settings from", _Base);
		_Base.Format += (s, e) => e.Value = ((VSVersionAdapter.IVCConfiguration)e.ListItem).NameIncludingPlatform;
	}

	/// <summary>The project settings of the new configuration's machine</summary>
	protected abstract ObraVik.Backend.Subsystems.ProjectSubsystemSettingsBase CreateProjectSettings();

	/// <summary>Asks for the configuration; null when the user cancels</summary>
	public VSVersionAdapter.IVCConfiguration CreateConfiguration(ProjectSettingsBuilder project, IGeneratedProject adapter, string defaultName)
	{
		_Name.Text = defaultName;
		_Base.Items.AddRange(adapter.VCProject.Configurations.OfType<VSVersionAdapter.IMakeConfiguration>().Cast<object>().ToArray());
		if (_Base.Items.Count == 0)
			throw new Exception(Path.GetFileName(adapter.FullPath) + " has no Makefile configuration to copy");
		_Base.SelectedIndex = 0;
		if (ShowDialog() != DialogResult.OK)
			return null;

		var configuration = adapter.VCProject.AddMakeConfiguration((VSVersionAdapter.IMakeConfiguration)_Base.SelectedItem, _Name.Text);
		var settings = project.ProjectSettings;
		settings.Project = CreateProjectSettings();
		settings.SaveAsOrThrow(ObraVik.Wizard.ProjectWizardImpl.SettingsFilePath(Path.GetDirectoryName(adapter.FullPath), Path.GetFileNameWithoutExtension(adapter.FullPath), configuration));
		return configuration;
	}
}

/// <summary>A configuration built on this computer (MinGW, Cygwin or another Windows toolchain)</summary>
class WindowsConfigurationForm : ConfigurationForm
{
	public WindowsConfigurationForm() : base("New Windows configuration")
	{
	}

	protected override ObraVik.Backend.Subsystems.ProjectSubsystemSettingsBase CreateProjectSettings()
	{
		return new ObraVik.Backend.Subsystems.Project.WindowsProjectSubsystemSettings();
	}
}

/// <summary>A configuration built on a Linux machine reached over SSH</summary>
class LinuxConfigurationForm : ConfigurationForm
{
	readonly TextBox _Host, _User;

	public LinuxConfigurationForm() : base("New Linux configuration")
	{
		_Host = AddRow("Linux machine", new TextBox());
		_User = AddRow("User name", new TextBox());
	}

	protected override ObraVik.Backend.Subsystems.ProjectSubsystemSettingsBase CreateProjectSettings()
	{
		return new ObraVik.Backend.Subsystems.Project.LinuxProjectSubsystemSettings { BuildHost = new RemoteHostSettings { HostName = _Host.Text, UserName = _User.Text, Transport = TransportType.SSH } };
	}
}

/// <summary>
/// Saves the startup project (an embedded one) as a template of the embedded project wizard: its board profile
/// and its source files, under the name given.
/// </summary>
class ExportProjectTemplateWindow : AddInDialog
{
	readonly TextBox _Name;

	public ExportProjectTemplateWindow() : base("Export project template")
	{
		_Name = AddRow("Template name", new TextBox());
	}

	protected override void OnFormClosing(FormClosingEventArgs e)
	{
		base.OnFormClosing(e);
		if (DialogResult != DialogResult.OK)
			return;
		try
		{
			Export(PackageHost.SettingsManager?.GetBackend()?.GetStartupProjectSettings(), _Name.Text);
		}
		catch (Exception ex)
		{
			ErrorReporter.ReportException(ex);
			e.Cancel = true;
		}
	}

	static void Export(ObraVikProjectSettings2 settings, string name)
	{
		string profileFile = (settings?.Project as ObraVik.Backend.Subsystems.Project.EmbeddedProjectSubsystemSettings)?.EmbeddedProfileFile;
		if (profileFile == null)
			throw new Exception("The startup project is not an embedded project");
		if (string.IsNullOrWhiteSpace(name))
			throw new Exception("Please enter the template's name");
		string projectDir = Path.GetDirectoryName(Path.GetFullPath(settings.SavedFileName));
		var files = SourceTreeScanner.ScanDirectory(projectDir, false, null, null, false);
		var template = new ObraVik.Backend.UserProjectTemplate.EmbeddedUserProjectTemplate
		{
			Name = name,
			Profile = XmlTools.LoadObject<EmbeddedProfile>(Path.Combine(projectDir, profileFile)),
			RootVirtualFolder = ToVirtualSourceDir(files, projectDir),
		};
		XmlTools.SaveUnderLocalAppData(template, Path.Combine("ObraVik", "EmbeddedTemplates"), name, ".xml");
		string contents = Path.Combine(Path.GetDirectoryName(template.FileName), name);
		foreach (var file in files.AllFiles())
		{
			string target = Path.Combine(contents, ObraVik.Wizard.FileInfoHelper.CreatePseudoRelativeName(projectDir, file.FSPath, false));
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			File.Copy(file.FSPath, target, true);
		}
	}

	static VirtualSourceDir ToVirtualSourceDir(VirtualDirRecord dir, string projectDir)
	{
		return new VirtualSourceDir
		{
			Name = dir.ShortName,
			Files = dir.SourceFiles.Concat(dir.HeaderFiles).Select(f => ObraVik.Wizard.FileInfoHelper.CreatePseudoRelativeName(projectDir, f.FSPath, false)).ToArray(),
			Subdirs = dir.Subdirs.Select(d => ToVirtualSourceDir(d, projectDir)).ToArray(),
		};
	}
}

/// <summary>
/// Sets up a profiling session of the project's program: sampling at a rate, or instrumentation of the functions
/// the program can have instrumented (those its relocation records reach).
/// </summary>
class ProfilingMainWindow : AddInDialog
{
	readonly ComboBox _Mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
	readonly NumericUpDown _Rate = new NumericUpDown { Minimum = 1, Maximum = 100000 };
	readonly CheckedListBox _Functions = new CheckedListBox { CheckOnClick = true };
	readonly LanlaLix.ProfilingSettings _Settings;

	/// <summary>Raised when instrumentation is chosen for a program without relocation records; true when that was fixed (the program must be built again)</summary>
	public event Func<bool> PerformExtraValidation;

	public ProfilingMainWindow(LanlaLix.ProfilingSettings settings, string outputFile) : base("Profile " + Path.GetFileName(outputFile))
	{
		_Settings = settings;
		_Mode.Items.AddRange(new object[] { LanlaLix.ProfilingSettings.ProfilingMode.Sampling, LanlaLix.ProfilingSettings.ProfilingMode.Instrumentation });
		_Mode.SelectedItem = settings.Mode;
		_Rate.Value = Math.Max(1, settings.Sampling?.SamplingRate ?? 1000);
		using (var elf = new LanlaLix.Logic.Elf32File(outputFile))
			foreach (var function in elf.GetRelocationRelatedSymbols(LanlaLix.Logic.Elf32File.RelocationSearchOption.IncludeActualRelocsAndCalls, true, false).Select(f => f.RawName).Distinct().OrderBy(f => f))
				_Functions.Items.Add(function, settings.Instrumentation?.IncludedFunctions?.Contains(function) != false);
		AddRow("Mode", _Mode);
		AddRow("Samples per second", _Rate);
		AddRow("Instrumented functions", _Functions);
	}

	protected override void OnFormClosing(FormClosingEventArgs e)
	{
		base.OnFormClosing(e);
		if (DialogResult == DialogResult.OK && (LanlaLix.ProfilingSettings.ProfilingMode)_Mode.SelectedItem == LanlaLix.ProfilingSettings.ProfilingMode.Instrumentation && _Functions.Items.Count == 0 && PerformExtraValidation?.Invoke() == true)
			DialogResult = DialogResult.Cancel;
	}

	public LanlaLix.ProfilingSettings GetProfilingSettings()
	{
		_Settings.Mode = (LanlaLix.ProfilingSettings.ProfilingMode)_Mode.SelectedItem;
		_Settings.Sampling = new LanlaLix.ProfilingSettings.SamplingSettings { SamplingRate = (int)_Rate.Value, StartImmediately = true };
		_Settings.Instrumentation = new LanlaLix.ProfilingSettings.InstrumentationSettings
		{
			IncludedFunctions = _Functions.CheckedItems.Cast<string>().ToArray(),
			ExcludedFunctions = _Functions.Items.Cast<string>().Except(_Functions.CheckedItems.Cast<string>()).ToArray(),
		};
		return _Settings;
	}
}

/// <summary>
/// Where the profiling sessions of a solution are kept (a folder beside the solution) with the settings the
/// profiler was last started with.
/// </summary>
static class VSProfiler
{
	public static string GetProfilingSessionsFolder(ObraVikAddIn.VsProjectWrapper project)
	{
		return Path.Combine(project.SolutionPath, "ProfilingSessions");
	}

	static string SettingsFile(ObraVikAddIn.VsProjectWrapper project) => Path.Combine(GetProfilingSessionsFolder(project), "ProfilingSettings.xml");

	/// <summary>The settings the profiler of the solution was last started with (sampling when it never was)</summary>
	public static LanlaLix.ProfilingSettings GetNonVisualProfilingSettings(ObraVikAddIn.VsProjectWrapper project)
	{
		if (File.Exists(SettingsFile(project)))
			return XmlTools.LoadObject<LanlaLix.ProfilingSettings>(SettingsFile(project));
		return new LanlaLix.ProfilingSettings { Mode = LanlaLix.ProfilingSettings.ProfilingMode.Sampling, Sampling = new LanlaLix.ProfilingSettings.SamplingSettings { SamplingRate = 1000, StartImmediately = true } };
	}

	public static void SaveSettingsForSolution(ObraVikAddIn.VsProjectWrapper project, LanlaLix.ProfilingSettings settings)
	{
		if (settings != null)
			XmlTools.SaveObject(settings, SettingsFile(project));
	}

	/// <summary>The program the project builds, which the profiler reads; false (after telling why) when it is not built</summary>
	public static bool DetermineProfilerOutputFile(ProjectSettingsBuilder context, ObraVikAddIn.VsProjectWrapper project, out string outputFile)
	{
		string target = (context.ProjectSettings.Build as ObraVik.Backend.Subsystems.Build.BasicCustomBuildSubsystemSettings)?.AbsoluteTargetPath;
		outputFile = target == null ? null : context.ExpandVariables(target);
		if (outputFile != null && File.Exists(outputFile))
			return true;
		ErrorReporter.ShowError("Please build {0} before profiling it: {1} does not exist", project.ProjectName, outputFile ?? "its program");
		return false;
	}
}

namespace ObraVik.GUI.WPF
{
	/// <summary>
	/// The packages of the package catalog (toolchains, BSPs, frameworks ...) with what is installed of them,
	/// filtered by kind and toolchain type.
	/// </summary>
	public class PackageListDataObject
	{
		public GalleRio.FixedPackageFilter FixedPackageFilter;
		readonly ToolchainType _ToolchainType;

		/// <summary>catalog: the catalog to show (null: the one kept on this machine)</summary>
		public PackageListDataObject(ObraVik.Backend.DownloadablePackageCatalog catalog, ToolchainType toolchainType)
		{
			Catalog = catalog ?? ObraVik.Backend.DownloadablePackageCatalog.DownloadCatalog(false, false);
			_ToolchainType = toolchainType;
		}

		public readonly ObraVik.Backend.DownloadablePackageCatalog Catalog;

		public IEnumerable<ObraVik.Backend.DownloadablePackageCatalog.PackageSummary> Packages
		{
			get
			{
				foreach (var package in Catalog?.Packages ?? new ObraVik.Backend.DownloadablePackageCatalog.PackageSummary[0])
				{
					var toolchain = package as ObraVik.Backend.DownloadablePackageCatalog.ToolchainSummary;
					if (toolchain != null && _ToolchainType != ToolchainType.Unknown && toolchain.Type != _ToolchainType)
						continue;
					switch (FixedPackageFilter)
					{
						case GalleRio.FixedPackageFilter.Toolchains when toolchain == null:
						case GalleRio.FixedPackageFilter.BSPs when !(package is ObraVik.Backend.DownloadablePackageCatalog.BSPSummary):
						case GalleRio.FixedPackageFilter.EDPs when !(package is ObraVik.Backend.DownloadablePackageCatalog.EDPSummary):
						case GalleRio.FixedPackageFilter.EFPs when !(package is ObraVik.Backend.DownloadablePackageCatalog.EFPSummary):
						case GalleRio.FixedPackageFilter.Updates when !package.IsOldVersion:
							continue;
					}
					yield return package;
				}
			}
		}
	}

	/// <summary>Lists the catalog's packages; Install downloads and installs the selected ones</summary>
	class PackageManagerWindow : AddInDialog
	{
		public PackageManagerWindow(PackageListDataObject packages, GalleRio.FixedPackageFilter filter, ToolchainType toolchainType) : base("Embedded tools")
		{
			packages = packages ?? new PackageListDataObject(null, toolchainType);
			packages.FixedPackageFilter = filter;
			var list = AddRow("Packages", new ListBox { SelectionMode = SelectionMode.MultiExtended });
			foreach (var package in packages.Packages)
				list.Items.Add(new KeyValuePair<string, ObraVik.Backend.DownloadablePackageCatalog.PackageSummary>(package.UserFriendlyType + " " + (package.PackageDescription ?? package.PackageID) + " " + package.PackageVersion + (package.InstalledVersion != null ? " (installed: " + package.InstalledVersion + ")" : ""), package));
			list.DisplayMember = "Key";
			if (packages.Catalog == null)
				AddRow("", new Label { Text = "No package catalog is kept on this computer (" + ObraVik.Backend.DownloadablePackageCatalog.CatalogFile + ")", AutoSize = true });
			var install = AddRow("", new Button { Text = "Install" });
			install.Click += (s, e) =>
			{
				var jobs = list.SelectedItems.Cast<KeyValuePair<string, ObraVik.Backend.DownloadablePackageCatalog.PackageSummary>>().Select(p => p.Value.ToInstallationJob()).Where(j => j != null).ToList();
				if (ObraVik.Wizard.Toolchains.Installation.PackageInstaller.InstallPackages(jobs, ObraVikGlobals.Instance.Settings.Common.Other.DownloadThreads) > 0)
				{
					ObraVikGlobals.ResetDownloadablePackageCatalogTimestamp();
					ObraVikGlobals.Instance.ReloadExternalFrameworks();
				}
			};
		}
	}
}
