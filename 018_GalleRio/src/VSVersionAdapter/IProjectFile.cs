/*
 * Describes a project's files and its folder tree. IProjectFile handles build exclusion per
 * configuration, macro expansion, item type and custom property values; IProjectFolder lists and
 * adds subfolders and files, and removes them or itself.
 */
namespace VSVersionAdapter
{
	public interface IProjectFile
	{
		string FullPath { get; }

		void ExcludeFromBuild(string configurationName, bool exclude);
		/// <summary>
		/// exclude defaults to true, so a call with no argument excludes the file from every
		/// configuration.
		/// </summary>
		void ExcludeFromAllConfigurations(bool exclude=true);

		string ExpandMacros(string configurationName, string expr);

		bool IsExcludedFromBuild(string configurationName);
		string ItemType { get; set; }
		void ReplaceRelativePath(string newRelativePath);
		string GetCustomPropertyValue(string cfgName, string propertyName);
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
}
