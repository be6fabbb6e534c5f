/// <summary>
/// Attaches to the Visual C++ projects of the solution through the adapter of the running Visual
/// Studio version (the role of IVCProjectFactory.Attach); the package hands it to CppEngine2.
/// </summary>
public interface VersionAdapterFactory
{
	VSVersionAdapter.IVCProject GetIVCProject(EnvDTE.Solution solution, EnvDTE.Project project);
}
