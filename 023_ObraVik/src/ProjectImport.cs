using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using Microsoft.Build.Construction;
using Microsoft.Build.Evaluation;
using ObraVik;
using ObraVik.Wizard.Toolchains;

/// <summary>
/// Adds files to a Visual C++ project file (.vcxproj) while the project is unloaded, much faster than through
/// Visual Studio's project model: sources as ClCompile items, headers as ClInclude items, with their virtual
/// folders in the project's .filters file.
/// </summary>
static class PackageImportMSBuild
{
	/// <summary>progress gets a line for each file added; filtersPath: the .filters file (beside the project when null)</summary>
	public static ProjectImportBuilder BeginProjectImport(string projectPath, ProgressReporter progress, string filtersPath)
	{
		return new ProjectImportBuilder(projectPath, filtersPath ?? projectPath + ".filters", progress);
	}
}

public class ProjectImportBuilder
{
	/// <summary>A file to add and the virtual folder it appears in ("" for the project's root)</summary>
	public class Instruction
	{
		public string FullPath;
		public string VirtualFolder;
		public bool IsHeader;
	}

	readonly string _ProjectPath, _FiltersPath;
	readonly ProgressReporter _Progress;
	readonly ProjectCollection _Collection = new ProjectCollection();
	readonly ProjectRootElement _Project, _Filters;

	public ProjectImportBuilder(string projectPath, string filtersPath, ProgressReporter progress)
	{
		_ProjectPath = projectPath;
		_FiltersPath = filtersPath;
		_Progress = progress;
		_Project = ProjectRootElement.Open(projectPath, _Collection, true);
		_Filters = File.Exists(filtersPath) ? ProjectRootElement.Open(filtersPath, _Collection, true) : ProjectRootElement.Create(filtersPath, _Collection);
	}

	/// <summary>Adds the files that the project does not have yet; with virtual folders they appear in their folders</summary>
	public void ImportFilesFromCustomSource(List<Instruction> files, bool useVirtualFolders)
	{
		string projectDir = Path.GetDirectoryName(Path.GetFullPath(_ProjectPath));
		var existing = new HashSet<string>(_Project.Items.Select(i => i.Include), StringComparer.InvariantCultureIgnoreCase);
		var folders = new HashSet<string>(_Filters.Items.Where(i => i.ItemType == "Filter").Select(i => i.Include), StringComparer.InvariantCultureIgnoreCase);
		foreach (var file in files)
		{
			string include = ObraVik.Wizard.FileInfoHelper.CreatePseudoRelativeName(projectDir, file.FullPath, false);
			if (!existing.Add(include))
				continue;
			string itemType = file.IsHeader ? "ClInclude" : "ClCompile";
			_Project.AddItem(itemType, include);
			_Progress?.OnMessageEx(file.FullPath);
			if (!useVirtualFolders || string.IsNullOrEmpty(file.VirtualFolder))
				continue;
			// Each enclosing folder is a filter of its own ("a", "a\b").
			string[] parts = file.VirtualFolder.Split('\\');
			for (int i = 1; i <= parts.Length; i++)
			{
				string folder = string.Join("\\", parts, 0, i);
				if (folders.Add(folder))
					_Filters.AddItem("Filter", folder).AddMetadata("UniqueIdentifier", Guid.NewGuid().ToString("B"));
			}
			_Filters.AddItem(itemType, include).AddMetadata("Filter", file.VirtualFolder);
		}
	}

	public void FinishProjectImport()
	{
		_Project.Save();
		if (_Filters.Items.Count > 0)
			_Filters.Save();
	}
}

/// <summary>
/// The MSBuild rule files of a toolchain (Rules\gcc.xml, Rules\link.xml: the property pages of the GCC platform's
/// compiler and linker), copied from the package's own.
/// </summary>
static class MSBuildRuleGenerator
{
	static readonly string[] RuleFiles = { "gcc.xml", "link.xml" };

	static string PackageRulesDirectory => Path.Combine(Path.GetDirectoryName(PackageHost.GetPackagePath()), "Rules");

	public static bool RulesExist(string toolchainDirectory)
	{
		return RuleFiles.All(f => File.Exists(Path.Combine(toolchainDirectory, "Rules", f)));
	}

	/// <summary>The toolchain of a project (its BSP and build machine do not change the rules); overwrite replaces rule files there already</summary>
	public static void Regenerate(ToolchainDefinition toolchain, LoadedBSP bsp, ProjectHost buildHost, bool overwrite)
	{
		string rules = Path.Combine(toolchain.Location, "Rules");
		Directory.CreateDirectory(rules);
		foreach (string file in RuleFiles)
			if (overwrite || !File.Exists(Path.Combine(rules, file)))
				File.Copy(Path.Combine(PackageRulesDirectory, file), Path.Combine(rules, file), true);
	}
}

/// <summary>
/// Converts a project built by a Makefile (through its settings files) to the package's MSBuild platform: the
/// project gets the platform's configurations of the same names, which MSBuild builds with the GCC rules.
/// </summary>
static class ConvertProjectToMSBuildUtils
{
	public const string PlatformName = "ObraVik";

	public static void Convert(IGeneratedProject project)
	{
		string[] configurations = project.VCProject.Configurations.Select(c => c.Name).Distinct().ToArray();
		if (configurations.Length == 0)
			throw new Exception(project.FullPath + " has no configurations to convert");
		project.VCProject.AddNewPlatformAndEnsureConfigurations(PlatformName, configurations);
		project.Save();
		ErrorReporter.ShowMessage("{0} now has the {1} platform with the configurations {2}. Select it in the configuration manager to build the project with MSBuild.", Path.GetFileName(project.FullPath), PlatformName, string.Join(", ", configurations));
	}
}
