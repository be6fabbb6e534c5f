/*
 * Switches a solution to a named configuration for one project through DTE, and edits the .sln
 * file directly when Visual Studio does not map the project to that name. ApplyConfiguration finds
 * or creates the solution configuration, activates it, and points the project's contexts in
 * same-named configurations at the requested name. If a context keeps a different name, the
 * project is saved and the solution is closed, rewritten through SolutionFile and reopened. The
 * configuration is then activated again. SetShouldBuild reuses the same lookup to toggle which
 * projects build.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using EnvDTE;
using EnvDTE80;

/// <summary>
/// Checks existing solution configurations and creates a new configuration with appropriate options
/// </summary>
class SolutionConfigurationHelper
{
	/// <summary>
	/// Activates the given solution configuration (creating it if needed) and selects it for the project
	/// </summary>
	/// <exception cref="System.Exception"></exception>
	public static void ApplyConfiguration(Solution sol, Project project, string newSolutionConfiguration, string newPlatform, bool forceReassign, out bool reassigned)
	{
		var target = FindTargetSolutionConfiguration(sol, newSolutionConfiguration, newPlatform, true);
		if (target == null)
			throw new Exception("Cannot create a new configuration (" + newSolutionConfiguration + ")");

		target.Activate();

		bool nonZero = false;
		EstablishSolutionConfiguration(project, newSolutionConfiguration, target, ref nonZero);

		// Lists every solution configuration with this name, that is, the same name on other
		// platforms; the extra pass runs only when there is more than one, and skips the target
		// already handled.
		var invalidContexts = FindInvalidSolutionConfigurations(sol, newSolutionConfiguration);
		if (invalidContexts.Count > 1)
			foreach (var item in invalidContexts)
				if (item != target)
					EstablishSolutionConfiguration(project, newSolutionConfiguration, item, ref nonZero);

		// nonZero is set only when some context did not keep the requested name, so the close,
		// edit and reopen path runs only then.
		if (nonZero)
		{
			project.Save();

			List<string> fixFailedProjects;
			EmbedCorrectConfigurations(sol, newSolutionConfiguration, project.UniqueName, out fixFailedProjects);

			if (fixFailedProjects != null && fixFailedProjects.Count > 0)
			{
				StringBuilder builder = new StringBuilder();
				builder.Append("Warning: ObraVik was unable to update solution configurations for the following projects:\r\n");
				foreach (string s in fixFailedProjects)
					builder.AppendFormat("\t{0}\r\n", Path.GetFileNameWithoutExtension(s));

				builder.Append("Please go to Configuration Manager and recheck configurations selected for those projects.");

				ErrorReporter.ShowWarning(builder.ToString());
			}

			// The solution was closed and reopened, so the configuration is looked up afresh,
			// without creating one, and activated if found.
			var converted = FindTargetSolutionConfiguration(sol, newSolutionConfiguration, newPlatform, false);
			if (converted != null)
				converted.Activate();
		}

		reassigned = nonZero;// Return current value
	}

	private static void EstablishSolutionConfiguration(Project project, string requestedName, SolutionConfiguration2 currentConfig, ref bool haveChanged)
	{
		SolutionContexts contexts = currentConfig.SolutionContexts;
		for (int i = 1, counter = contexts.Count; i <= counter; i++)
		{
			try
			{
				SolutionContext context = contexts.Item(i);

				// Project names compare case-insensitively; a context that fails to read or write
				// is skipped.
				if (StringComparer.CurrentCultureIgnoreCase.Compare(context.ProjectName, project.UniqueName) == 0)
				{
					context.ShouldBuild = true;
					context.ConfigurationName = requestedName;

					// Reading the name back shows whether the assignment took; a different value
					// flags the change that ApplyConfiguration then handles through the .sln file.
					if (context.ConfigurationName != requestedName)
					{
						haveChanged = true;
						context.ConfigurationName = context.ConfigurationName;
					}
				}
			}
			catch { }
		}
	}

	private static SolutionConfiguration2 FindTargetSolutionConfiguration(Solution sol, string requestedName, string requestedPlatform, bool createIfMissing)
	{
		string currentName = null, currentPlatform = null;
		if (sol.SolutionBuild.ActiveConfiguration != null)
		{
			currentName = sol.SolutionBuild.ActiveConfiguration.Name;
			currentPlatform = ((SolutionConfiguration2)(sol.SolutionBuild.ActiveConfiguration)).PlatformName;
		}

		SolutionConfiguration2 candidate = null;
		// An exact name and platform match wins, using the active platform when none is requested;
		// otherwise the last configuration with the name is returned. For example "Debug"
		// requested with a null platform while "Release|x64" is active picks "Debug|x64" if
		// present.
		foreach (SolutionConfiguration2 config in sol.SolutionBuild.SolutionConfigurations)
		{
			if (config.Name == requestedName)
			{
				candidate = config;

				if (config.PlatformName == (requestedPlatform ?? currentPlatform))
					return config;
			}
		}

		if (candidate != null)
			return candidate;

		if (!createIfMissing)
			return null;

		// A missing configuration is added under the requested name, based on the active
		// configuration's name, or null if none is active.
		return (SolutionConfiguration2)sol.SolutionBuild.SolutionConfigurations.Add(requestedName, currentName, false);
	}

	private static List<SolutionConfiguration2> FindInvalidSolutionConfigurations(Solution sol, string requestedName)
	{
		List<SolutionConfiguration2> result = new List<SolutionConfiguration2>();
		string currentPlatform = null;
		if (sol.SolutionBuild.ActiveConfiguration != null)
			currentPlatform = ((SolutionConfiguration2)(sol.SolutionBuild.ActiveConfiguration)).PlatformName;

		foreach (SolutionConfiguration2 config in sol.SolutionBuild.SolutionConfigurations)
		{
			if (config.Name == requestedName)
			{
				result.Add(config);
			}
		}
		return result;
	}

	private static void EmbedCorrectConfigurations(Solution sol, string requiredConfig, string projectUniqueName, out List<string> failedProjects)
	{
		string path = sol.FullName;
		if (!File.Exists(path))					//it shouldn't happen but we better check
			throw new Exception("Solution file does not exist: " + path);

		// Close(true) saves the solution first, so the file edited below holds the current state;
		// the finally block reopens it even when editing throws.
		sol.Close(true);
		failedProjects = null;

		try
		{
			//Now that VS has forgotten them, tweak solution configuration file...
			SolutionFile solutionFile = new SolutionFile(path);

			// An unknown project is reported as failed and nothing is written, though the solution
			// is still reopened.
			SolutionFile.ProjectEntry projectEntry = solutionFile.FindProject(projectUniqueName);
			if (projectEntry == null)
			{
				failedProjects = new List<string>();
				failedProjects.Add(Path.GetFileName(projectUniqueName));
				return;
			}

			// Counts platform sections that lack the required configuration; any such section
			// marks the project as failed, while the remaining sections are still updated and the
			// file saved.
			int counter = 0;
			foreach (SolutionFile.SectionEntry sectionEntry in solutionFile.Platforms.Values)
			{
				SolutionFile.ConfigurationSection section;
				if (!sectionEntry.TryGetValue(requiredConfig, out section))
				{
					counter++;
					continue;
				}

				SolutionFile.ConfigurationEntry entry;
				if (!section.TryGetValue(projectEntry.ProjectGuid, out entry))
					entry = new SolutionFile.ConfigurationEntry()
					{
						Section = section,
						Project = projectEntry
					};

				entry.SetConfiguration(requiredConfig);
			}

			if (counter != 0)
			{
				failedProjects = new List<string>();
				failedProjects.Add(Path.GetFileName(projectUniqueName));
			}

			solutionFile.Save();
		}
		finally
		{
			sol.Open(path);
		}
	}

	public static void SetShouldBuild(Solution sol, Dictionary<string, bool> data, string currentConfig)
	{
		// Looks the configuration up by name, preferring the active platform, and creates it if
		// missing. Only contexts whose project name is a key in data are changed, and failing
		// contexts are ignored.
		SolutionContexts contexts = FindTargetSolutionConfiguration(sol, currentConfig, null, true).SolutionContexts;
		for (int i = 1, counter = contexts.Count; i <= counter; i++)
		{
			try
			{
				SolutionContext context = contexts.Item(i);

				bool value;
				if (data.TryGetValue(context.ProjectName, out value))
					context.ShouldBuild = value;
			}
			catch { }
		}
	}
}
