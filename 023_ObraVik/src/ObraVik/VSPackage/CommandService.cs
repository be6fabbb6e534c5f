/*
 * Backs the new-project wizards. SolutionWizardBase is the host that wizard implementations call
 * to add solution configurations, add or create VC projects, and rewrite the solution's
 * configuration tables. ComProjectWizard<T> is the IDTWizard entry point that Visual Studio calls.
 * It reads the dialog data, optionally closes the open solution, lets a T instance add the project
 * through this host, and saves the solution. It then resets the language service for that project
 * and, for a new solution, removes duplicated non-x86 configurations by editing the .sln text.
 * Both .sln edits close the solution before writing the file and reopen it afterwards.
 */
using EnvDTE;
using EnvDTE80;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public class SolutionWizardBase : IProjectWizardHost
{
	/// <summary>
	/// Set by the public constructor or, for COM-created wizards, by Execute. extraParameter is
	/// forwarded to CreateVCProject.
	/// </summary>
	protected DTE Dte;
	protected string extraParameter;
	protected bool createNewSolution;

	public SolutionWizardBase(DTE dte, bool createNewSolution)
	{
		Dte = dte;
		this.createNewSolution = createNewSolution;
	}

	/// <summary>
	/// Used by COM-created subclasses. Dte stays null until Execute assigns it.
	/// </summary>
	protected SolutionWizardBase()
	{
	}

	protected virtual void SaveSolution()
	{
		Dte.Solution.SaveAs(Dte.Solution.FullName);
	}

	public void AddSolutionConfiguration(string configurationName, Dictionary<string, bool> shouldBuild)
	{
		// Adds the configuration without copying an existing one and without propagating it to
		// projects. Per-project build flags are applied only when a map is given.
		Dte.Solution.SolutionBuild.SolutionConfigurations.Add(configurationName, null, false);
		if (shouldBuild != null)
			SolutionConfigurationHelper.SetShouldBuild(Dte.Solution, shouldBuild, configurationName);
	}

	public VSVersionAdapter.IVCProject AddExistingProject(string projectFile)
	{
		Project project = Dte.Solution.AddFromFile(projectFile, false);
		// A project that cannot be added yields null rather than an exception.
		if (project == null)
			return null;
		return EngineHost.GetProjectAdapter(Dte.Solution, project);
	}

	public IGeneratedProject CreateProject(string location, string name)
	{
		// A null project becomes a generic exception, which Execute logs and reports as a failure.
		VSVersionAdapter.IVCProject vcProject = new EngineHost().CreateVCProject(Dte.Solution, location, name, extraParameter, createNewSolution);
		if (vcProject == null)
			throw new Exception("Failed to create a project using VS interfaces");
		return ObraVikAddIn.WrapProject((Project)vcProject.Object);
	}

	/// <summary>
	/// Saves every project and the solution, then closes it without saving, because the .sln file
	/// is about to be rewritten on disk.
	/// </summary>
	public void RebuildSolutionWithConfigurations(string platform, IEnumerable<string> extraConfigurations, params IGeneratedProject[] projects)
	{
		foreach (IGeneratedProject project in projects)
			project.Save();

		SaveSolution();
		string solutionPath = Dte.Solution.FullName;
		Dte.Solution.Close(false);

		SolutionFile solution = new SolutionFile(solutionPath);
		// Collects configuration names across all existing platforms plus the extras, without
		// duplicates. For example, existing Debug and Release with extras Debug and Test give
		// Debug, Release, Test.
		string[] configurations = solution.Platforms.Values
			.SelectMany(p => p.Values)
			.Select(c => c.ConfigurationName)
			.Concat(extraConfigurations ?? new string[0])
			.Distinct()
			.ToArray();

		// A new solution keeps only the platform passed in; for an existing one, the new platform
		// is added beside the others.
		if (createNewSolution)
		{
			solution.Platforms.Clear();
			solution.ConfigurationLines.Clear();
		}

		// One platform entry is shared by all configurations. Each configuration's section maps
		// every C++ project GUID to ActiveCfg and Build.0 lines, and other project types get no
		// entries.
		SolutionFile.SectionEntry platformEntry = new SolutionFile.SectionEntry { PlatformName = platform };
		foreach (string configuration in configurations)
		{
			SolutionFile.ConfigurationSection section = new SolutionFile.ConfigurationSection { ConfigurationName = configuration, Platform = platformEntry };
			foreach (SolutionFile.ProjectEntry project in solution.Projects)
			{
				if (project.TypeGuid == ObraVikAddIn.CppProjectTypeId)
				{
					section[project.ProjectGuid] = new SolutionFile.ConfigurationEntry
					{
						Lines = new Dictionary<string, SolutionFile.ConfigurationLine>
						{
							{ "ActiveCfg", new SolutionFile.ConfigurationLine(project, section, "ActiveCfg") },
							{ "Build.0", new SolutionFile.ConfigurationLine(project, section, "Build.0") },
						}
					};
					// A configuration gets a section only if some C++ project exists, but its
					// solution configuration line is added regardless.
					platformEntry[configuration] = section;
				}
			}
			// For example, configuration Debug on platform ARM adds "Debug|ARM".
			solution.ConfigurationLines.Add(new SolutionFile.SolutionConfigurationLine(string.Format("{0}|{1}", configuration, platform)));
		}

		// Replaces any existing entry with the same platform name.
		solution.Platforms[platform] = platformEntry;
		solution.Save();
		Dte.Solution.Open(solutionPath);

		// After reopening, only projects wrapped as VsProjectWrapper reload their properties;
		// others are skipped.
		foreach (IGeneratedProject project in projects)
			(project as ObraVikAddIn.VsProjectWrapper)?.ReloadProperties(false);
	}
}

[ComVisible(true)]
public class ComProjectWizard<_WizardClass> : SolutionWizardBase, EnvDTE.IDTWizard, IProjectWizardHost where _WizardClass : ProjectCreator, new()
{
	/// <summary>
	/// Filled from the wizard data in Execute and used by SaveSolution to place the .sln file.
	/// </summary>
	string _Path;
	string _SolutionName;
	string _ProjectName;
	_WizardClass _Wizard = new _WizardClass();

	public bool IsNewSolution
	{
		get { return createNewSolution; }
	}

	/// <summary>
	/// For a new solution without a solution name, the file goes into the project folder. With path
	/// C:\src\App and project App that is C:\src\App\App.sln; with solution name Sln it is
	/// C:\src\Sln.sln, in the parent folder.
	/// </summary>
	protected override void SaveSolution()
	{
		Solution vsSolution = Dte.Solution;

		if (createNewSolution)
		{
			string solutionPath;
			if (string.IsNullOrEmpty(_SolutionName))
				solutionPath = Path.Combine(_Path, _ProjectName + ".sln");
			else
				solutionPath = Path.Combine(Path.GetDirectoryName(_Path), _SolutionName + ".sln");
			// Creates the target folder first so SaveAs has somewhere to write.
			Directory.CreateDirectory(Path.GetDirectoryName(solutionPath));
			vsSolution.SaveAs(solutionPath);
			return;
		}
		else vsSolution.SaveAs(vsSolution.FullName);
	}
	
	public void Execute(object application, IntPtr bitmap, ref object[] data, ref object[] replacementsDictionary, ref wizardResult result)
	{
		try 
		{
			if (ObraVikAddIn.IsEnabled)
			{
				ErrorReporter.ShowMessage("Your trial has expired. Please buy or uninstall {0}.", new object[] { "ObraVik" });
				return;
			}

			Dte = (DTE)application;
			// The data array holds, in order: a custom name, project name, path, extra parameter,
			// new-solution flag and solution name.
			string customProjectName = (string)data[0];
			_ProjectName = (string)data[1];
			_Path = (string)data[2];
			extraParameter = (string)data[3];
			createNewSolution = (bool)data[4];
			_SolutionName=(string)data[5];

			// Choosing Cancel backs out, so the dialog stays open for another path.
			if(_Path.Contains(" "))
				if(MessageBox.Show("The project path contains spaces.\nGDB does not support paths with spaces correctly. Some of your breakpoints will not work.\nPress OK to continue with the current path.\nPress Cancel to choose another path.", "ObraVik",  MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) != DialogResult.OK)
				{
					result = wizardResult.wizardResultBackOut;
					return;
				}

			Solution vsSolution = Dte.Solution;
			if (createNewSolution)
			{
				// Closes the open solution, saving it first, so the project starts a fresh one.
				vsSolution.Close(true);
			}

			// The template wizard calls back into this host's methods. The solution is saved and
			// the language service reset only when a project comes back.
			VSVersionAdapter.IVCProject vsProject = _Wizard.AddProject(this, _Path, _ProjectName);
			if (vsProject != null)
			{
				this.SaveSolution();

				if (vsProject != null)
				{
					CppEngine2 languageService = ObraVikAddIn.GetLanguageService();
					if (languageService != null)
						languageService.ResetProject(vsProject.FullPath);
				}
			}

			// Runs after saving, because the cleanup reads the saved .sln file.
			if (createNewSolution)
			{
				ProcessInitialSolution((DTE)application);
			}

			ObraVikAddIn.ReloadSettings();
			if (PackageHost.SettingsManager.ShouldCheckForUpdates())
			{
				ErrorReporter.CheckForUpdates();
			}
			result = wizardResult.wizardResultSuccess;
		}
		catch(Exception ex)
		{
			// A cancellation backs out quietly. A project-creation error offers further
			// instructions and fails. Any other exception is logged and fails.
			if (ex is OperationCanceledException)
				result = wizardResult.wizardResultBackOut;
			else if (ex is VCProjectCreationException)
			{
				if (MessageBox.Show(ex.Message + "\nDo you want to show further instructions?", "ObraVik", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == System.Windows.Forms.DialogResult.Yes)
					System.Diagnostics.Process.Start("http://vcpp-help.example/support/getvcpp");
				result = wizardResult.wizardResultFailure;
			}
			else
			{
				result = wizardResult.wizardResultFailure;
				ErrorReporter.LogException(ex);
			}
		}
	}

	//Removes the solution configurations that VS generates for platforms other than Win32/x86
	void ProcessInitialSolution(EnvDTE.DTE dte)
	{
		try
		{
			List<EnvDTE80.SolutionConfiguration2> rawSolutionConfigurations = new List<EnvDTE80.SolutionConfiguration2>();
			Dictionary<string, bool> addArtificialConfigurations = new Dictionary<string, bool>();
			// Works on a snapshot of the configurations. Win32 and x86 (any case) are counted;
			// every other platform name is recorded for removal.
			foreach (EnvDTE80.SolutionConfiguration2 raw in ComEnumerationHelper.Snapshot(ComEnumerationHelper.Cast<EnvDTE80.SolutionConfiguration2>(dte.Solution.SolutionBuild.SolutionConfigurations)))
				if (raw.PlatformName.ToLower() == "win32" || raw.PlatformName.ToLower() == "x86")
					rawSolutionConfigurations.Add(raw);
				else
					addArtificialConfigurations[raw.PlatformName] = true;

			if (rawSolutionConfigurations.Count >= 2 && addArtificialConfigurations.Count > 0)	//Don't modify the solution if there is no point
			{
				// Closes the solution with saving so the file on disk is current before its text
				// is edited.
				string projectName = dte.Solution.FullName;
				dte.Solution.Close(true);
				try
				{
					List<string> newSolutionFile = new List<string>();
					// Only the first SolutionConfigurationPlatforms preSolution section is
					// filtered; every other line is copied unchanged.
					System.Text.RegularExpressions.Regex globalSectionStart = new System.Text.RegularExpressions.Regex(@"^[ \t]*GlobalSection\(SolutionConfigurationPlatforms\)[ \t]+=[ \t]+preSolution[ \t]*$");
					System.Text.RegularExpressions.Regex globalSectionEnd = new System.Text.RegularExpressions.Regex(@"^[ \t]*EndGlobalSection[ \t]*$");
					System.Text.RegularExpressions.Regex buildConfigLine = new System.Text.RegularExpressions.Regex(@"^[ \t]*([^|]+)\|([^|]+)[ \t]+=[ \t]+([^|]+)\|([^|]+)[ \t]*$");

					bool insideConfigGlobalSection = false;
					bool hasConfigGlobalSection = false;
					foreach (string line in File.ReadAllLines(projectName))
					{
						if (!hasConfigGlobalSection && globalSectionStart.IsMatch(line))
							insideConfigGlobalSection = hasConfigGlobalSection = true;
						else if (insideConfigGlobalSection)
							if (globalSectionEnd.IsMatch(line))
								insideConfigGlobalSection = false;
							else
							{
								System.Text.RegularExpressions.Match m = buildConfigLine.Match(line);
								// "Debug|ARM = Debug|ARM" is dropped when ARM was recorded, while
								// "Debug|ARM = Release|ARM" is kept because the two sides differ.
								if (m.Success && m.Groups[1].Value == m.Groups[3].Value && m.Groups[2].Value == m.Groups[4].Value && addArtificialConfigurations.ContainsKey(m.Groups[2].Value))
									continue;	//Skip this artificial non-CPU configuration
							}

						newSolutionFile.Add(line);
					}

					// Even on failure, the finally block reopens the solution. The outer catch
					// swallows every error, so the wizard's result is unaffected.
					File.WriteAllLines(projectName, newSolutionFile.ToArray());
				}
				finally { dte.Solution.Open(projectName); } //Reopen the solution also in the case of a failure
			}
		}
		catch { }
	}
}

namespace ObraVik.VSPackage
{
	/// <summary>
	/// Each concrete wizard differs only in the template type it binds and its COM GUID.
	/// </summary>
	[ComVisible(true)]
	[Guid("197A6A0A-F713-44E8-85C3-026069FE37D4")]
	public class AndroidProjectWizard : ComProjectWizard<AndroidProjectTemplate>
	{
		public AndroidProjectWizard()
		{
		}
	}

	[ComVisible(true)]
	[Guid("792CDDD6-8BBD-46E0-AD6C-298C70841279")]
	public class CustomProjectWizard : ComProjectWizard<ObraVik.Wizard.Custom.CustomProjectWizardImpl>
	{
		public CustomProjectWizard()
		{
		}
	}

	[ComVisible(true)]
	[Guid("42FCD847-A4F3-4E6F-AF81-22508CE5A751")]
	public class EmbeddedProjectWizard : ComProjectWizard<ObraVik.Wizard.Embedded.EmbeddedProjectWizardImpl>
	{
		public EmbeddedProjectWizard()
		{
		}
	}

	[ComVisible(true)]
	[Guid("0EF8C6E0-06FD-40C3-8602-2F45E398A5D8")]
	public class LinuxProjectWizard : ComProjectWizard<LinuxProjectTemplate>
	{
		public LinuxProjectWizard()
		{
		}
	}

	[ComVisible(true)]
	[Guid("27D7376D-F486-42C9-97A3-43F8C8C47E72")]
	public class WindowsProjectWizard : ComProjectWizard<WindowsProjectTemplate>
	{
		public WindowsProjectWizard()
		{
		}
	}
}
