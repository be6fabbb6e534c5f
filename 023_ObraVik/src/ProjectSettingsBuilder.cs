using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BSPEngine;
using GalleRio.CppEngine;
using ObraVik;
using ObraVik.Backend.Subsystems;
using ObraVik.Backend.Subsystems.Build;
using ObraVik.Backend.Subsystems.Build.Make;
using ObraVik.Backend.Subsystems.Build.MSBuild;
using ObraVik.Backend.Subsystems.Project;
using ObraVik.Builder;
using ObraVik.MSBuild;
using ObraVik.Wizard;
using ObraVik.Wizard.Toolchains;
using ObraVikProjectHelpers;
using VSVersionAdapter;
using ZalmeZa.Commands;

/// <summary>
/// A project's context that may be running the project's commands: disposing it (from any thread) ends the
/// commands it runs.
/// </summary>
public abstract class DisposableSettings : IDisposable
{
	public abstract void Dispose();
}

/// <summary>
/// What a project's context offers to the parts that work on the project (launchers, generators, dialogs): its
/// settings, its variables and the machines and packages it is built with.
/// </summary>
public interface IProjectEnvironment
{
	ObraVikProjectSettings2 ProjectSettings { get; }
	ObraVikSettings GlobalSettings { get; }
	/// <summary>Replaces the project's $(variables) in text (ProjectDir, SourceDir, BuildDir, TargetPath, the user's own)</summary>
	string ExpandVariables(string text);
	/// <summary>The machine that builds the project</summary>
	ProjectHost BuildHost { get; }
	/// <summary>The settings of the machine that builds the project; null for this one</summary>
	RemoteHostSettings HostSettings { get; }
	HostConnection GetBuildHost();
	/// <summary>The BSP of an embedded project's device; null for other projects and for a BSP that is not installed</summary>
	LoadedBSP GetBsp();
}

/// <summary>Switches that ProjectSettingsBuilder.AddLinkerSwitches adds to the linker's flags</summary>
[Flags]
public enum LinkerOptions
{
	None = 0,
	/// <summary>Keep the relocation records in the output (-Wl,--emit-relocs), as the profiler's instrumentation needs</summary>
	GenerateRelocations = 1,
}

/// <summary>
/// The context of a project's settings (.vgdbsettings): its variables and hosts, its custom actions, the flags
/// file that its generated makefile builds with, and the profile of its configuration that the C/C++ engine
/// (IntelliSense) gets.
/// </summary>
public class ProjectSettingsBuilder : DisposableSettings, IProjectEnvironment
{
	readonly ObraVikProjectSettings2 _Settings;
	readonly ObraVikSettings _GlobalSettings;
	readonly ConfigurationContext _Output;
	/// <summary>Set by Dispose in a context that runs commands; the commands it runs end then</summary>
	readonly ManualResetEvent _Cancel;
	/// <summary>Variables that the custom actions set (SetVariableFromFileAction, SetVariableFromCommandAction)</summary>
	readonly Dictionary<string, string> _ActionVariables = new Dictionary<string, string>();
	HostConnection _BuildHost;
	LoadedBSP _Bsp;
	bool _BspLoaded;
	ProjectFlagsFile _FlagsFile;
	bool _FlagsFileLoaded;
	CustomActionSet _CustomActions;
	IVCConfiguration _ProfileConfiguration;

	/// <summary>
	/// globalSettings: the package's when null. runsCommands: the context is opened to run the project's commands
	/// (custom actions, shortcuts, its program) rather than only to read and update its settings; disposing it ends
	/// the commands it is running. output gets every line the commands print (the package's log when null).
	/// </summary>
	public ProjectSettingsBuilder(ObraVikProjectSettings2 settings, ObraVikSettings globalSettings, bool runsCommands, ConfigurationContext output)
	{
		if (settings == null)
			throw new ArgumentNullException("settings", "The project settings could not be loaded");
		_Settings = settings;
		_GlobalSettings = globalSettings;
		_Output = output;
		if (runsCommands)
			_Cancel = new ManualResetEvent(false);
	}

	public ObraVikProjectSettings2 ProjectSettings => _Settings;

	public ObraVikSettings GlobalSettings => _GlobalSettings ?? ObraVikGlobals.Instance.Settings;

	/// <summary>The folder of the settings file, which is the project's</summary>
	public string ProjectDirectory => Path.GetDirectoryName(Path.GetFullPath(_Settings.SavedFileName));

	public override void Dispose()
	{
		_Cancel?.Set();
	}

	#region Variables and hosts

	Dictionary<string, string> GetVariables(Dictionary<string, string> environment)
	{
		var variables = BuildHelper.ProjectVariables(_Settings.SavedFileName, _Settings, environment);
		var custom = _Settings.Build as BasicCustomBuildSubsystemSettings;
		variables["BuildDir"] = BuildHelper.ExpandVariables(custom?.MainBuildDirectory ?? "$(ProjectDir)", variables);
		if (!string.IsNullOrEmpty(custom?.AbsoluteTargetPath))
			variables["TargetPath"] = BuildHelper.ExpandVariables(custom.AbsoluteTargetPath, variables);
		lock (_ActionVariables)
			foreach (var variable in _ActionVariables)
				variables[variable.Key] = variable.Value;
		return variables;
	}

	public string ExpandVariables(string text)
	{
		return BuildHelper.ExpandVariables(text, GetVariables(new Dictionary<string, string>()));
	}

	RemoteHostSettings BuildHostSettings => (_Settings.Project as LinuxProjectSubsystemSettings)?.BuildHost;

	/// <summary>The machine that the built program runs on: the deployment machine, else the build machine</summary>
	public RemoteHostSettings GetDeploymentHost()
	{
		var linux = _Settings.Project as LinuxProjectSubsystemSettings;
		return RemoteHostSettings.IsValid(linux?.DeploymentHost) ? linux.DeploymentHost : linux?.BuildHost;
	}

	public RemoteHostSettings HostSettings => BuildHostSettings;

	public ProjectHost BuildHost => GetBuildHost().Host;

	public HostConnection GetBuildHost()
	{
		return _BuildHost ?? (_BuildHost = new HostConnection(ProjectHost.Create(BuildHostSettings)));
	}

	/// <summary>The host that a command's settings name: "build machine" and "deployment machine" are the project's</summary>
	ProjectHost ResolveHost(RemoteHostSettings host)
	{
		if (host?.Transport == TransportType.BuiltinShortcut)
			host = host.HostName == "BuildMachine" ? BuildHostSettings : GetDeploymentHost();
		return ProjectHost.Create(host);
	}

	/// <summary>
	/// Runs a command of the project (its $(variables) expanded, with the user's variables promoted to the
	/// environment) on the machine it names, until it exits; returns its exit code. The context's output gets the
	/// command line, then every line the command prints; onLine gets the lines it prints.
	/// </summary>
	public int RunCommand(CommandLineAction command, Action<string> onLine)
	{
		var environment = new Dictionary<string, string>();
		var variables = GetVariables(environment);
		return ResolveHost(command.RemoteHost).RunCommand(command, variables, environment, new OutputForwarder(this, onLine), _Cancel);
	}

	class OutputForwarder : IBuildCallbacks
	{
		readonly ProjectSettingsBuilder _Context;
		readonly Action<string> _OnLine;
		/// <summary>The host reports the command line first</summary>
		bool _CommandLineSeen;

		public OutputForwarder(ProjectSettingsBuilder context, Action<string> onLine)
		{
			_Context = context;
			_OnLine = onLine;
		}

		public void LineReceived(string line)
		{
			if (_CommandLineSeen)
				_OnLine?.Invoke(line);
			_CommandLineSeen = true;
			_Context.WriteOutput(line);
		}
	}

	void WriteOutput(string line)
	{
		if (_Output != null)
			_Output.OnUnrecognizedGDBOutput(line, out bool consumed);
		else
			Logging.Logger.Log(line);
	}

	public LoadedBSP GetBsp()
	{
		if (!_BspLoaded)
		{
			_BspLoaded = true;
			string profileFile = (_Settings.Project as EmbeddedProjectSubsystemSettings)?.EmbeddedProfileFile;
			if (profileFile != null && File.Exists(Path.Combine(ProjectDirectory, profileFile)))
			{
				var profile = XmlTools.LoadObject<EmbeddedProfile>(Path.Combine(ProjectDirectory, profileFile));
				var toolchains = ObraVikGlobals.Instance.ToolchainManager;
				if (!string.IsNullOrEmpty(profile.BSPSubdirectory))
					_Bsp = LoadedBSP.Load(Path.Combine(ProjectDirectory, profile.BSPSubdirectory, "BSP.xml"), toolchains);
				else
					_Bsp = ObraVikGlobals.Instance.BSPManager.LoadBSPs(toolchains).FirstOrDefault(b => b.BSP.PackageID == profile.BspID);
			}
		}
		return _Bsp;
	}

	/// <summary>The toolchain that the project's build settings name; null when they name none</summary>
	public ToolchainDefinition GetToolchain()
	{
		return (_Settings.Build as BasicCustomBuildSubsystemSettings)?.Toolchain
			?? (_Settings.Build as MakeBuildSubsystemSettings)?.Toolchain
			?? (_Settings.Build as MSBuildSubsystemSettings)?.Toolchain;
	}

	public ProjectSubsystem GetProjectSubsystem()
	{
		return ProjectSubsystem.Create(_Settings);
	}

	#endregion

	#region Custom actions

	/// <summary>The project's custom shortcuts (the Custom Actions menu and toolbar)</summary>
	public CustomActionSet CustomActions => _CustomActions ?? (_CustomActions = new CustomActionSet(this, _Settings.CustomShortcuts?.Shortcuts));

	/// <summary>Runs the actions of a list in turn (those marked SkipWhenRunningCommandList aside); the first that fails throws</summary>
	public void RunActions(IEnumerable<CustomActionBase> actions)
	{
		if (actions == null)
			return;
		foreach (var action in actions)
			if (action != null && !action.SkipWhenRunningCommandList)
				RunAction(action);
	}

	void RunAction(CustomActionBase action)
	{
		if (action is CustomActionWithSingleHost single && !(action is CommandLineAction) && ResolveHost(single.RemoteHost) is SshHost remote)
			throw new NotSupportedException(string.Format("\"{0}\" runs on the remote host {1}, not on this machine", action, remote.Settings.ShortName));

		if (action is CommandLineAction command)
		{
			var output = new List<string>();
			int exitCode = RunCommand(command, output.Add);
			if (exitCode != 0)
				throw new Exception(string.Format("{0} exited with code {1}", ExpandVariables(command.Command), exitCode));
			if (action is SetVariableFromCommandAction setFromCommand)
				SetActionVariable(setFromCommand.VariableName, SetVariableFromCommandAction.ParseOutput(setFromCommand.RegularExpression, output.ToArray()));
		}
		else if (action is SetVariableFromFileAction setFromFile)
			SetActionVariable(setFromFile.VariableName, File.ReadAllText(ExpandVariables(setFromFile.FilePath)).Trim());
		else if (action is FileTransferAction file)
		{
			if (RemoteHostSettings.IsValid(file.SourceHost) || RemoteHostSettings.IsValid(file.DestinationHost))
				throw new NotSupportedException(string.Format("\"{0}\" involves a remote host, not this machine alone", action));
			string destination = ExpandVariables(file.DestinationFilePath);
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination)));
			File.Copy(ExpandVariables(file.SourceFilePath), destination, true);
		}
		else if (action is DirectoryTransferAction directory)
		{
			if (RemoteHostSettings.IsValid(directory.SourceHost))
				throw new NotSupportedException(string.Format("\"{0}\" copies from the remote host {1}, not from this machine", action, directory.SourceHost.ShortName));
			DirectoryReader.CopyDirectory(ExpandVariables(directory.SourceDirectoryPath), ExpandVariables(directory.DestinationDirectoryPath), null);
		}
		else
			throw new NotSupportedException(string.Format("\"{0}\" needs a remote or Android machine, which this one is not", action));
	}

	void SetActionVariable(string name, string value)
	{
		lock (_ActionVariables)
			_ActionVariables[name] = value;
	}

	#endregion

	#region Flags file and include directories

	/// <summary>The flags file (Debug.mak ...) that the project's generated makefile builds with; null for other builds</summary>
	ProjectFlagsFile GetFlagsFile()
	{
		if (!_FlagsFileLoaded)
		{
			_FlagsFileLoaded = true;
			var make = _Settings.Build as MakeBuildSubsystemSettings;
			if (make?.MakeConfigurationName != null && File.Exists(Path.Combine(ProjectDirectory, make.MakeConfigurationName + ".mak")))
				_FlagsFile = ProjectFlagsFile.Import(make.MakeConfigurationName, ProjectDirectory);
		}
		return _FlagsFile;
	}

	ProjectFlagsFile GetFlagsFileOrThrow()
	{
		return GetFlagsFile() ?? throw new NotSupportedException("The build settings of " + Path.GetFileName(_Settings.SavedFileName) + " are not a generated makefile's: they cannot be edited here");
	}

	/// <summary>The make target that builds the project with its flags file</summary>
	public class MakeTarget
	{
		readonly ProjectSettingsBuilder _Context;

		internal MakeTarget(ProjectSettingsBuilder context)
		{
			_Context = context;
		}

		/// <summary>
		/// Whether the target takes its include directories and flags from the flags file that this context
		/// updates, so that make uses a change there on its next run (false: the build settings cannot be edited).
		/// </summary>
		public bool RunMakeToUpdateIfNecessary()
		{
			return _Context.GetFlagsFile() != null;
		}
	}

	public MakeTarget GetMainMakeTarget()
	{
		return new MakeTarget(this);
	}

	public void AddLinkerSwitches(LinkerOptions options)
	{
		var flags = GetFlagsFileOrThrow().extraFlags;
		if ((options & LinkerOptions.GenerateRelocations) != 0 && !flags.LDFLAGS.Contains("--emit-relocs"))
			flags.LDFLAGS = (flags.LDFLAGS + " -Wl,--emit-relocs").Trim();
	}

	/// <summary>
	/// A directory as IntelliSense (the local path) and the build (relative to the project, or as the build
	/// machine sees it through the project's source directory mapping) name it.
	/// </summary>
	public AutoDiscoveredDirectory MapDirectoryPath(string directory)
	{
		string local = Path.GetFullPath(directory);
		string build;
		if ((local + Path.DirectorySeparatorChar).StartsWith(ProjectDirectory + Path.DirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase))
			build = FileInfoHelper.CreatePseudoRelativeName(ProjectDirectory, local, false);
		else
			build = _Settings.Project?.CustomSourceDirectories?.LocalSourcePathToGDBSourcePath(local, new BuildHelper.VariableExpander(GetVariables(new Dictionary<string, string>()))) ?? local;
		return new AutoDiscoveredDirectory { IntelliSensePath = local, BuildPath = build.Replace('\\', '/') };
	}

	/// <summary>A directory the user chose (e.g. the folder of imported headers)</summary>
	public AutoDiscoveredDirectory GetManualDir(string directory)
	{
		return MapDirectoryPath(directory);
	}

	/// <summary>
	/// Adds the directories to the include path of the configuration's IntelliSense (when a configuration is
	/// given) and, with addToBuildSettings, to the include directories of the flags file.
	/// </summary>
	public void UpdateAutoDiscoveredDirectories(IEnumerable<AutoDiscoveredDirectory> directories, IGeneratedProject project, IVCConfiguration configuration, bool addToBuildSettings)
	{
		var list = directories.ToList();
		if (configuration != null)
			SetIntelliSenseIncludePath(configuration, GetIntelliSenseIncludePath(configuration).Concat(list.Select(d => d.IntelliSensePath)).Distinct(StringComparer.InvariantCultureIgnoreCase));
		if (addToBuildSettings)
		{
			var flags = GetFlagsFileOrThrow().extraFlags;
			foreach (var dir in list)
				if (!flags.RawIncludeDirs.Contains(dir.BuildPath))
					flags.RawIncludeDirs.Add(dir.BuildPath);
		}
	}

	/// <summary>UpdateAutoDiscoveredDirectories, then with saveToFile the flags file is written</summary>
	public void SaveAutoDiscoveredIncludeDirectories(IEnumerable<AutoDiscoveredDirectory> directories, IGeneratedProject project, IVCConfiguration configuration, bool saveToFile)
	{
		UpdateAutoDiscoveredDirectories(directories, project, configuration, saveToFile);
		if (saveToFile)
			GetFlagsFile().Save(ProjectDirectory, configuration);
	}

	/// <summary>
	/// Writes the flags file (when the build has one) and saves the project (configuration: the one whose
	/// IntelliSense settings changed; all changes are in the project that is saved).
	/// </summary>
	public void UpdateMakefile(IGeneratedProject project, IVCConfiguration configuration)
	{
		GetFlagsFile()?.Save(ProjectDirectory, configuration);
		UpdateProject(project, configuration);
	}

	/// <summary>Saves the project, whose configurations' IntelliSense settings this context changed</summary>
	public void UpdateProject(IGeneratedProject project, IVCConfiguration configuration)
	{
		project?.Save();
	}

	static IEnumerable<string> SplitList(string list)
	{
		return (list ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s != "");
	}

	static IEnumerable<string> GetIntelliSenseIncludePath(IVCConfiguration configuration)
	{
		if (configuration is IMakeConfiguration make)
			return SplitList(make.IncludePaths);
		if (configuration is IMSBuildConfiguration msbuild)
			return SplitList(msbuild.IncludeDirectories);
		return new string[0];
	}

	static void SetIntelliSenseIncludePath(IVCConfiguration configuration, IEnumerable<string> directories)
	{
		if (configuration is IMakeConfiguration make)
			make.IncludePaths = string.Join(";", directories);
		else if (configuration is IMSBuildConfiguration msbuild)
			msbuild.IncludeDirectories = string.Join(";", directories);
	}

	#endregion

	#region The C/C++ engine's profile

	/// <summary>
	/// The compiler arguments that the C/C++ engine parses the configuration's sources with: the include
	/// directories and macros of the build (the flags file of a generated makefile; the configuration's own for
	/// a native MSBuild configuration and for other builds) and the flags of the build that the engine's filters
	/// (lang.GetCFLAGSFilters) let through; the settings and flags files are the profile's dependencies.
	/// </summary>
	public CodeSenseProfile BuildCppEngineProfile(IGeneratedProject project, IVCConfiguration configuration, ICppLanguageService lang, bool isNativeMSBuildConfiguration)
	{
		string projectDir = Path.GetDirectoryName(Path.GetFullPath(project.FullPath));
		var common = new List<string>();
		var dependencies = new List<string> { FileInfoHelper.CreatePseudoRelativeName(projectDir, _Settings.SavedFileName, false) };
		string cflags = null, cxxflags = null;
		var flags = GetFlagsFile();

		if (isNativeMSBuildConfiguration && configuration is IMSBuildConfiguration msbuild)
		{
			common.AddRange(SplitList(msbuild.IncludeDirectories).Select(d => "-I" + Path.Combine(projectDir, d)));
			common.AddRange(SplitList(msbuild.PreprocessorMacros).Select(m => "-D" + m));
		}
		else if (flags != null)
		{
			var makeVariables = GetVariables(new Dictionary<string, string>());
			foreach (var line in flags.AdditionalLines)
			{
				int idx = line.IndexOf(" := ");
				if (idx > 0)
					makeVariables[line.Substring(0, idx).Trim()] = BuildHelper.ExpandVariables(line.Substring(idx + 4).Trim(), makeVariables);
			}
			common.AddRange(flags.extraFlags.RawIncludeDirs.Select(d => "-I" + Path.Combine(ProjectDirectory, BuildHelper.ExpandVariables(d, makeVariables))));
			common.AddRange(flags.extraFlags.PreprocessorMacros.Select(m => "-D" + m));
			cflags = flags.extraFlags.CFLAGS;
			cxxflags = flags.extraFlags.CXXFLAGS;
			dependencies.Add(FileInfoHelper.CreatePseudoRelativeName(projectDir, Path.Combine(ProjectDirectory, flags.FileName), false));
		}
		else if (configuration is IMakeConfiguration make)
		{
			common.AddRange(SplitList(make.PreprocessorDefinitions).Select(m => "-D" + m));
			foreach (var file in SplitList(make.ForcedIncludes))
			{
				common.Add("-include");
				common.Add(file);
			}
		}

		var filters = lang?.GetCFLAGSFilters(_Settings.SavedFileName);
		_ProfileConfiguration = configuration;
		var profile = new CodeSenseProfile
		{
			ConfigurationAndPlatform = configuration.NameIncludingPlatform,
			ProjectPath = project.FullPath,
			ProviderSpecificTag = _Settings.SavedFileName,
			Timestamp = DateTime.Now,
			DefaultCFLAGS = common.Concat(FilterFlags(cflags, filters)).ToList(),
			DefaultCXXFLAGS = common.Concat(FilterFlags(cxxflags, filters)).ToList(),
			DependenciesRelativeToProject = dependencies.ToArray(),
			AttachToMSBuildProperties = isNativeMSBuildConfiguration,
		};
		if (!string.IsNullOrEmpty(_Settings.CodeSense.ExternalSourceFileList))
			profile.ExternalSourceSetFiles = new[] { Path.Combine(ProjectDirectory, ExpandVariables(_Settings.CodeSense.ExternalSourceFileList)) };
		return profile;
	}

	/// <summary>The flags of the text that the filters keep, each with its argument when it takes one</summary>
	static IEnumerable<string> FilterFlags(string flags, CFLAGSFilters filters)
	{
		var tokens = (flags ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
		for (int i = 0; i < tokens.Length; i++)
		{
			bool hasArg = false;
			if (filters != null && filters.ShouldSkipFlag(tokens[i], out hasArg))
				continue;
			yield return tokens[i];
			if (hasArg && i + 1 < tokens.Length)
				yield return tokens[++i];
		}
	}

	/// <summary>
	/// Adds the directories of the IntelliSense include path of the profile's configuration (those that header
	/// discovery saved there, and the compiler's) that the profile lacks; those missing on this machine are
	/// reported to lang's log and left out.
	/// </summary>
	public void AddAutoDiscoveredIncludes(CodeSenseProfile profile, ICppLanguageService lang)
	{
		if (_ProfileConfiguration == null)
			return;
		string projectDir = Path.GetDirectoryName(Path.GetFullPath(profile.ProjectPath));
		foreach (var dir in GetIntelliSenseIncludePath(_ProfileConfiguration).Select(d => Path.Combine(projectDir, d)))
		{
			string flag = "-I" + dir;
			if (profile.DefaultCFLAGS.Contains(flag))
				continue;
			if (!Directory.Exists(dir))
			{
				lang?.ReportLogLine(false, "Include directory " + dir + " of " + profile.ConfigurationAndPlatform + " does not exist");
				continue;
			}
			profile.DefaultCFLAGS.Add(flag);
			profile.DefaultCXXFLAGS?.Add(flag);
		}
	}

	#endregion
}

/// <summary>The named action lists of a project (its custom shortcuts), as its menus list and run them</summary>
public class CustomActionSet
{
	readonly ProjectSettingsBuilder _Context;
	readonly List<NamedCustomActionList> _Lists;

	public CustomActionSet(ProjectSettingsBuilder context, IEnumerable<NamedCustomActionList> lists)
	{
		_Context = context;
		_Lists = (lists ?? new NamedCustomActionList[0]).Where(l => l != null).ToList();
	}

	public int GetActionCount() => _Lists.Count;

	public string GetActionName(int index) => _Lists[index].GetName();

	/// <summary>Runs the list in the background; a failure is reported to the user</summary>
	public Thread ExecuteAction(int index)
	{
		var list = _Lists[index];
		var thread = new Thread(() =>
		{
			try
			{
				_Context.RunActions(list.List);
			}
			catch (Exception e)
			{
				ErrorReporter.ReportException(e, "Failed to run " + list.GetName());
			}
		}) { IsBackground = true, Name = "Custom action: " + list.GetName() };
		thread.Start();
		return thread;
	}
}
