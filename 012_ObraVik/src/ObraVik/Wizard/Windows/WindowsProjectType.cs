/*
 * Kinds of Windows project the wizard can create or import.
 */
namespace ObraVik.Wizard.Windows
{
	public enum WindowsProjectType { NewApp, NewStaticLibrary, NewDynamicLibrary, ImportExistingProject, PythonModule }
}
