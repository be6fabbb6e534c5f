/*
 * Contracts for Visual C++ project handling: a factory either creates a new project or attaches to
 * an existing EnvDTE project, and the resulting project exposes folders, files and build
 * configurations. Configurations come in a make-style and an MSBuild-style variant. Both variants
 * extend the common configuration contract and add their own command or directory settings. File
 * and folder objects are reached through the project or its folders and carry per-configuration
 * build exclusion.
 */
using System;
using System.Collections.Generic;
using VSVersionAdapter;

namespace VSVersionAdapter
{
	/// <summary>
	/// Takes a file extension, which the parameter name expects in lowercase, and returns a bool
	/// verdict for that extension.
	/// </summary>
	public delegate bool ExtensionFilter(string lowercaseExtension);
	public interface IVCProject
	{
		string Name { get; }
		string FullPath { get; }

		IProjectFolder SourceFilesFolder { get; }
		IProjectFolder HeaderFilesFolder { get; }

		IProjectFolder CreateVirtualFolder(string name, string filter);
		IVCConfiguration[] Configurations { get; }
		/// <summary>
		/// The new make configuration is derived from the given base configuration and named
		/// newName.
		/// </summary>
		IMakeConfiguration AddMakeConfiguration(IMakeConfiguration baseConfig, string newName);
		IMSBuildConfiguration AddMSBuildConfiguration(string newName);
		string[] AllFiles { get; }
		/// <summary>
		/// The filter narrows the result to files whose extension it accepts, for the configuration
		/// named cfgName.
		/// </summary>
		string[] GetExcludedFilesForConfiguration(string cfgName, ExtensionFilter filter);
		void AddFile(string fullPath);
		string[] ReferencedProjectFullPaths { get; }
		object Object { get; }
		List<IVCProject> AllSolutionProjects { get; }
		/// <summary>
		/// Both paths are relative. The bool result reports whether the replacement took place.
		/// </summary>
		bool ReplaceFile(string oldRelativePath, string newRelativePath);
		/// <summary>
		/// Rebinds this wrapper to a project object obtained after a reload, so callers can keep
		/// using the same IVCProject.
		/// </summary>
		void ReattachToReloadedProject(EnvDTE.Project prj);
		void AddProjectReference(EnvDTE.Project prj);
		/// <summary>
		/// The Try prefix and the plain return type imply that a missing file yields no object
		/// rather than an error.
		/// </summary>
		IProjectFile TryGetFileByName(string name);
		IProjectFolder TryCreateFolderWrapper(EnvDTE.ProjectItem folder);
		IProjectFile[] AllFileObjects { get; }
		IProjectFolder RootPseudofolder { get; }
	}

	public interface IProjectFolder
	{
		IProjectFolder[] Subfolders { get; }
		IProjectFolder AddFolder(string name, string filter);
		IProjectFile[] Files { get; }
		IProjectFile AddFile(string relativePath);
		string Name { get; }
		string Filter { get; }
		void RemoveAllFiles();
		bool RemoveFileByName(string relativePath);
		void RemoveSubfolderByName(string subfolder);
		void RemoveSelf();
	}

	public interface IProjectFile
	{
		string FullPath { get; }
		void ExcludeFromBuild(string configurationName, bool exclude);
		bool IsExcludedFromBuild(string configurationName);
		void ReplaceRelativePath(string newRelativePath);

		string GetCustomPropertyValue(string cfgName, string propertyName);
	}
	public interface IVCConfiguration
	{
		void Remove();
		string Name { get; set; }
		string NameIncludingPlatform { get; set; }

		/// <summary>
		/// Both conversions return the configuration typed as the chosen variant.
		/// IsMakefileConfiguration tells which variant a configuration currently is.
		/// </summary>
		IMakeConfiguration ConvertToMakefileConfiguration();
		IMSBuildConfiguration ConvertToMSBuildConfiguration();
		void DisableDefaultIncludeDirs();

		string PlatformAndConfigSuffix { get; }

		string OutputDirectoryName { get; set; }

		string ExpandMacros(string expr);
		bool IsMakefileConfiguration { get; }
		string GetCustomPropertyValue(string rulesetName, string propertyName);
	}

	public interface IMakeConfiguration : IVCConfiguration
	{
		string BuildCommand { get; set; }
		string CleanCommand { get; set; }
		string MainExecutable { get; set; }

		string RebuildCommandLine { get; set; }
		string IncludePaths { get; set; }
		string ForcedIncludes { get; set; }
		string PreprocessorDefinitions { get; set; }

	}

	public interface IMSBuildConfiguration : IVCConfiguration
	{
		string IncludeDirectories { get; set; }
		string PreprocessorMacros { get; set; }
		string AdditionalDependencies { get; set; }
		string AdditionalLibraryDirectories { get; set; }
		string DebugDirectory { get; set; }

		void SetBasicSettings(bool isDebug);
	}
	
	

	/// <summary>
	/// ProjectExtension names the file extension for projects this factory creates.
	/// </summary>
	public interface IVCProjectFactory
	{
		string ProjectExtension { get; }

		/// <summary>
		/// Creates a new Visual C++ project that is compatible with the current version of Visual Studio
		/// </summary>
		IVCProject CreateNewProject(EnvDTE.Solution solution, string destination, string fileName, string VSBase, bool exclusive);

		/// <summary>
		/// Attaches to an existing project that may have been created by a different Visual C++ version
		/// </summary>
		IVCProject Attach(EnvDTE.Solution solution, EnvDTE.Project prj);
	}
	
}
