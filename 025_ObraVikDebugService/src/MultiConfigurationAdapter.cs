/*
 * Wraps a Visual C++ project configuration behind the IVCConfiguration interfaces: a base adapter
 * covers shared settings, and two subclasses cover NMake-driven and compiler/linker-driven
 * configurations. Switching kind goes through the ConvertTo methods. They change the type on the
 * wrapped VCConfiguration and return a new adapter of the matching subclass, while each subclass
 * returns itself for its own kind. Reads and writes go straight to the wrapped configuration and
 * its tools. Design-time builds and property-change subscriptions reach non-public members of the
 * configuration by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Windows.Forms;
using Microsoft.VisualStudio.VCProjectEngine;

using VSVersionAdapter;

using EnvDTE;
using EnvDTE80;


internal class VcConfigurationAdapter : IVCConfiguration
{
	/// <summary>
	/// Subclasses fetch their tools from this in their constructors.
	/// </summary>
	protected VCConfiguration config;
	protected VcConfigurationAdapter(VCConfiguration innerConfig) {config = innerConfig;}
	
	public void Remove()
	{
		(config.project as VCProject).RemoveConfiguration(config);
		// After this, any member that dereferences config throws NullReferenceException.
		config = null;
	}

	public string Name
	{
		get { return config.ConfigurationName; }
		// A null name is stored as an empty string.
		set { config.ConfigurationName = value != null ? value : ""; }
	}

	public string NameIncludingPlatform
	{
		get { return config.Name; }
		set { config.Name = value != null ? value : ""; }
	}
	
	public bool IsMakefileConfiguration
	{
		// A makefile configuration is recognised only by typeUnknown, the value
		// ConvertToMakefileConfiguration writes.
		get { return config.ConfigurationType == ConfigurationTypes.typeUnknown; }
	}
	
	public string OutputDirectoryName
	{
		get { return config.OutputDirectory; }
		set { config.OutputDirectory = value; }
	}
	
	public virtual IMakeConfiguration ConvertToMakefileConfiguration()
	{
		// The type changes on the wrapped configuration itself, so the old adapter also reports
		// IsMakefileConfiguration as true afterwards.
		config.ConfigurationType = ConfigurationTypes.typeUnknown;
		return new MakeConfigurationAdapter(config);
	}
	
	public virtual IMSBuildConfiguration ConvertToMSBuildConfiguration()
	{
		config.ConfigurationType = ConfigurationTypes.typeApplication;
		return new MSBuildConfigurationAdapter(config);
	}

	public void DisableDefaultIncludeDirs()
	{
		var platform = (VCPlatform)config.Platform;
		
		// The platform's directory lists are cleared to empty strings, not null.
		platform.IncludeDirectories = "";
		platform.ReferenceDirectories = "";
		platform.LibraryDirectories = "";
	}
	
	public string PlatformAndConfigSuffix
	{
		// Returned verbatim, with $(Configuration) and $(Platform) left unexpanded.
		get { return " \"/config:$(Configuration)\" \"/platform:$(Platform)\""; }
	}
	
	public string PlatformName
	{
		get
		{
			var platform = (VCPlatform)config.Platform;
			return platform.Name;
		}
	}
	
	public string ExpandMacros(string pattern) {return config.Evaluate(pattern);}
	
	public string GetCustomPropertyValue(string rulesetName, string propName, bool evaluate)
	{
		var storage = config.Rules.Item(rulesetName) as IVCRulePropertyStorage;
		// The as-cast gives null when the looked-up rule is not property storage, and that is
		// reported with the ruleset name.
		if (storage == null)
			throw new ArgumentException("Invalid ruleset name: " + rulesetName);
			
		// With evaluate false the stored text keeps its macros, and with true it is resolved.
		if (!evaluate)
			return storage.GetUnevaluatedPropertyValue(propName);
		else
			return storage.GetEvaluatedPropertyValue(propName);
	}
	
	public void SetCustomPropertyValue(string rulesetName, string propName, string value)
	{
		var storage = config.Rules.Item(rulesetName) as IVCRulePropertyStorage;
		if (storage == null)
			throw new ArgumentException("Invalid ruleset name: " + rulesetName);
		storage.SetPropertyValue(propName, value);
	}
	
	public IMSBuildResultWrapper BuildDesignTimeTargets(params string[] targetNames)
	{
		// Reads the non-public instance property BuildProject by reflection, and throws here if
		// that property is absent.
		var buildProject = config.GetType().GetProperty("BuildProject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(config, new object[0]) as Microsoft.VisualStudio.ProjectSystem.Build.IBuildProject;
		var cancellationSource = new System.Threading.CancellationTokenSource();
		
		System.Threading.Tasks.Task<Microsoft.VisualStudio.ProjectSystem.Build.IBuildResult> task = buildProject.BuildAsync(targetNames, cancellationSource.Token, true, null, null, Microsoft.VisualStudio.ProjectSystem.Build.BuildRequestPriority.High, null, null);
		var frm = new AsyncWaitForm(task, "Querying IntelliSense settings...", cancellationSource);
		// Blocks the caller modally while the build runs, and the dialog can cancel it through the
		// token.
		frm.ShowDialog();
		
		if (frm.Cancelled)
			throw new OperationCanceledException();
		
		// An unfinished task is treated as cancelled, because Result would otherwise block. A
		// faulted task counts as completed, so Result then throws AggregateException.
		if (!task.IsCompleted)
			throw new OperationCanceledException();
		
		return new BuildResultWrapper(task.Result);
	}
	
	private class BuildResultWrapper : IMSBuildResultWrapper
	{
		private Microsoft.VisualStudio.ProjectSystem.Build.IBuildResult result;
		
		public BuildResultWrapper(Microsoft.VisualStudio.ProjectSystem.Build.IBuildResult result) {this.result = result;}
		
		private class TaskItemAdapter : IMSBuildTargetItem
		{
			private Microsoft.Build.Framework.ITaskItem item;
			public TaskItemAdapter(Microsoft.Build.Framework.ITaskItem item) {this.item = item;}
			
			public string RelativePath { get {return item.ItemSpec;} }
			public string GetMetadata(string name) {return item.GetMetadata(name);}
		}
		
		private class TargetOutputAdapter : IMSBuildTargetOutput
		{
			private Microsoft.Build.Execution.TargetResult result;
			public TargetOutputAdapter(Microsoft.Build.Execution.TargetResult result) {this.result = result;}
			
			public System.Collections.Generic.IEnumerable<IMSBuildTargetItem> Items
			{
				// Select is lazy, so each enumeration wraps the items afresh.
				get {return result.Items.Select(p => new TaskItemAdapter(p));}
			}
		}
		
		public IMSBuildTargetOutput GetTargetOutput(string targetName)
		{
			// The dictionary indexer throws when targetName has no result.
			return new TargetOutputAdapter(result.MSBuildResult.ResultsByTarget[targetName]);
		}
	}

	public bool TryRegisterPropertyChangeHandler(EventHandler handler)
	{
		try
		{
			// Uses the same reflection approach, and any failure here (missing property, wrong
			// type, null provider) is caught and returns false.
			var provider = (Microsoft.VisualStudio.ProjectSystem.Properties.IProjectPropertiesProvider)config.GetType().GetProperty("ProjectPropertiesProvider", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(config, new object[0]);
			provider.ProjectPropertyChanged += async (o, ea) => handler(o, ea);
			return true;
		}
		catch { return false; }
	}
}

internal class MakeConfigurationAdapter : VcConfigurationAdapter, IMakeConfiguration
{
	private VCNMakeTool tool;
	
	public MakeConfigurationAdapter(VCConfiguration innerConfig) : base(innerConfig)
	{
		// The NMake tool is looked up by name and is null when the configuration has no such tool.
		tool = (VCNMakeTool) ((IVCCollection)config.Tools).Item("VCNMakeTool");
	}
	
	/// <summary>
	/// Copies settings from an earlier configuration; the order follows the setters, and
	/// ForcedIncludes is not copied.
	/// </summary>
	public MakeConfigurationAdapter(VCConfiguration innerConfig, IMakeConfiguration prevConfig) : this(innerConfig)
	{
		// A null prevConfig leaves the tool's current values untouched.
		if (prevConfig != null)
		{
			BuildCommand = prevConfig.BuildCommand;
			RebuildCommandLine = prevConfig.RebuildCommandLine;
			CleanCommand = prevConfig.CleanCommand;
			MainExecutable = prevConfig.MainExecutable;
			IncludePaths = prevConfig.IncludePaths;
			PreprocessorDefinitions = prevConfig.PreprocessorDefinitions;
		}
	}
	
	/// <summary>
	/// Already a makefile adapter, so the type is not rewritten.
	/// </summary>
	public override IMakeConfiguration ConvertToMakefileConfiguration() {return this;}

	public string BuildCommand
	{
		get { return tool.BuildCommandLine; }
		// A missing tool gets a descriptive exception here instead of a bare one.
		set { if (tool == null) throw new System.NullReferenceException("NMake tool not available for current configuration"); tool.BuildCommandLine = value != null ? value : ""; }
	}
	
	public string CleanCommand
	{
		get { return tool.CleanCommandLine; }
		set { tool.CleanCommandLine = value != null ? value : ""; }
	}
	
	public string MainExecutable
	{
		get { return tool.Output; }
		set { tool.Output = value != null ? value : ""; }
	}
	
	public string RebuildCommandLine
	{
		get { return tool.ReBuildCommandLine; }
		set { tool.ReBuildCommandLine = value != null ? value : ""; }
	}
	
	public string IncludePaths
	{
		// Yields "" when there is no NMake tool, so this getter works on any configuration.
		get { return tool != null ? tool.IncludeSearchPath : ""; }
		set { tool.IncludeSearchPath = value != null ? value : ""; }
	}
	
	public string ForcedIncludes
	{
		get { return tool.ForcedIncludes; }
		set { tool.ForcedIncludes = value != null ? value : ""; }
	}
	
	public string PreprocessorDefinitions
	{
		get { return tool.PreprocessorDefinitions; }
		set { tool.PreprocessorDefinitions = value != null ? value : ""; }
	}
}

internal class MSBuildConfigurationAdapter : VcConfigurationAdapter, IMSBuildConfiguration
{
	private VCCLCompilerTool compilerTool;
	private VCLinkerTool linkerTool;
	private VCDebugSettings debugSettings;

	public MSBuildConfigurationAdapter(VCConfiguration innerConfig) : base(innerConfig)
	{
		// Compiler, linker and debug settings are fetched once, and all later accesses go through
		// these references.
		compilerTool = (VCCLCompilerTool) ((IVCCollection)config.Tools).Item("VCCLCompilerTool");
		linkerTool = (VCLinkerTool) ((IVCCollection)config.Tools).Item("VCLinkerTool");
		debugSettings = (VCDebugSettings) config.DebugSettings;
	}
	
	public override IMSBuildConfiguration ConvertToMSBuildConfiguration() {return this;}

	public string IncludeDirectories
	{
		get { return compilerTool.AdditionalIncludeDirectories; }
		// Values pass through unchanged, null included, unlike the makefile adapter, which
		// substitutes "".
		set { compilerTool.AdditionalIncludeDirectories = value; }
	}
	
	public string PreprocessorMacros
	{
		get { return compilerTool.PreprocessorDefinitions; }
		set { compilerTool.PreprocessorDefinitions = value; }
	}

	public string AdditionalDependencies
	{
		get { return linkerTool.AdditionalDependencies; }
		set { linkerTool.AdditionalDependencies = value; }
	}
	
	public string AdditionalLibraryDirectories
	{
		get { return linkerTool.AdditionalLibraryDirectories; }
		set { linkerTool.AdditionalLibraryDirectories = value; }
	}
	
	public void SetBasicSettings(bool debug)
	{
		// Linker debug info is on in both modes. debug=true gives edit-and-continue info with no
		// optimization, and false gives plain debug info with full optimization.
		linkerTool.GenerateDebugInformation = true;
		compilerTool.DebugInformationFormat = debug ? debugOption.debugEditAndContinue : debugOption.debugEnabled;
		compilerTool.Optimization = debug ? optimizeOption.optimizeDisabled : optimizeOption.optimizeFull;
	}
	
	public string DebugDirectory
	{
		get { return debugSettings.WorkingDirectory; }
		// Sets the working directory the debugger uses when starting the program.
		set { debugSettings.WorkingDirectory = value; }
	}
}
