using System;
using System.Collections.Generic;
using System.Linq;
using GalleRio.CppEngine;
using VSVersionAdapter;

/// <summary>
/// The C/C++ engine's profile of a configuration of Visual Studio's own Android platform: the include
/// directories and macros of its compiler settings (ClCompile, the "CL" rule) and its include path
/// ($(IncludePath), the toolset's system directories). The engine reads it again when the project's
/// properties change.
/// </summary>
public static class NativeProfileFactory
{
	public static CodeSenseProfile BuildCppEngineProfile(IVCProject project, IVCConfiguration configuration)
	{
		var flags = new List<string>();
		var systemDirs = Split(configuration.ExpandMacros("$(IncludePath)")).ToArray();
		foreach (var dir in systemDirs)
		{
			flags.Add("-isystem");
			flags.Add(dir);
		}
		flags.AddRange(Split(configuration.GetCustomPropertyValue("CL", "AdditionalIncludeDirectories")).Select(d => "-I" + d));
		flags.AddRange(Split(configuration.GetCustomPropertyValue("CL", "PreprocessorDefinitions")).Select(m => "-D" + m));
		return new CodeSenseProfile
		{
			ConfigurationAndPlatform = configuration.NameIncludingPlatform,
			ProjectPath = project.FullPath,
			Timestamp = DateTime.Now,
			DefaultCFLAGS = new List<string>(flags),
			DefaultCXXFLAGS = new List<string>(flags),
			SystemTUDirectoryPrefixes = systemDirs,
			DependenciesRelativeToProject = new string[0],
			AttachToMSBuildProperties = true,
		};
	}

	/// <summary>The entries of an MSBuild list (';'-separated), inherited values ("%(...)") aside</summary>
	internal static IEnumerable<string> Split(string list)
	{
		return (list ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s != "" && !s.StartsWith("%("));
	}
}

/// <summary>
/// The profile of an Android configuration (ApplicationType Android) of another platform: as a native one's,
/// with the macro that the NDK's compiler defines for every Android source (the engine's own compiler does not).
/// </summary>
public static class AndroidProfileFactory
{
	public static CodeSenseProfile BuildCppEngineProfile(IVCProject project, IVCConfiguration configuration)
	{
		var profile = NativeProfileFactory.BuildCppEngineProfile(project, configuration);
		profile.DefaultCFLAGS.Add("-D__ANDROID__");
		profile.DefaultCXXFLAGS.Add("-D__ANDROID__");
		return profile;
	}
}
