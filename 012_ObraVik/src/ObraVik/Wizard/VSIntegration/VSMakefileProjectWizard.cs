using System;
using VSVersionAdapter;

namespace ObraVik.Wizard.VSIntegration
{
    /// <summary>
    /// Creates the Visual Studio project of a wizard (the older wizards' name for WizardArguments): DoFinish makes
    /// it in the folder.
    /// </summary>
    public class ObraVikVSTemplateWrapper
    {
        public class WizardResults
        {
            public IVCProject Project => Entry.VcProject;
            public SetupProjectEntry Entry;
        }

        readonly WizardArguments _Arguments;

        public ObraVikVSTemplateWrapper(WizardArguments arguments)
        {
            _Arguments = arguments;
        }

        public WizardResults DoFinish(string projectDirectory, string projectName)
        {
            return new WizardResults { Entry = _Arguments.SetupProjectAndPseudofolders(projectDirectory, projectName) };
        }
    }

    /// <summary>
    /// Base of the older wizards of Makefile projects: InstantiateProject asks the user and creates the project,
    /// WriteProjectSettings2 writes each configuration's settings.
    /// </summary>
    public abstract class VSMakefileProjectWizard : ProjectWizardImpl
    {
        public override IVCProject CreateProject(WizardArguments wizardArguments, string projectDirectory, string projectName)
        {
            return InstantiateProject(new ObraVikVSTemplateWrapper(wizardArguments), projectDirectory, projectName);
        }

        public abstract IVCProject InstantiateProject(ObraVikVSTemplateWrapper wrapper, string directory, string name);

        /// <summary>
        /// Makes every configuration a Makefile configuration built by ObraVik with the settings that the generator
        /// returns for it.
        /// </summary>
        protected void WriteProjectSettings2(ObraVikVSTemplateWrapper.WizardResults results, Func<IMakeConfiguration, bool, ToolchainIntelliSenseSetup, ObraVikProjectSettings2> generateSettings, string projectPath, string projectName, ToolchainIntelliSenseSetup intelliSense)
        {
            SetupMakefileProject(results.Entry, (config, isDebug, flags) => generateSettings(config as IMakeConfiguration, isDebug, intelliSense), projectPath, projectName, intelliSense);
        }
    }
}
