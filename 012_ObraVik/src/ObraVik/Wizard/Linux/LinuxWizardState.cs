/*
 * Holds the choices made in a Linux project wizard and turns them into the project, build and
 * debug settings of a new project. GenerateProjectSettings combines the target settings, source
 * disposition, an optional user template and the advanced settings into one
 * ObraVikProjectSettings2 per configuration. Derived properties such as MakefileTargetType,
 * IsImportedProject, ProjectOutputExtension and ExtraFlags decide which branches it takes. When
 * Completion carries a test framework, both a common settings file name and GenerateCommonSettings
 * output are produced. CreateProjectHelper picks a CMake or QMake helper from the chosen template.
 */
using System.Collections.Generic;
using BSPEngine;
using ZalmeZa.Commands;
using System.Xml.Serialization;
using ObraVik.Wizard.Common;
using System;
using ObraVik.Backend;
using ObraVik.Wizard.Windows;
using ObraVik.Backend.Subsystems;
using ObraVik.Wizard.Pages;
using ObraVik.Backend.Subsystems.Debugging;
using ObraVik.Backend.Subsystems.Build.CMake;
using ObraVik.Backend.Subsystems.Build;
using ObraVik.Backend.Subsystems.Build.MSBuild;
using ObraVik.Backend.Subsystems.Project;
using ObraVik.Backend.UserProjectTemplate;
using ObraVik.TestEngine;
using VSVersionAdapter;

namespace ObraVik.Wizard.Linux
{
	/// <summary>
	/// Result of completing the wizard; within this class only TestFramework is read, by
	/// GenerateProjectSettings and GenerateCommonSettings.
	/// </summary>
	class LinuxWizardCompletionResult
	{
		public List<string> MappedIncludeDirs, MappedForcedIncludes;
		public VirtualDirRecord ImportedSourceFiles;
		public ResolvedTestFramework TestFramework;
	}

	public class LinuxWizardState : CommonWizardState
	{
		public LinuxProjectType ProjectType;
		public ProjectTemplate NewProjectTemplate;
		public LinuxTargetSettings TargetSettings;
		public LinuxSourceDispositionSettings SourceDispositionSettings;
		public LinuxImportedProjectSettings ImportedSettings;
		public PythonWizardSettings PythonSettings;
		public LinuxUserProjectTemplate UserTemplate;
		public TestFrameworkDefinition TestFramework;
		
		/// <summary>
		/// Excluded from XML serialization, so a deserialized state has Completion null and then
		/// gets no test-framework settings or common settings file.
		/// </summary>
		[XmlIgnore]
		internal LinuxWizardCompletionResult Completion;

		public bool UseMSBuild;
		public CLanguageStandard CLanguageStandardFlags;

		public RemoteHostSettings BuildHost { get { return TargetSettings.BuildHost; } }

		/// <summary>
		/// Null when the toolchain test has not run or produced no symbols.
		/// </summary>
		[XmlIgnore] internal List<PreprocessorMacro> PreprocessorMacros 
		{ 
			get { return TargetSettings.ToolchainTestResult?.Symbols?.PreprocessorMacros; } 
		}

		/// <summary>
		/// Python projects count as shared libraries; a FromTemplate project without template build
		/// settings falls back to Executable.
		/// </summary>
		public ProjectTargetType MakefileTargetType
		{
			get
			{
				switch (ProjectType)
				{
					case LinuxProjectType.NewDynamicLibrary:
					case LinuxProjectType.Python:
						return ProjectTargetType.SharedLibrary;
					case LinuxProjectType.NewStaticLibrary:
						return ProjectTargetType.StaticLibrary;
					case LinuxProjectType.FromTemplate:
						return UserTemplate?.BuildSettings?.ProjectType ?? ProjectTargetType.Executable;
					default:
						return ProjectTargetType.Executable;
				}
			}
		}

		/// <summary>
		/// Callers must handle null, which is returned for executables and for any other target
		/// type.
		/// </summary>
		public string MSBuildTargetType
		{
			get
			{
				switch (MakefileTargetType)
				{
					case ProjectTargetType.Executable: return null;	// Not supported
					case ProjectTargetType.SharedLibrary: return @"DynamicLibrary";
					case ProjectTargetType.StaticLibrary: return @"StaticLibrary";
					default: return null;
				}
			}
		}

		/// <summary>
		/// Throws if no toolchain is chosen; SourceDispositionSettings, and for imported projects
		/// ImportedSettings, are dereferenced without null checks. isDebug only affects the make
		/// commands and the configuration name.
		/// </summary>
		internal ObraVikProjectSettings2 GenerateProjectSettings(IVCProject prj, IVCConfiguration cfg, bool isDebug, string projectPath, string projectName)
		{
			if (TargetSettings.Toolchain == null)
				throw new Exception("Toolchain not defined");
			
			ObraVikProjectSettings2 settings = new ObraVikProjectSettings2();
			
			ObraVikProjectHelpers.SourceDirMapping sdm;
			// Remote builds use Unix paths; local builds take the toolchain's own mapping when it
			// has one, else MinGW-style slashes. AdvancedSettings.AlternativeSourceDirMapping may
			// replace this choice further down.
			if (!TargetSettings.BuildOnWindows)
				sdm = new ObraVikProjectHelpers.SourceDirMapping() { PathStyle = ObraVikProjectHelpers.GDBPathStyle.RemoteUnix };
			else if (TargetSettings.Toolchain != null && TargetSettings.Toolchain.SourceDirMapping != null)
				sdm = TargetSettings.Toolchain.SourceDirMapping;
			else sdm = new ObraVikProjectHelpers.SourceDirMapping() { PathStyle = ObraVikProjectHelpers.GDBPathStyle.MinGWUnixSlash };
			
			// BuildHost is left null for builds on Windows, which marks the build as local.
			var prjs = new LinuxProjectSubsystemSettings()
			{
				CustomSourceDirectories = sdm,
				BuildHost = TargetSettings.BuildOnWindows ? null : TargetSettings.BuildHost,
				DeploymentHost = TargetSettings.DeployHost,
				MainSourceTransferCommand = SourceDispositionSettings.SourceTransferRecord,
				MountInfo = SourceDispositionSettings.MountRecord,
				SkipDeploymentTests = TargetSettings.SkipDeploymentTests
			};
			
			if (UserTemplate?.ProjectSettings != null)
			{
				prjs.IgnoreFileTransferErrors = UserTemplate.ProjectSettings.IgnoreFileTransferErrors;
				prjs.AllowChangingHostForMainCommands = UserTemplate.ProjectSettings.AllowChangingHostForMainCommands;
				prjs.SkipBuildIfNoSourceFilesChanged = UserTemplate.ProjectSettings.SkipBuildIfNoSourceFilesChanged;
				prjs.RemoveRemoteDirectoryOnClean = UserTemplate.ProjectSettings.RemoveRemoteDirectoryOnClean;

				// Needs both records to exist; the template's subdirectory, new-files-only, mask
				// and directory choices then replace those from the wizard's transfer record.
				if (UserTemplate.ProjectSettings.MainSourceTransferCommand != null && prjs.MainSourceTransferCommand != null)
				{
					prjs.MainSourceTransferCommand.IncludeSubdirectories = UserTemplate.ProjectSettings.MainSourceTransferCommand.IncludeSubdirectories;
					prjs.MainSourceTransferCommand.TransferNewFilesOnly = UserTemplate.ProjectSettings.MainSourceTransferCommand.TransferNewFilesOnly;
					prjs.MainSourceTransferCommand.FileMasks = UserTemplate.ProjectSettings.MainSourceTransferCommand.FileMasks;
					prjs.MainSourceTransferCommand.SelectedDirectories = UserTemplate.ProjectSettings.MainSourceTransferCommand.SelectedDirectories;
				}
			}
			
			// An imported CMake project built on Windows uses the alternative build directory as
			// its main source directory for local builds.
			if (ProjectType == LinuxProjectType.ImportCMakeProject && TargetSettings.BuildOnWindows)
				prjs.MainSourceDirectoryForLocalBuilds = SourceDispositionSettings.AlternativeBuildDirectoryEncodedWithVars;

			// The comparison is exact, so only this literal spelling is cleared to null; any other
			// local directory is kept.
			if (prjs.MountInfo != null && prjs.MountInfo.LocalDirectory == @"$(ProjectDir)")
				prjs.MountInfo.LocalDirectory = null;

			BuildSubsystemSettingsBase bss;
			// Build settings are chosen in this order: MSBuild, a template's custom build
			// settings, a template with exported CMakeLists, and otherwise a basic custom build
			// made from make commands.
			if (UseMSBuild)
				bss = new MSBuildSubsystemSettings() { ProjectFile = System.IO.Path.GetFileName(prj.FullPath), Toolchain = TargetSettings.Toolchain, RemoteBuildEnvironment = TargetSettings.Toolchain?.Environment };
			else if ((UserTemplate?.BuildSettings as ObraVik.Backend.UserProjectTemplate.CustomBuildSettingsTemplate)?.OptionalCustomBuildSettings != null)
				bss = (UserTemplate?.BuildSettings as ObraVik.Backend.UserProjectTemplate.CustomBuildSettingsTemplate)?.OptionalCustomBuildSettings;
			else if ((UserTemplate?.BuildSettings as ObraVik.Backend.UserProjectTemplate.CMakeBuildSettingsTemplate)?.CMakeListsExported ?? false)
			{
				bss = (UserTemplate?.BuildSettings as ObraVik.Backend.UserProjectTemplate.CMakeBuildSettingsTemplate).BuildSettings;
				// A custom CMake executable from the wizard replaces the template's command only
				// when the template already defines a CMakeCommand.
				var customCmakeCommand = (TargetSettings.ExternalBuildSettings as CMakeScript)?.CMakeExecutableFilename;
				if (customCmakeCommand != null)
				{
					if ((bss as CMakeBuildSubsystemSettings)?.CMakeCommand != null)
						(bss as CMakeBuildSubsystemSettings).CMakeCommand.Command = customCmakeCommand;
				}

				LinuxCMakeProject.ConvertProjectToCMake(prj, cfg.Name, TargetSettings.Toolchain, true, bss as CMakeBuildSubsystemSettings);
			}
			else
			{
				var bcb = new BasicCustomBuildSubsystemSettings() { Toolchain = TargetSettings.Toolchain };
				// With no alternative build directory, builds run in $(SourceDir).
				if (string.IsNullOrEmpty(SourceDispositionSettings.AlternativeBuildDirectoryEncodedWithVars))
					bcb.MainBuildDirectory = @"$(SourceDir)";
				else bcb.MainBuildDirectory = SourceDispositionSettings.AlternativeBuildDirectoryEncodedWithVars;
				if (IsImportedProject)
				{
					// Imported commands may be null; the null-conditional keeps them null instead
					// of throwing.
					bcb.BuildCommand = ImportedSettings.BuildCommand?.ReplaceRemoteHost(RemoteHostSettings.BuildMachineShortcut);
					bcb.CleanCommand = ImportedSettings.CleanCommand?.ReplaceRemoteHost(RemoteHostSettings.BuildMachineShortcut);
				} 
				else
				{
					// Passing null builds the default make target, while "clean" builds the clean
					// command; a new-project template may then rewrite both and set the target
					// path, with $$PROJECTNAMEBASE$$ replaced by the project name.
					bcb.BuildCommand = TargetSettings.Toolchain.GenerateMakeCommand(null, isDebug).ReplaceRemoteHost(RemoteHostSettings.BuildMachineShortcut);
					bcb.CleanCommand = TargetSettings.Toolchain.GenerateMakeCommand(@"clean", isDebug).ReplaceRemoteHost(RemoteHostSettings.BuildMachineShortcut);
					if (NewProjectTemplate != null)
					{
						NewProjectTemplate.ReplaceBuildCommand(ref bcb.BuildCommand, isDebug, TargetSettings.BuildOnWindows);
						NewProjectTemplate.ReplaceCleanCommand(ref bcb.CleanCommand, isDebug, TargetSettings.BuildOnWindows);
						bcb.AbsoluteTargetPath = NewProjectTemplate.PrimaryOutputName?.Replace(@"$$PROJECTNAMEBASE$$", projectName);
					}
				}

				// Overrides any template target path for the listed types, e.g. NewDynamicLibrary
				// named "demo" gives "$(ConfigurationName)/demo.so". Python and FromTemplate are
				// not listed and keep what was set above.
				switch (ProjectType)
				{
					case LinuxProjectType.NewApp:
					case LinuxProjectType.NewDynamicLibrary:
					case LinuxProjectType.NewUnitTest:	// Same as NewApp since main output is executable, not library
						bcb.AbsoluteTargetPath = @"$(ConfigurationName)/" + projectName + ProjectOutputExtension;
						break;
					case LinuxProjectType.NewStaticLibrary:
						bcb.AbsoluteTargetPath = null;
						break;
					case LinuxProjectType.ImportExistingProject:
					case LinuxProjectType.ImportCMakeProject:
						// A relative path such as "bin/app" becomes "$(BuildDir)/bin/app"; a path
						// starting with '/' or an empty one is used unchanged.
						if (!string.IsNullOrEmpty(ImportedSettings.MainExecutable_RelativeToBuild) && ImportedSettings.MainExecutable_RelativeToBuild[0] != '/')
							bcb.AbsoluteTargetPath = @"$(BuildDir)/" + ImportedSettings.MainExecutable_RelativeToBuild;
						else bcb.AbsoluteTargetPath = ImportedSettings.MainExecutable_RelativeToBuild;
						break;
				}
				bss = bcb;
			}
			
			RemoteDebugSubsystemSettings dss;
			// A template's debug settings are used as they are; otherwise launch settings come
			// from the toolchain, debugging $(TargetPath).
			if (UserTemplate?.DebugSettings != null)
				dss = UserTemplate.DebugSettings;
			else
			{
				dss = new RemoteDebugSubsystemSettings();
				var lgs = TargetSettings.Toolchain.BuildGDBLaunchSettings(@"$(TargetPath)", "", null);

				if (ProjectType == LinuxProjectType.Python)
				{
					if (NewProjectTemplate?.MainPythonScript != null && PythonSettings != null)
					{
						// Environment entries are separated by "|", e.g. "A=1" becomes
						// "A=1|PYTHONPATH=%PYTHONPATH%:$(DeployDir)" when a deploy host exists, or
						// a path under $(SourceDir)/$(ConfigurationName) without one.
						var penv = lgs.ProgramEnvironment;
						if (!string.IsNullOrEmpty(penv)) penv += "|";
						if (TargetSettings.DeployHost == null)
							penv += @"PYTHONPATH=%PYTHONPATH%:$(SourceDir)/$(ConfigurationName)";
						else penv += @"PYTHONPATH=%PYTHONPATH%:$(DeployDir)";
						lgs = new ObraVikProjectHelpers.GDBLaunchParametersPython()
						{
							DebuggedProgram = @"$(SourceDir)/" + NewProjectTemplate.MainPythonScript.Replace(@"$$PROJECTNAMEBASE$$", projectName),
							ProgramArguments = lgs.ProgramArguments,
							WorkingDirectory = lgs.WorkingDirectory,
							GDBEnvironment = lgs.GDBEnvironment,
							ProgramEnvironment = penv,
							PythonExecutable = PythonSettings.PythonExecutable,
							StepAndBreakpointSupport = PythonSettings.StepAndBreakpointSupport
						};

						if (TargetSettings.DeployHost != null)	// Useful to debug proper arch and environment
							(lgs as ObraVikProjectHelpers.GDBLaunchParametersPython).DeployedScriptDirectory = @"$(LocalSourceDir)";
					}
				}
				
				// Set only when both a deploy host and a deployment directory are given; the
				// target file name is appended with a forward slash.
				if (TargetSettings.DeployHost != null && TargetSettings.DeploymentDirectory != null)
					dss.DeploymentTargetPath = TargetSettings.DeploymentDirectory + @"/$(TargetFileName)";

				// Imported-project values override the toolchain defaults only when non-empty.
				if (IsImportedProject)
				{
					if (!string.IsNullOrEmpty(ImportedSettings.DebugWorkingDir_Encoded))
						lgs.WorkingDirectory = ImportedSettings.DebugWorkingDir_Encoded;
					if (!string.IsNullOrEmpty(ImportedSettings.MainExecutableArgs))
						lgs.ProgramArguments = ImportedSettings.MainExecutableArgs;
				}

				dss.LaunchGDBSettings = lgs;
			}
			
			settings.ConfigurationName = isDebug ? @"Debug" : @"Release";
			
			// These run after both debug branches, so advanced settings also override debug
			// settings taken from a user template. The Apple and Python tweaks only apply when
			// AdditionalGDBSettings exists.
			if (!this.AdvancedSettings.GDBStartup.IsEmpty)
				dss.AdditionalStartupCommands = this.AdvancedSettings.GDBStartup;
			if (this.AdvancedSettings.AdvancedGDBSettings != null)
				dss.AdditionalGDBSettings = this.AdvancedSettings.AdvancedGDBSettings;
			if (this.AdvancedSettings.AlternativeSourceDirMapping != null)
				prjs.CustomSourceDirectories = this.AdvancedSettings.AlternativeSourceDirMapping;
			if (TargetSettings.ToolchainTestResult != null && TargetSettings.ToolchainTestResult.ImportAppleExtensions && dss.AdditionalGDBSettings != null)
				dss.AdditionalGDBSettings.UseAppleExtensions = true;
			if (ProjectType == LinuxProjectType.Python && dss.AdditionalGDBSettings != null)
				dss.AdditionalGDBSettings.StepIntoNewInstanceEntry = @"";
			
			settings.Project = prjs;
			settings.Build = bss;
			settings.Debug = dss;

			// ChangeExtension replaces an existing extension, so "demo" gives "demo.vgdbsettings"
			// and "my.app" gives "my.vgdbsettings". This pairs with GenerateCommonSettings
			// returning non-null.
			if (Completion?.TestFramework != null)
				settings.CommonSettingsFile = System.IO.Path.ChangeExtension(projectName, @".vgdbsettings");

			return settings;
		}
		
		/// <summary>
		/// Returns null without a test framework, matching the case where GenerateProjectSettings
		/// sets no common settings file.
		/// </summary>
		public ObraVikCommonSettings GenerateCommonSettings()
		{
			if (Completion?.TestFramework != null)
				return new ObraVikCommonSettings() { TestFrameworkID = Completion.TestFramework.Definition.ID, TestFrameworkSettings = ObraVikProjectHelpers.PropertyDictionary.MakePropertyDictionary(Completion.TestFramework.AdditionalProperties), TestFrameworkSubdirectory = "TestFramework" };
			else return null;
		}

		/// <summary>
		/// Used by GenerateProjectSettings to build target paths for new apps, unit tests and
		/// dynamic libraries.
		/// </summary>
		public string ProjectOutputExtension	// Not applicable for imported projects
		{
			get
			{
				switch (ProjectType)
				{
					case LinuxProjectType.NewApp:
					case LinuxProjectType.NewUnitTest: return "";   // No standard extension for executables in Linux
					case LinuxProjectType.NewDynamicLibrary:
					case LinuxProjectType.Python:
						return ".so";
					case LinuxProjectType.NewStaticLibrary: return ".a";
					default: return "";
				}
			}
		}

		/// <summary>
		/// Every type not listed, FromTemplate included, counts as imported, so such projects read
		/// ImportedSettings and get no ExtraFlags.
		/// </summary>
		public bool IsImportedProject
		{
			get
			{
				switch (ProjectType)
				{
					case LinuxProjectType.NewApp:
					case LinuxProjectType.NewStaticLibrary:
					case LinuxProjectType.NewDynamicLibrary:
					case LinuxProjectType.Python:
					case LinuxProjectType.NewUnitTest:
						return false;
					default: return true;
				}
			}
		}

		/// <summary>
		/// Only the Python include directory is added on top of the template's flags. When the
		/// build host is not valid or the compiler is not plain "gcc", the path is made
		/// sysroot-relative: "/usr/include/py" becomes "${CMAKE_SYSROOT}/usr/include/py" for CMake
		/// templates, or "=/usr/include/py" otherwise, which GCC reads as relative to the sysroot.
		/// NewProjectTemplate is dereferenced there without a null check.
		/// </summary>
		public ToolFlags ExtraFlags
		{
			get
			{
				if (IsImportedProject)
					return null;
				
				var ret = NewProjectTemplate?.ExtraFlags;
				var includeDir = PythonSettings?.PythonIncludeDir;
				if (includeDir != null)
				{
					if (!RemoteHostSettings.IsValid(TargetSettings.BuildHost) || TargetSettings.Toolchain?.GCC != @"gcc")
					{
						if (NewProjectTemplate.BuildSystem == ExternalBuildSystemType.CMake)
							includeDir = @"${CMAKE_SYSROOT}" + includeDir;
						else includeDir = @"=" + includeDir;
					}
					// The library directory is derived from the possibly prefixed include path,
					// and the template's flags are merged in.
					ret = new ToolFlags()
					{
						IncludeDirectories = new[] { includeDir },
						AdditionalLibraries = new[] { PythonPathHelpers.GetLibraryDirectory(includeDir) }
					}.Merge(ret);
				}
				return ret;
			}
		}

		/// <summary>
		/// Builds code-completion specs from the toolchain symbols, which may be null. Only Python
		/// projects with an include directory get ExtraFlags imported, resolved against the sysroot
		/// formed by combining the BSP toolchain directory and its relative sysroot path, or
		/// against null if the toolchain has none.
		/// </summary>
		public RawGCCSpecs SpecsWithExtraFlags
		{
			get
			{
				RawGCCSpecs specs = new RawGCCSpecs(TargetSettings.ToolchainTestResult?.Symbols);
				if (ProjectType == LinuxProjectType.Python)
				{
					if (PythonSettings?.PythonIncludeDir != null)
					{
						// If Python headers are installed to the separate directory we need to add it to our code-completion include-path:
						string sysroot = TargetSettings.Toolchain?.BSPToolchainObject?.Toolchain?.RelativeSysrootPath;
						if (sysroot != null)
							sysroot = System.IO.Path.Combine(TargetSettings.Toolchain.BSPToolchainObject.Directory, sysroot);
						specs.ImportExplicitIncludesAndDefines(ExtraFlags, sysroot);
					}
				}
				return specs;
			}
		}

        /// <summary>
        /// A user template takes precedence over a new-project template; null means no CMake or
        /// QMake helper is used, including for user templates with other build settings.
        /// </summary>
        internal IObraVikProjectHelper CreateProjectHelper()
        {
            if (UserTemplate != null)
            {
                if (UserTemplate.BuildSettings is ObraVik.Backend.UserProjectTemplate.CMakeBuildSettingsTemplate)
                    return new CMakeProject((UserTemplate.BuildSettings as ObraVik.Backend.UserProjectTemplate.CMakeBuildSettingsTemplate).BuildSettings?.CMakeCommand?.Command);
                else if (UserTemplate.BuildSettings is ObraVik.Backend.UserProjectTemplate.QMakeBuildSettingsTemplate)
                    return new QMakeProject((UserTemplate.BuildSettings as ObraVik.Backend.UserProjectTemplate.QMakeBuildSettingsTemplate).BuildSettings?.QtSettings);
                else return null;
            }
            else if (NewProjectTemplate != null)
                switch (NewProjectTemplate.BuildSystem)
                {
                    case ExternalBuildSystemType.QMake:
                        return new QMakeProject(NewProjectTemplate.BuildSystemVariant);
                    case ExternalBuildSystemType.CMake:
                        return new CMakeProject(null);
                    default:
                        return null;
                }
            else return null;
        }
    }
}
