using EnvDTE;

/// <summary>
/// The Visual C++ projects of the solution as IVCProject adapters (VCProjectAdapter), made by the project
/// template of the .vcxproj format (VcxProjectTemplate). The package hands it to CppEngine2 as its
/// VersionAdapterFactory.
/// </summary>
class EngineHost : VersionAdapterFactory
{
	/// <summary>The adapter over a project of the solution, or null when it is no Visual C++ project</summary>
	public static VCProjectAdapter GetProjectAdapter(Solution solution, Project project)
	{
		return VcxProjectTemplate.CreateAdapter(solution, project);
	}

	public VSVersionAdapter.IVCProject GetIVCProject(Solution solution, Project project)
	{
		return GetProjectAdapter(solution, project);
	}

	/// <summary>A new makefile project from the Visual C++ template; createNewSolution replaces the open solution</summary>
	public VSVersionAdapter.IVCProject CreateVCProject(Solution solution, string location, string name, string baseDir, bool createNewSolution)
	{
		return new VcxProjectTemplate().CreateProject(solution, name, location, baseDir, createNewSolution);
	}
}
