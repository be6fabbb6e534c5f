/*
 * Plain data holders for the wizards: Python settings and the state that project wizard states
 * share.
 */
namespace ObraVik.Wizard.Common
{
	public class PythonWizardSettings
	{
		public string PythonExecutable;
		public string PythonIncludeDir;
		internal bool StepAndBreakpointSupport;
	}

	public class CommonWizardState
	{
		public string VSProjectDirectory;
		public CommonAdvancedSettings AdvancedSettings;
	}
}
