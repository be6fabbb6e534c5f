/*
 * External build system kinds, and the languages a template targets.
 */
namespace ObraVik.Wizard
{
	public enum ExternalBuildSystemType { Unknown, Make, QMake, CMake, None }

	public enum TemplateLanguage { Both, C, Cpp }
}
