using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// A Visual Studio solution file (.sln) opened for editing its configuration tables: the solution
/// configurations (GlobalSection SolutionConfigurationPlatforms) and, per solution platform and
/// configuration, the configuration each project builds in (GlobalSection ProjectConfigurationPlatforms).
/// Save writes those two sections from the model and every other line as it was read.
/// </summary>
public class SolutionFile
{
	/// <summary>A project line: Project("{type}") = "name", "path", "{guid}"</summary>
	public class ProjectEntry
	{
		public Guid TypeGuid;
		public string Name;
		/// <summary>The path as written in the solution, relative to its folder (the project's UniqueName)</summary>
		public string Path;
		public Guid ProjectGuid;
	}

	/// <summary>One line of a project's configuration entry, such as "ActiveCfg" or "Build.0"; Value is the
	/// project's "configuration|platform"</summary>
	public class ConfigurationLine
	{
		public readonly string Kind;
		public string Value;

		/// <summary>A new line that maps the project to the configuration and platform of the section</summary>
		public ConfigurationLine(ProjectEntry project, ConfigurationSection section, string kind)
		{
			Kind = kind;
			Value = section.ConfigurationName + "|" + section.Platform.PlatformName;
		}

		internal ConfigurationLine(string kind, string value)
		{
			Kind = kind;
			Value = value;
		}
	}

	/// <summary>The lines of one project in one solution configuration, by kind</summary>
	public class ConfigurationEntry
	{
		public ConfigurationSection Section;
		public ProjectEntry Project;
		public Dictionary<string, ConfigurationLine> Lines = new Dictionary<string, ConfigurationLine>();

		/// <summary>
		/// Maps the project to its configuration of the given name (keeping the platform each line names)
		/// and enters it into its section; an entry without lines gets ActiveCfg and Build.0.
		/// </summary>
		public void SetConfiguration(string configuration)
		{
			if (Lines == null || Lines.Count == 0)
				Lines = new Dictionary<string, ConfigurationLine>
				{
					{ "ActiveCfg", new ConfigurationLine(Project, Section, "ActiveCfg") },
					{ "Build.0", new ConfigurationLine(Project, Section, "Build.0") },
				};

			foreach (ConfigurationLine line in Lines.Values)
			{
				int bar = line.Value.IndexOf('|');
				line.Value = configuration + (bar == -1 ? "|" + Section.Platform.PlatformName : line.Value.Substring(bar));
			}

			Section[Project.ProjectGuid] = this;
		}
	}

	/// <summary>The project entries of one solution configuration of a platform, by project GUID</summary>
	public class ConfigurationSection : Dictionary<Guid, ConfigurationEntry>
	{
		public string ConfigurationName;
		public SectionEntry Platform;
	}

	/// <summary>The solution configurations of one solution platform, by configuration name</summary>
	public class SectionEntry : Dictionary<string, ConfigurationSection>
	{
		public string PlatformName;
	}

	/// <summary>A solution configuration: "configuration|platform"</summary>
	public class SolutionConfigurationLine
	{
		public readonly string Name;

		public SolutionConfigurationLine(string name)
		{
			Name = name;
		}
	}

	const string SolutionConfigurationsSection = "SolutionConfigurationPlatforms";
	const string ProjectConfigurationsSection = "ProjectConfigurationPlatforms";

	readonly string _Path;
	readonly Encoding _Encoding;
	readonly string _NewLine;
	readonly List<string> _Lines = new List<string>();

	public readonly List<ProjectEntry> Projects = new List<ProjectEntry>();
	public readonly List<SolutionConfigurationLine> ConfigurationLines = new List<SolutionConfigurationLine>();
	public readonly Dictionary<string, SectionEntry> Platforms = new Dictionary<string, SectionEntry>();

	public SolutionFile(string path)
	{
		_Path = path;
		string text;
		using (var reader = new StreamReader(path, true))
		{
			text = reader.ReadToEnd();
			_Encoding = reader.CurrentEncoding;
		}
		_NewLine = text.Contains("\r\n") ? "\r\n" : "\n";
		_Lines.AddRange(text.Split('\n').Select(l => l.TrimEnd('\r')));
		// The text ends with a line break, which leaves an empty last element.
		if (_Lines.Count > 0 && _Lines[_Lines.Count - 1] == "")
			_Lines.RemoveAt(_Lines.Count - 1);

		foreach (string line in _Lines)
		{
			ProjectEntry project = ParseProjectLine(line);
			if (project != null)
				Projects.Add(project);
		}

		foreach (string line in SectionBody(SolutionConfigurationsSection))
		{
			int eq = line.IndexOf('=');
			ConfigurationLines.Add(new SolutionConfigurationLine((eq == -1 ? line : line.Substring(0, eq)).Trim()));
		}

		// "{guid}.Debug|x64.Build.0 = Debug|x64": the solution configuration, then the kind after the first
		// '.' that follows its '|'.
		foreach (string line in SectionBody(ProjectConfigurationsSection))
		{
			int eq = line.IndexOf('=');
			int close = line.IndexOf("}.");
			if (eq == -1 || close == -1)
				continue;
			string key = line.Substring(0, eq).Trim();
			Guid projectGuid;
			if (!Guid.TryParse(key.Substring(0, close + 1), out projectGuid))
				continue;
			string rest = key.Substring(close + 2);
			int bar = rest.IndexOf('|');
			int dot = bar == -1 ? -1 : rest.IndexOf('.', bar);
			if (dot == -1)
				continue;

			string configuration = rest.Substring(0, bar), platform = rest.Substring(bar + 1, dot - bar - 1), kind = rest.Substring(dot + 1);
			ConfigurationSection section = GetSection(platform, configuration);
			ConfigurationEntry entry;
			if (!section.TryGetValue(projectGuid, out entry))
				section[projectGuid] = entry = new ConfigurationEntry { Section = section, Project = Projects.FirstOrDefault(p => p.ProjectGuid == projectGuid) };
			entry.Lines[kind] = new ConfigurationLine(kind, line.Substring(eq + 1).Trim());
		}
	}

	static ProjectEntry ParseProjectLine(string line)
	{
		if (!line.StartsWith("Project(\""))
			return null;
		// Project("{type}") = "name", "path", "{guid}": the quoted strings are, in order, the type, name,
		// path and GUID.
		string[] parts = line.Split('"');
		if (parts.Length < 8)
			return null;
		Guid type, guid;
		if (!Guid.TryParse(parts[1], out type) || !Guid.TryParse(parts[7], out guid))
			return null;
		return new ProjectEntry { TypeGuid = type, Name = parts[3], Path = parts[5], ProjectGuid = guid };
	}

	ConfigurationSection GetSection(string platform, string configuration)
	{
		SectionEntry platformEntry;
		if (!Platforms.TryGetValue(platform, out platformEntry))
			Platforms[platform] = platformEntry = new SectionEntry { PlatformName = platform };
		ConfigurationSection section;
		if (!platformEntry.TryGetValue(configuration, out section))
			platformEntry[configuration] = section = new ConfigurationSection { ConfigurationName = configuration, Platform = platformEntry };
		return section;
	}

	/// <summary>Index of the "GlobalSection(name)" line, or -1</summary>
	int FindSection(string name)
	{
		return _Lines.FindIndex(l => l.Trim().StartsWith("GlobalSection(" + name + ")"));
	}

	IEnumerable<string> SectionBody(string name)
	{
		int start = FindSection(name);
		if (start == -1)
			yield break;
		for (int i = start + 1; i < _Lines.Count && _Lines[i].Trim() != "EndGlobalSection"; i++)
			if (_Lines[i].Trim() != "")
				yield return _Lines[i].Trim();
	}

	/// <summary>The project whose path in the solution is the given unique name (case ignored), or null</summary>
	public ProjectEntry FindProject(string uniqueName)
	{
		return Projects.FirstOrDefault(p => string.Equals(p.Path, uniqueName, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Writes the solution back: the two configuration sections from the model (each project's entries in
	/// the order of the solution configurations), every other line unchanged.
	/// </summary>
	public void Save()
	{
		var solutionConfigurations = ConfigurationLines.Select(c => "\t\t" + c.Name + " = " + c.Name).ToList();

		var names = ConfigurationLines.Select(c => c.Name).ToList();
		foreach (SectionEntry platform in Platforms.Values)
			foreach (ConfigurationSection section in platform.Values)
				if (!names.Contains(section.ConfigurationName + "|" + platform.PlatformName))
					names.Add(section.ConfigurationName + "|" + platform.PlatformName);

		var projectConfigurations = new List<string>();
		foreach (ProjectEntry project in Projects)
			foreach (string name in names)
			{
				int bar = name.IndexOf('|');
				SectionEntry platform;
				ConfigurationSection section;
				ConfigurationEntry entry;
				if (Platforms.TryGetValue(name.Substring(bar + 1), out platform) && platform.TryGetValue(name.Substring(0, bar), out section) && section.TryGetValue(project.ProjectGuid, out entry) && entry.Lines != null)
					foreach (ConfigurationLine line in entry.Lines.Values)
						projectConfigurations.Add(string.Format("\t\t{0}.{1}.{2} = {3}", project.ProjectGuid.ToString("B").ToUpperInvariant(), name, line.Kind, line.Value));
			}

		var lines = new List<string>(_Lines);
		ReplaceSection(lines, SolutionConfigurationsSection, "preSolution", solutionConfigurations);
		ReplaceSection(lines, ProjectConfigurationsSection, "postSolution", projectConfigurations);
		File.WriteAllText(_Path, string.Join(_NewLine, lines) + _NewLine, _Encoding);
	}

	static void ReplaceSection(List<string> lines, string name, string order, List<string> body)
	{
		int start = lines.FindIndex(l => l.Trim().StartsWith("GlobalSection(" + name + ")"));
		if (start == -1)
		{
			if (body.Count == 0)
				return;
			// A solution without the section gets it at the start of its Global block.
			start = lines.FindIndex(l => l.Trim() == "Global") + 1;
			lines.InsertRange(start, new[] { "\tGlobalSection(" + name + ") = " + order, "\tEndGlobalSection" });
		}

		int end = start + 1;
		while (end < lines.Count && lines[end].Trim() != "EndGlobalSection")
			end++;
		lines.RemoveRange(start + 1, end - start - 1);
		lines.InsertRange(start + 1, body);
	}
}
