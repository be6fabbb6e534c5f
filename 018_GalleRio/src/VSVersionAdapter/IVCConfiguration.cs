/*
 * Abstracts a Visual C++ project configuration: names and platform, conversion to makefile or
 * MSBuild form, macro expansion and custom property access. BuildDesignTimeTargets runs the named
 * targets and returns a wrapper whose per-target output lists items with a relative path and
 * metadata.
 */
using System;
using System.Collections.Generic;

namespace VSVersionAdapter
{
	public interface IMSBuildResultWrapper
	{
		IMSBuildTargetOutput GetTargetOutput(string targetName);
	}

	public interface IMSBuildTargetOutput
	{
		IEnumerable<IMSBuildTargetItem> Items {get;}
	}

	public interface IMSBuildTargetItem
	{
		string RelativePath { get; }
		string GetMetadata(string key);
	}

	public interface IVCConfiguration
	{
		void Remove();
		string Name { get; set; }
		string PlatformName { get; }
		string NameIncludingPlatform { get; set; }

		IMakeConfiguration ConvertToMakefileConfiguration();
		IMSBuildConfiguration ConvertToMSBuildConfiguration();

		void DisableDefaultIncludeDirs();
		string PlatformAndConfigSuffix { get; }
		string OutputDirectoryName { get; set; }
		string ExpandMacros(string expr);
		bool IsMakefileConfiguration { get; }

		/// <summary>
		/// expandVariables defaults to true, so values come back with variables expanded unless
		/// false is passed.
		/// </summary>
		string GetCustomPropertyValue(string rulesetName, string propertyName, bool expandVariables = true);
		void SetCustomPropertyValue(string rulesetName, string propertyName, string value);

		IMSBuildResultWrapper BuildDesignTimeTargets(params string[] targets);		

		/// <summary>
		/// The bool result tells the caller whether the handler was registered.
		/// </summary>
		bool TryRegisterPropertyChangeHandler(EventHandler handler);
	}
}
