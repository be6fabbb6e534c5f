/*
 * Creates a custom project. InstantiateProject checks the edition and runs a four-page wizard
 * whose pane events copy values into a CustomWizardState. It then lets the template wrapper create
 * the project and writes per-configuration settings built by that state. Cancelling, at the
 * edition check or in the dialog, throws OperationCanceledException.
 */
using System;
using System.IO;
using System.Windows.Forms;
using BSPEngine;
using ObraVik.Wizard.Common;
using ObraVik.Wizard.Pages;
using ObraVik.Wizard.VSIntegration;
using ObraVik.Wizard.Panes;
using MeldeTia;
using System.Runtime.InteropServices;
using ObraVik.Wizard.Linux;
using ZalmeZa.Commands;
using ObraVik.Wizard.Toolchains;
using ObraVik.Wizard.Custom;

namespace ObraVik.Wizard.Custom
{
	[ComVisible(true), Guid("792CDDD6-8BBD-46E0-AD6C-298C70841279")]
	public class CustomProjectWizardImpl : VSMakefileProjectWizard
	{
		WizardForm BuildCustomWizard(CustomWizardState state, string name, string directory)
		{
			state.VSProjectDirectory = directory;
			CustomWizardPaneImpl customPane = new CustomWizardPaneImpl();
			// Runs on every change to the custom pane and copies all of its values, so the state
			// holds the latest ones when the wizard completes.
			customPane.PropertyChanged += delegate(WizardPaneBase sender)
			{
				state.CustomPreBuildCommands = customPane.CustomPreBuildCommands;
				state.BuildCommand = customPane.BuildCommand;
				state.CustomPostBuildCommands = customPane.CustomPostBuildCommands;
				state.CustomPreCleanCommands = customPane.CustomPreCleanCommands;
				state.CleanCommand = customPane.CleanCommand;
				state.CustomPostCleanCommands = customPane.CustomPostCleanCommands;
				state.CustomPreGdbCommands = customPane.CustomPreGdbCommands;
				state.GDBLaunch = customPane.GDBLaunch;
				state.AbsoluteTargetPath = customPane.AbsoluteTargetPath;
				state.CustomPostGdbCommands = customPane.CustomPostGdbCommands;
				state.RemoteHost = customPane.RemoteHost;
			};
			RemoteHostPane remoteHostPane = new RemoteHostPane();
			// Each of the other panes merges its part into the shared state.AdvancedSettings,
			// which is passed by ref so the pane can update the field directly.
			remoteHostPane.PropertyChanged += delegate(WizardPaneBase sender) { remoteHostPane.MergeAdvancedSettings(ref state.AdvancedSettings); };
			SourceDirMappingPane sourceDirMappingPane = new SourceDirMappingPane();
			sourceDirMappingPane.PropertyChanged += delegate(WizardPaneBase sender) { sourceDirMappingPane.MergeAdvancedSettings(ref state.AdvancedSettings); };
			NameAndLocationPane nameAndLocationPane = new NameAndLocationPane();
			nameAndLocationPane.PropertyChanged += delegate(WizardPaneBase sender) { nameAndLocationPane.MergeAdvancedSettings(ref state.AdvancedSettings); };

			WizardForm wizard = new WizardForm("New Custom Project", new WizardPage[]{ customPane, remoteHostPane, sourceDirMappingPane, nameAndLocationPane})
			{
				DescribeCompletionPage = Trace.DescribeCompletionPage,
			};

			// Stores the completion result that GenerateProjectFiles later reads for its include
			// directories.
			wizard.Completed += delegate(object sender, EventArgs e) { state.Completion = CompleteWizard(state); };
			// On cancel, the three later panes are given the custom pane's SharedContext.
			wizard.Cancelled += delegate(object sender, EventArgs e)
			{
				remoteHostPane.SharedContext = customPane.SharedContext;
				sourceDirMappingPane.SharedContext = customPane.SharedContext;
				nameAndLocationPane.SharedContext = customPane.SharedContext;
			};

			// Run is called here, while the dialog itself is shown by InstantiateProject.
			wizard.Run();
			return wizard;
		}

		CustomWizardCompletionResult CompleteWizard(CustomWizardState state)
		{
			CustomWizardCompletionResult ret = new CustomWizardCompletionResult();
			return ret;
		}


		public override VSVersionAdapter.IVCProject InstantiateProject(ObraVikVSTemplateWrapper wrapper, string directory, string name)
		{
			if(!EditionFeatures.IsAvailable(EditionFeatures.Feature.CustomProjects))
			{
				Trace.ShowError("Your edition of ObraVik does not support custom projects.");
				// Throwing OperationCanceledException aborts project creation after the message is
				// shown.
				throw new OperationCanceledException();
			}

			CustomWizardState wizardCtx = new CustomWizardState();
			WizardForm wizard = BuildCustomWizard(wizardCtx, name, directory);
			wizard.Icon = Properties.Resources.hammer;
			wizard.LargeHeaderIcon = Properties.Resources.mainIcon;
			if(wizard.ShowDialog() != DialogResult.OK)
			{
				// A cancelled dialog clears the last-completed wizard marker before aborting,
				// while a finished one records a fixed marker.
				RenewLastCompletedWizard.Set("");
				throw new OperationCanceledException();
			}

			RenewLastCompletedWizard.Set("ccustom");
			
			// A directory chosen in the wizard overrides the one passed in.
			if(wizardCtx.VSProjectDirectory != null)
				directory = wizardCtx.VSProjectDirectory;
			
			// The wrapper must create the project before settings are written into it.
			var wizardResults = wrapper.DoFinish(directory, name);
			GenerateProjectFiles(wizardCtx, wizardResults, directory, name);
			return wizardResults.Project;
		}

		void GenerateProjectFiles(CustomWizardState state, ObraVikVSTemplateWrapper.WizardResults results, string projectPath, string projectName)
		{
			var moreFiles = GenerateProjectFilesCommon(state, results.Project, projectPath, projectName);
			RawGCCSpecs specs = new RawGCCSpecs();
			// The delegate receives a configuration and its debug flag and builds that
			// configuration's settings from the state. IntelliSense is set up from the
			// completion's mapped include directories and a new RawGCCSpecs.
			WriteProjectSettings2(results, delegate(VSVersionAdapter.IMakeConfiguration cfg, bool isDebug, ToolchainIntelliSenseSetup intelliSense) { return GenerateProjectSettings(state, results.Project, cfg, isDebug, projectPath, projectName, moreFiles); }, projectPath, projectName, new ToolchainIntelliSenseSetup(state.Completion.MappedIncludeDirs, null, specs));

		}

		EmbeddedManifest GenerateProjectFilesCommon(CustomWizardState state, VSVersionAdapter.IVCProject project, string projectPath, string projectName)
		{
			// Creates the project folder if it is missing and returns null, which
			// GenerateProjectSettings receives as moreFiles.
			Directory.CreateDirectory(projectPath);
			return null;
		}

		ObraVikProjectSettings2 GenerateProjectSettings(CustomWizardState state, VSVersionAdapter.IVCProject project, VSVersionAdapter.IMakeConfiguration cfg, bool isDebug, string projectPath, string projectName, EmbeddedManifest moreFiles)
		{
			// Forwards to the state's settings builder.
			return state.GenerateProjectSettings(cfg, isDebug, projectPath, projectName);
		}
	}
}
