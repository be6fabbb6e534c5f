/*
 * Holds everything the embedded wizard collects: MCU, toolchain test results, sample, debug
 * method, import options and template. From this it derives the IntelliSense setup, the source
 * tree to import and the settings for each configuration. GenerateProjectSettings chooses an
 * MSBuild or a custom make build and fills in build commands from the import options, the template
 * or the toolchain. It then adds the debug method and the advanced GDB settings.
 */
using BSPEngine;
using System.IO;
using ObraVik.Wizard.Common;
using ObraVik.Wizard.Pages;
using ObraVik.Wizard.Toolchains;
using ObraVik.Wizard.Linux;
using ObraVik.Backend;
using ZalmeZa.Commands;
using ObraVik.Backend.Subsystems;
using ObraVik.Backend.Subsystems.Project;
using ObraVik.Backend.Subsystems.Build;
using ObraVik.Backend.Subsystems.Build.MSBuild;
using ObraVik.Backend.Subsystems.Debugging;
using ObraVik.Backend.UserProjectTemplate;
using ObraVik.TestEngine;

namespace ObraVik.Wizard.Embedded
{
	/// <summary>
	/// This is a struct, so MCUSettings is copied on assignment, and changes made to a copy do not
	/// reach the state.
	/// </summary>
	struct EmbeddedMCUSettings
	{
		public LoadedBSP.ConfiguredMCU SelectedMCU;
		public ToolFlags ToolFlags;
		public ToolchainTestResults ToolchainTestResult;

		public string GetEmbeddedProfileFileName()
		{
			var makFile = SelectedMCU.BSP.BSP.GeneratedMakFileName;
			// Returns the generated makefile name with an .xml extension, so board.mak gives
			// board.xml, or MCU.xml when the BSP has no makefile name.
			return makFile != null ? Path.ChangeExtension(makFile, ".xml") : "MCU.xml";
		}
	}

	class EmbeddedWizardState : CommonWizardState
	{
		public EmbeddedProjectType ProjectType;
		public bool GenerateBin;
		public bool GenerateIntelHex;
		public bool GenerateCPPFiles;
		public bool CopyImportedSources;
		public bool MultiThreadedBuild;
		public ConfiguredSample SelectedSample;
		public ConfiguredDebugMethod SelectedDebugMethod;
		public EmbeddedMCUSettings MCUSettings;

		public SourceImportMode ImportedSourceMode;
		public string ImportSourceDir;
		public CommandLineAction ImportBuildCommand;
		public CommandLineAction ImportCleanCommand;
		public string ImportedExecutableToDebug;
		public string BuildDirectory;
		public CMakeImportSettings CMakeImportSettings;

		private VirtualDirRecord _AllSourceFiles;

		public EmbeddedUserProjectTemplate ProjectTemplate;
		public TestFrameworkDefinition TestFrameworkObject;
		public EmbeddedCompletionEntry Completion;

		public bool UseMSBuild;

		public VendorSample SelectedVendorSample;

		public ToolchainIntelliSenseSetup BuildIntelliSenseSetup(string projectDir)
		{
			// Without a toolchain test result a default setup is returned; otherwise the compiler
			// output from that test feeds the setup.
			if (MCUSettings.ToolchainTestResult == null)
				return new ToolchainIntelliSenseSetup();
			return new ToolchainIntelliSenseSetup(MCUSettings.SelectedMCU.BSP.Toolchain, MCUSettings.ToolchainTestResult.compilerOutput, projectDir);
		}

		public VirtualDirRecord AllSourceFiles
		{
			get
			{
				// Scanned once on first access and then cached; when sources are not imported it
				// stays null.
				if (_AllSourceFiles == null && ImportedSourceMode != SourceImportMode.DoNotImport)
					_AllSourceFiles = SourceTreeScanner.ScanDirectory(ImportSourceDir, false, null, null, false);
				return _AllSourceFiles;
			}
		}

		internal ObraVikProjectSettings2 GenerateProjectSettings(VSVersionAdapter.IVCConfiguration cfg, bool isDebug, string projectPath, string projectName)
		{
			var projectSubsystemSettings = new EmbeddedProjectSubsystemSettings()
			{
				CustomSourceDirectories = ToolchainListAdapter.GetGDBSourceDirMappings(MCUSettings.SelectedMCU.BSP.Toolchain),
			};
			
			projectSubsystemSettings.EmbeddedProfileFile = MCUSettings.GetEmbeddedProfileFileName();
			// The import directory becomes the main source directory, except in
			// ImportIntoNewMakefile projects.
			if(!string.IsNullOrEmpty(ImportSourceDir) && ProjectType != EmbeddedProjectType.ImportIntoNewMakefile)
				projectSubsystemSettings.MainSourceDirectory = ImportSourceDir;
			BuildSubsystemSettingsBase buildSubsystemSettings;
			if (UseMSBuild)
			{
				// MSBuild projects point at the project file, so a project named Blink uses
				// Blink.vcxproj.
				buildSubsystemSettings = new MSBuildSubsystemSettings()
				{
					ProjectFile = projectName + ".vcxproj",
				};
			}
			else
			{
				var customBuild = new BasicCustomBuildSubsystemSettings();
				if (ProjectType == EmbeddedProjectType.ImportWithCustomBuild)
				{
					customBuild.BuildCommand = ImportBuildCommand;
					customBuild.CleanCommand = ImportCleanCommand;
					customBuild.MainBuildDirectory = BuildDirectory;
					// The target is BuildDirectory joined with the executable name, or null when
					// no executable was given.
					customBuild.AbsoluteTargetPath = ImportedExecutableToDebug == null ? null : Path.Combine(BuildDirectory, ImportedExecutableToDebug);
				}
				else
				{
					// A template's own custom build settings replace the object created just
					// above.
					if (ProjectType == EmbeddedProjectType.FromTemplate && (ProjectTemplate?.BuildSettings as CustomBuildSettingsTemplate)?.OptionalCustomBuildSettings != null)
						customBuild = (ProjectTemplate.BuildSettings as CustomBuildSettingsTemplate).OptionalCustomBuildSettings;
					else
					{
						// Otherwise the make commands come from the MCU's GNU ARM toolchain, and
						// the target for a project named Blink is
						// $(BuildDir)/$(ConfigurationName)/Blink.elf.
						var toolchain = new ToolchainListAdapter((ToolchainType.GNUARM)).FindToolchain(MCUSettings.SelectedMCU.BSP.Toolchain, false);
						customBuild.BuildCommand = toolchain.GenerateMakeCommand("", isDebug);
						customBuild.CleanCommand = toolchain.GenerateMakeCommand("clean", isDebug);
						customBuild.AbsoluteTargetPath = "$(BuildDir)/$(ConfigurationName)/" + projectName + ".elf";
					}
				}
				buildSubsystemSettings = customBuild;
			}
			var debugSubsystemSettings = new EmbeddedDebugSubsystemSettings();

			// The debug method ID and its parameters are stored only when a method was selected.
			if(SelectedDebugMethod != null)
			{
				debugSubsystemSettings.DebugMethodID = SelectedDebugMethod.Method.ID;
				debugSubsystemSettings.DebugMethodProperties = ObraVikProjectHelpers.PropertyDictionary.MakePropertyDictionary(SelectedDebugMethod.Parameters);
			}

			if (!AdvancedSettings.GDBStartup.IsEmpty)
				debugSubsystemSettings.AdditionalStartupCommands = AdvancedSettings.GDBStartup;
			if(AdvancedSettings.AdvancedGDBSettings != null)
				debugSubsystemSettings.AdditionalGDBSettings = AdvancedSettings.AdvancedGDBSettings;
			// An alternative source mapping replaces the toolchain's GDB mappings set at the
			// start.
			if(AdvancedSettings.AlternativeSourceDirMapping != null)
				projectSubsystemSettings.CustomSourceDirectories = AdvancedSettings.AlternativeSourceDirMapping;

			return new ObraVikProjectSettings2()
			{
				ConfigurationName = isDebug ? "Debug" : "Release",
				Project = projectSubsystemSettings,
				Build = buildSubsystemSettings,
				Debug = debugSubsystemSettings,
			};
		}

		public ToolchainDefinition MakeToolchainDefinition()
		{
			// Uses the same toolchain lookup as the make-command path in GenerateProjectSettings.
			return new ToolchainListAdapter(ToolchainType.GNUARM).FindToolchain(MCUSettings.SelectedMCU.BSP.Toolchain, false);
		}

	}
}
