/*
 * Abstracts a Visual C++ project: its folders, configurations, files and references to other
 * projects. Makefile configurations are copied from a base configuration under a new name, while
 * MSBuild ones are added by name or created in bulk for a new platform. Files can be listed,
 * added, looked up, replaced, or filtered by exclusion per configuration.
 */
using System;
using System.Collections.Generic;

namespace VSVersionAdapter
{
	public delegate bool ExtensionFilter(string lowercaseExtension);

	public interface IVCProject
	{
		string Name { get; }
		string FullPath { get; }

		IProjectFolder SourceFilesFolder { get; }
		IProjectFolder HeaderFilesFolder { get; }
		IProjectFolder CreateVirtualFolder(string name, string filter);

		IVCConfiguration[] Configurations { get; }

		//Makefile configuration support
		IMakeConfiguration AddMakeConfiguration(IMakeConfiguration baseConfig, string newName);

		//MSBuild configurations support.
		IMSBuildConfiguration AddMSBuildConfiguration(string newName);
		/// <summary>
		/// params lets callers pass any number of configuration names in one call, and the matching
		/// configurations come back as an array.
		/// </summary>
		IMSBuildConfiguration[] AddNewPlatformAndEnsureConfigurations(string platformName, params string[] configurationNames);

		string[] AllFiles { get; }
		/// <summary>
		/// The filter's bool result decides which extensions are considered when listing files
		/// excluded from the named configuration.
		/// </summary>
		string[] GetExcludedFilesForConfiguration(string cfgName, ExtensionFilter filter);
		void AddFile(string fullPath);

		string[] ReferencedProjectFullPaths { get; }
		object Object { get; }
		List<IVCProject> AllSolutionProjects { get; }

		bool ReplaceFile(string oldRelativePath, string newRelativePath);

		IProjectFile TryGetFileByName(string name);
		IProjectFile[] AllFileObjects { get; }
		IProjectFolder RootPseudofolder { get; }

		void AddProjectReference(IVCProject newPrj);
	}
}
