/*
 * Whether a project builds an executable, a static library or a shared library.
 */
namespace ObraVik.Backend.Subsystems
{
	public enum ProjectTargetType { Executable, StaticLibrary, SharedLibrary }
}
