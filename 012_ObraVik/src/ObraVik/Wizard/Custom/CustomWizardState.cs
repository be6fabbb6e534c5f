/*
 * Holds the custom wizard's commands, remote host, GDB launch settings and target path, and turns
 * them into the project settings for one configuration. The project subsystem depends on whether a
 * valid remote host was chosen. Build and debug use the stored commands, and advanced settings
 * override them when present.
 */
using System.Collections.Generic;
using ObraVik.Wizard.Common;
using ZalmeZa.Commands;
using System.Xml.Serialization;
using ObraVik.Backend;
using ObraVik.Backend.Subsystems;
using ObraVik.Backend.Subsystems.Build;
using ObraVik.Backend.Subsystems.Project;
using ObraVik.Backend.Subsystems.Debugging;

namespace ObraVik.Wizard.Custom
{
	class CustomWizardState : CommonWizardState
	{
		public ObraVikProjectHelpers.CustomActionList CustomPreBuildCommands;
		public CommandLineAction BuildCommand;
		public ObraVikProjectHelpers.CustomActionList CustomPostBuildCommands;
		public ObraVikProjectHelpers.CustomActionList CustomPreCleanCommands;
		public CommandLineAction CleanCommand;
		public ObraVikProjectHelpers.CustomActionList CustomPostCleanCommands;
		public RemoteHostSettings RemoteHost;
		public ObraVikProjectHelpers.GDBLaunchParameters GDBLaunch;
		public string AbsoluteTargetPath;
		public ObraVikProjectHelpers.CustomActionList CustomPreGdbCommands;
		public ObraVikProjectHelpers.CustomActionList CustomPostGdbCommands;

		/// <summary>
		/// Not serialized; it is set by the wizard's Completed handler.
		/// </summary>
		[XmlIgnore]
		internal CustomWizardCompletionResult Completion;

		internal ObraVikProjectSettings2 GenerateProjectSettings(VSVersionAdapter.IMakeConfiguration cfg, bool isDebug, string projectPath, string projectName)
		{
			var ret = new ObraVikProjectSettings2();

			// A valid remote host gives Linux settings with RemoteUnix paths and that host as the
			// build host. Otherwise the settings are for Windows with MinGW slash paths.
			if(RemoteHostSettings.IsValid(this.RemoteHost))
			{
				ret.Project = new LinuxProjectSubsystemSettings()
				{
					CustomSourceDirectories = new ObraVikProjectHelpers.SourceDirMapping()
					{
						PathStyle = ObraVikProjectHelpers.GDBPathStyle.RemoteUnix,
					},
					BuildHost = this.RemoteHost,
					AllowChangingHostForMainCommands = true,
				};
			}
			else
			{
				ret.Project = new WindowsProjectSubsystemSettings()
				{
					CustomSourceDirectories = new ObraVikProjectHelpers.SourceDirMapping()
					{
						PathStyle = ObraVikProjectHelpers.GDBPathStyle.MinGWUnixSlash,
					},
				};
			}

			ret.Build = new BasicCustomBuildSubsystemSettings()
			{
				BuildCommand = this.BuildCommand,
				CleanCommand = this.CleanCommand,
				AbsoluteTargetPath = AbsoluteTargetPath,
			};
			ret.Debug = new RemoteDebugSubsystemSettings() { LaunchGDBSettings = GDBLaunch };
			// isDebug only picks the name; the build and debug settings are the same for both
			// configurations.
			ret.ConfigurationName = isDebug ? "Debug" : "Release";

			// Advanced settings replace the defaults only when they are set, and an alternative
			// source mapping overrides the path style chosen above.
			if(!AdvancedSettings.GDBStartup.IsEmpty)
				ret.Debug.AdditionalStartupCommands = AdvancedSettings.GDBStartup;
			if(AdvancedSettings.AdvancedGDBSettings != null)
				ret.Debug.AdditionalGDBSettings = AdvancedSettings.AdvancedGDBSettings;
			if(AdvancedSettings.AlternativeSourceDirMapping != null)
				ret.Project.CustomSourceDirectories = AdvancedSettings.AlternativeSourceDirMapping;
			
			// Custom actions are copied as they are, including null lists.
			ret.CustomBuild.PreBuildActions = CustomPreBuildCommands;
			ret.CustomBuild.PostBuildActions = CustomPostBuildCommands;
			ret.CustomBuild.PreCleanActions = CustomPreCleanCommands;
			ret.CustomBuild.PostCleanActions = CustomPostCleanCommands;
			ret.CustomDebug.PreDebugActions = CustomPreGdbCommands;
			ret.CustomDebug.PostDebugActions = CustomPostGdbCommands;
			return ret;
		}
	}

	/// <summary>
	/// Carries the mapped include directories used for the IntelliSense setup.
	/// </summary>
	class CustomWizardCompletionResult
	{
		public List<string> MappedIncludeDirs;
	}
}
