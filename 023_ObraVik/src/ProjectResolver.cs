/*
 * Resolves Visual Studio projects through the DTE automation model and maps each project
 * configuration to the path of its .vgdbsettings launch file. Lookups walk the solution's
 * top-level projects through GetSolutionProjects and descend into solution folders by recursion.
 * GetLaunchSettings reads a configuration's settings-file property and debugger arguments through
 * ReadProjectPropertyOutputPath, or falls back to a path built from the project name. It caches
 * the result per project file until the file's write time or the requested configuration changes.
 * Two static caches, one for unique-name lookups and one for launch settings, are shared by all
 * callers under locks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EnvDTE;

/// <summary>
/// Performs various searches in VS solution and provides lookup methods for resolving project names and settings files and methods for enumerating the projects
/// </summary>
class ProjectResolver
{
	/// <summary>
	/// Checks whether the configurations of a VC++ project use more than one platform
	/// </summary>
	/// <returns>true if more than one platform is found</returns>
	public static bool HasMixedPlatforms(VSVersionAdapter.IVCProject project)
	{
		// Records the platform part of the first configuration name that has one, and a later name
		// with a different platform ends the scan. For example "Debug|Win32" followed by
		// "Release|x64" returns true. Names without a '|' are ignored, so a project with zero or
		// one named platform returns false.
		string platform = null;
		bool result = false;
		foreach (VSVersionAdapter.IVCConfiguration cfg in project.Configurations)
		{
			string[] nameParts = cfg.NameIncludingPlatform.Split('|');
			if (nameParts.Length >= 2)
				if (platform == null)
					platform = nameParts[1];
				else if (platform != nameParts[1])
				{
					result = true;
					break;
				}
		}

		return result;
	}

	/// <summary>
	/// Finds a project with the given unique name within a solution folder and its sub folders
	/// </summary>
	private static Project FindProjectInSolutionFolder(Project project, string uniqueName)
	{
		// Depth-first: a nested solution folder is searched before its own unique name is
		// compared, and the first match ends the search; null when nothing matches.
		foreach (ProjectItem item in project.ProjectItems)
		{
			if (item.Object is Project)
			{
				Project p = (Project)(item.Object);

				// Solution folders are recognised by this Kind GUID, as in the other lookups
				// below.
				if (p.Kind.Equals("{66A26720-8FB5-11D2-AA7E-00C04F688DDE}", StringComparison.OrdinalIgnoreCase))
				{ // Visual Studio solution folder
					Project output = FindProjectInSolutionFolder(p, uniqueName);

					if (output != null)
						return output;
				}

				if (p.UniqueName == uniqueName)
					return p;
			}
		}
		return null;
	}

	/// <summary>
	/// Picks the project the user is working on: the first entry of ActiveSolutionProjects, else
	/// the only project of a one-project solution, else the first startup project; null when the
	/// solution is closed or none of these yields anything.
	/// </summary>
	public static Project GetActiveProject(DTE dte)
	{
		if (dte.Solution == null || !dte.Solution.IsOpen)
		{
			return null;
		}

		object[] activeProjects = dte.ActiveSolutionProjects as object[];
		if (activeProjects == null || activeProjects.Length < 1)
		{
			if (dte.Solution.Projects.Count == 1)
				return dte.Solution.Projects.Item(1);

			activeProjects = dte.Solution.SolutionBuild.StartupProjects as object[];
			if (activeProjects == null || activeProjects.Length < 1)
			{
				return null;
			}
		}

		// The cast uses "as", so an entry that is not a Project object gives null rather than an
		// exception.
		return activeProjects[0] as Project;
	}

	/// <summary>
	/// Single-entry memo for FindProjectByUniqueName, guarded by locking the instance itself.
	/// </summary>
	private class ProjectCache
	{
		public string CachedName;
		public Project CachedProject;
	}

	static ProjectCache s_solutionEnumerationCache = new ProjectCache();

	private static Project FindProjectByUniqueName(Solution solution, object uniqueNameObject)
	{
		string uniqueName = uniqueNameObject.ToString();

		lock (s_solutionEnumerationCache)
		{
			// The cached COM object can go stale; reading FullName probes it, and if that throws
			// the entry is cleared and the full search below runs.
			if (s_solutionEnumerationCache.CachedName == uniqueName && s_solutionEnumerationCache.CachedProject != null)
				try
				{
					var name = s_solutionEnumerationCache.CachedProject.FullName;			//This property may not be available if a solution is being opened in background
					return s_solutionEnumerationCache.CachedProject;
				}
				catch
				{
					s_solutionEnumerationCache.CachedProject = null;
					s_solutionEnumerationCache.CachedName = null;
				}
		}

		// Top-level projects are compared first, then solution folders are searched; a hit from
		// either path replaces the cached entry, so the cache holds the most recent successful
		// lookup.
		foreach (Project project in GetSolutionProjects(solution.DTE))
		{
			if (project.UniqueName == uniqueName)
			{
				lock (s_solutionEnumerationCache)
				{
					s_solutionEnumerationCache.CachedName = uniqueName;
					s_solutionEnumerationCache.CachedProject = project;
					return project;
				}
			}

			if (project.Kind.Equals("{66A26720-8FB5-11D2-AA7E-00C04F688DDE}", StringComparison.OrdinalIgnoreCase))		// 	Visual Studio solution folder
			{
				Project output = FindProjectInSolutionFolder(project, uniqueName);
				if (output != null)
				{
					s_solutionEnumerationCache.CachedName = uniqueName;
					s_solutionEnumerationCache.CachedProject = output;
					return output;
				}
			}
		}

		return null;
	}

	/// <summary>
	/// Throws when the solution lists no startup projects or the first one cannot be resolved;
	/// StartupProjects entries are matched by their string form against Project.UniqueName.
	/// </summary>
	public static Project GetStartupProject(DTE dte)
	{
		object[] startupProjects = dte.Solution.SolutionBuild.StartupProjects as object[];
		if (startupProjects == null)
			throw new Exception("The current solution has no startup projects");

		if (startupProjects.Length < 1)
			throw new Exception("The current solution has no startup projects");

		Project project = FindProjectByUniqueName(dte.Solution, startupProjects[0]);
		if (project == null)
			throw new Exception("Cannot find a project for " + startupProjects[0]?.ToString());

		return project;
	}

	/// <summary>
	/// Queries launch settings by project context
	/// </summary>
	/// <param name="project"></param>
	/// <param name="throwOnError">Throw an exception on errors instead of returning empty settings</param>
	/// <param name="configName">Configuration name in the Configuration|Platform form. If null, the active configuration is used</param>
	/// <returns></returns>
	public static LaunchSettings GetLaunchSettings(Project project, bool throwOnError, string configName = null)
	{
		try
		{
			if (project == null)
			{
				if (throwOnError)
					throw new Exception("Trying to get launch settings for an empty project");
				return new LaunchSettings();
			}

			// The project path keys the settings cache and supplies the write time that
			// invalidates it.
			string projectName = project.FullName;
			string configurationName, platformName;

			if (configName != null)
			{
				var split = StringUtilities.SplitPair(configName, '|', null, null);
				configurationName = split.Key;
				platformName = split.Value;
			}
			else
			{
				var config = GetSolutionContext(project.DTE, project);
				if (config == null)
				{
					if (throwOnError)
						throw new Exception("Cannot determine the current configuration for " + project.FullName);

					return new LaunchSettings();
				}

				configurationName = config.ConfigurationName;
				platformName = config.PlatformName;
			}

			// For example "Debug" and "Win32" give the key "Debug|Win32"; a cached entry is reused
			// only if it was built for this same key and the project file still exists with an
			// unchanged write time.
			string configNamePlatform = configurationName + "|" + platformName;

			CacheEntry entry = new CacheEntry();
			bool found;
			lock (s_cachedProjectSettings)
			{
				// Only one entry is kept per project path, so asking for a different configuration
				// replaces the earlier one.
				found = s_cachedProjectSettings.TryGetValue(projectName, out entry) &&
					entry.ConfigurationKey == configNamePlatform && File.Exists(projectName) && File.GetLastWriteTime(projectName) == entry.LastWriteTime;
			}

			if (!found)
			{
				// No cached value so need to query the project.
				try
				{
					// Failures are stored in the entry instead of propagating, so a project that
					// fails to load keeps failing from the cache, without a new query, until its
					// file or configuration key changes.
					entry = new CacheEntry { Settings = LoadSettingsFromProject(project, configurationName, platformName) };
				}
				catch (Exception ex)
				{
					entry = new CacheEntry { Error = ex };
				}

				entry.LastWriteTime = File.GetLastWriteTime(projectName);
				entry.ConfigurationKey = configNamePlatform;
				lock (s_cachedProjectSettings)
				{
					s_cachedProjectSettings[projectName] = entry;
				}
			}

			if (entry.Error != null)
			{
				if (throwOnError)
					throw entry.Error;

				return new LaunchSettings();
			}

			return entry.Settings;
		}
		catch
		{
			if (throwOnError)
				throw;

			return new LaunchSettings();
		}
	}

	static LaunchSettings LoadSettingsFromProject(Project p, string config, string platform)
	{
		string commandArguments;
		string projectOutput = ReadProjectPropertyOutputPath(p, config + "|" + platform, out commandArguments);

		// Taken when no settings path was read or the path read does not end with .vgdbsettings,
		// for instance an executable path returned for a Makefile project.
		if (projectOutput?.EndsWith(".vgdbsettings", StringComparison.InvariantCultureIgnoreCase) != true)
		{
			Logging.Logger.Log("Project output is not a settings file (" + projectOutput + "). Guessing settings file path from project name.");
			string baseName = StringUtilities.DropExtension(p.FullName, '.', null);
			if (baseName == null)
				throw new Exception(String.Format("Project full path ({0}) contains no extension", p.FullName));

			// The guessed name uses the configuration but not the platform: if DropExtension gives
			// C:\p\app for C:\p\app.vcxproj, configuration Debug yields
			// C:\p\app-Debug.vgdbsettings.
			projectOutput = String.Format("{0}-{1}{2}", baseName, config, ".vgdbsettings");
		}

		return new LaunchSettings() { ProjectFileName = p.FullName, SettingsFile = projectOutput, configurationName = config, platformName = platform, CommandArguments = commandArguments };
	}

	/// <summary>
	/// Returns the SolutionContext of a project in the active solution configuration
	/// </summary>
	public static EnvDTE.SolutionContext GetSolutionContext(DTE dte, EnvDTE.Project project)
	{
		return FindSolutionContext(dte.Solution.SolutionBuild.ActiveConfiguration, project);
	}

	/// <summary>
	/// Returns the SolutionContext of a project in the given solution configuration
	/// </summary>
	public static EnvDTE.SolutionContext FindSolutionContext(EnvDTE.SolutionConfiguration activeConfig, EnvDTE.Project project)
	{
		// Failures inside the search are logged as steps and swallowed, so the result is a
		// matching context or null.
		using (ActivityScope.ActivityTracker logger = Logging.Logger.BeginActivity())
		{
			try
			{
				logger?.StepInto(String.Format("Searching for active configuration for {0}...", project.UniqueName));
				if (activeConfig == null)
					return null;

				var contexts = activeConfig.SolutionContexts;
				try
				{
					logger?.StepInto("Trying fast lookup...");
					// Item(name) is the fast path; if it throws or returns null, every context is
					// scanned by 1-based index below.
					var ctx = contexts.Item(project.UniqueName);
					if (ctx != null)
					{
						logger?.StepInto(String.Format("Found! Configuration name = {0}", ctx.ConfigurationName));
						return ctx;
					}
				}
				catch(Exception ex)
				{
					logger?.StepInto(ex, "Fast lookup failed");
				}

				int counter = contexts.Count;
				for (int i = 1; i <= counter; i++)
				{
					try
					{
						var ctx = contexts.Item(i);
						logger?.StepInto(String.Format("Trying {0}...", ctx.ProjectName));
						// Contexts with an empty configuration name are skipped, and project names
						// compare case-insensitively in the current culture; a context that fails
						// to load is logged and the scan goes on.
						if (ctx.ConfigurationName != "" && StringComparer.CurrentCultureIgnoreCase.Compare(ctx.ProjectName, project.UniqueName) == 0)
						{
							logger?.StepInto(String.Format("Match! Configuration name = {0}", ctx.ConfigurationName));
							return ctx;
						}
					}
					catch (Exception exc)
					{
						logger?.StepInto(exc, String.Format("Failed to query solution context #{0}", i));
					}
				}
			}
			catch (Exception ex)
			{
				logger?.StepInto(ex, "Failed to locate active configuration context");
			}

			if (logger != null)
				logger.StepInto("No matching configuration context found");
		}
		return null;
	}

	/// <summary>
	/// Checks the project and, for solution folders, the projects inside them against a condition
	/// </summary>
	public static Project FindProjectRecursive(DTE dte, Project project, ProjectPredicate<bool, Project> predicate)
	{
		// A predicate that throws counts as no match, so the search continues into the folder's
		// children.
		try
		{
			if (predicate(project))
				return project;
		}
		catch
		{ }

		// Only solution folders are descended; an ordinary project's items are not searched.
		if (project.Kind.Equals("{66A26720-8FB5-11D2-AA7E-00C04F688DDE}", StringComparison.OrdinalIgnoreCase))		// 	Visual Studio solution folder
		{
			foreach (ProjectItem pi in project.ProjectItems)
			{
				if (pi.Object is Project)
				{
					Project p = (Project)pi.Object;
					Project result = FindProjectRecursive(dte, p, predicate);
					if (result != null)
						return result;
				}
			}
		}

		return null;
	}

	/// <summary>
	/// List of all available projects in the solution
	/// </summary>
	private static IEnumerable<Project> GetSolutionProjects(DTE dte)
	{
		// The count is read once and Item is 1-based, hence i + 1; a project whose Item call
		// throws or returns null is skipped. Results are yielded lazily, so each enumeration
		// queries DTE afresh.
		int count = dte.Solution.Projects.Count;

		for (int i = 0; i < count; i++)
		{
			Project p = null;

			try
			{
				p = dte.Solution.Projects.Item(i + 1);
			}
			catch
			{
				continue;
			}

			if (p != null)
				yield return p;
		}
	}

	/// <summary>
	/// Finds the project configuration that uses the given .vgdbsettings file
	/// </summary>
	public static ProjectConfiguration FindConfigurationBySettingsFile(DTE dte, string settingsFile)
	{
		// Only top-level projects are checked here, without descending into solution folders. Each
		// configuration's path is recomputed with LoadSettingsFromProject, bypassing the settings
		// cache, and compared case-insensitively after Path.GetFullPath.
		foreach (Project project in GetSolutionProjects(dte))
		{
			try
			{
				for (int i = 0; i < project.ConfigurationManager.Count; i++)
				{
					try
					{
						Configuration config = project.ConfigurationManager.Item(i + 1, "");

						LaunchSettings settings = LoadSettingsFromProject(project, config.ConfigurationName, config.PlatformName);

						if (!string.IsNullOrEmpty(settings.SettingsFile) && StringComparer.InvariantCultureIgnoreCase.Compare(
							Path.GetFullPath(settings.SettingsFile),
							Path.GetFullPath(settingsFile)) == 0)
						{
							return new ProjectConfiguration() { Project = project, Configuration = config };
						}
					}
					catch (Exception ex)
					{
						// A configuration that fails, including an invalid path rejected by
						// GetFullPath, is logged and skipped, and the scan moves to the next one.
						Logging.Logger.LogException(ex, "Failed to query settings file for a configuration");
					}
				}
			}
			catch (Exception ex)
			{
				Logging.Logger.LogException(ex, "Failed to query settings file for a project");
			}
		}

		// With no match the result is a default struct whose Project and Configuration are both
		// null.
		return new ProjectConfiguration();
	}

	public static Project FindProjectBySettingsFile(DTE dte, string settingsFile)
	{
		foreach (Project project in GetSolutionProjects(dte))
		{
			// Matches against the settings of each project's active configuration, read through
			// the cache, and compares the raw strings ignoring case without normalising the paths.
			Project result = FindProjectRecursive(dte, project, x => string.Compare(GetLaunchSettings(x, false, null).SettingsFile, settingsFile, true) == 0);
			if (result != null)
				return result;
		}

		return null;
	}

	public static Project FindProjectByFullName(DTE dte, string fullName)
	{
		foreach (Project project in GetSolutionProjects(dte))
		{
			// Checks top-level projects and, recursively, the contents of solution folders,
			// comparing full paths ignoring case.
			Project result = FindProjectRecursive(dte, project, x => StringComparer.InvariantCultureIgnoreCase.Compare(x.FullName, fullName) == 0);
			if (result != null)
				return result;
		}

		return null;
	}

	/// <summary>
	/// Returns the settings files of the projects the given project depends on
	/// </summary>
	public static List<ObraVik.ProjectSettingsFileInfo> GetReferencedSettingsFiles(Project p)
	{
		List<ObraVik.ProjectSettingsFileInfo> result = new List<ObraVik.ProjectSettingsFileInfo>();

		try
		{
			// Only dependency entries whose project file name equals this project's full name are
			// used. Each required project's settings are loaded with throwOnError set, so a
			// failure is logged and that project skipped rather than added with empty settings.
			BuildDependencies dependencies = p.DTE.Solution.SolutionBuild.BuildDependencies;
			string projectFullName = p.FullName;

			foreach (BuildDependency dependency in dependencies)
			{
				if (dependency.Project == null || dependency.Project.FileName != projectFullName)
					continue;

				try
				{
					foreach (Project reference in (object[])dependency.RequiredProjects)
					{
						try
						{
							result.Add(LaunchSettings.ToFileInfo(GetLaunchSettings(reference, true, null)));
						}
						catch (Exception ex)
						{
							Logging.Logger.LogException(ex, "Failed to query project settings file location for a referenced project");
						}
					}
				}
				catch (Exception ex)
				{
					Logging.Logger.LogException(ex, "Failed to query project references");
				}
			}
		}
		catch (Exception ex)
		{
			Logging.Logger.LogException(ex, "Failed to enumerate referenced projects");
		}
		return result;
	}

	private static string ReadProjectPropertyOutputPath(Project project, String configName, out string commandArguments)
	{
		commandArguments = null;

		try
		{
			// First throws when no configuration name equals "Config|Platform"; that, like every
			// failure here, is logged and gives null, with commandArguments left null.
			VSVersionAdapter.IVCConfiguration config = ((IEnumerable<VSVersionAdapter.IVCConfiguration>)EngineHost.GetProjectAdapter(project.DTE.Solution, project).Configurations)
				.First(c => c.NameIncludingPlatform == configName);

			// The debugger arguments are read before the branch so they are returned for Makefile
			// and ordinary projects alike.
			commandArguments = config.ExpandMacros("$(LocalDebuggerCommandArguments)");

			// For Makefile projects the main executable setting is used as the output path instead
			// of the ObraVikSettingsFile property.
			VSVersionAdapter.IMakeConfiguration makeConfig = config as VSVersionAdapter.IMakeConfiguration;
			if (makeConfig != null)
				return config.ExpandMacros(makeConfig.MainExecutable);

			string settingsFile = config.ExpandMacros("$(ObraVikSettingsFile)");
			if (!string.IsNullOrEmpty(settingsFile))
			{
				// A relative value is resolved against the project's directory:
				// "out\a.vgdbsettings" for C:\p\app.vcxproj becomes C:\p\out\a.vgdbsettings.
				if (!Path.IsPathRooted(settingsFile))
					settingsFile = Path.Combine(Path.GetDirectoryName(project.FullName), settingsFile);

				return settingsFile;
			}

			return null;
		}
		catch (Exception ex)
		{
			Logging.Logger.LogException(ex, "Failed to determine project output");
			return null;
		}
	}

	/// <summary>
	/// Keyed by project full path and accessed only under a lock on the dictionary itself.
	/// </summary>
	static Dictionary<string, CacheEntry> s_cachedProjectSettings = new Dictionary<string, CacheEntry>();

	/// <summary>
	/// A value type, so a failed TryGetValue leaves default fields. A loaded entry has either
	/// Settings or Error filled, and ConfigurationKey with LastWriteTime decide whether it is still
	/// valid.
	/// </summary>
	private struct CacheEntry
	{
		public DateTime LastWriteTime;
		public LaunchSettings Settings;
		public Exception Error;
		public string ConfigurationKey;
	}

	/// <summary>
	/// Result of FindConfigurationBySettingsFile; both fields are null when nothing matched.
	/// </summary>
	public struct ProjectConfiguration
	{
		public Project Project;
		public Configuration Configuration;
	}
}
