/*
 * Ways an embedded project can be created or imported.
 */
namespace ObraVik.Wizard.Embedded
{
	public enum EmbeddedProjectType { NewELF, NewStaticLibrary, ImportWithCustomBuild, ImportIntoNewMakefile, FromTemplate, ImportCMake}
}
