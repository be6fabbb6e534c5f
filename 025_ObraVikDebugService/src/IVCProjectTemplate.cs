using EnvDTE;

namespace Dravidor.VSPlugin.VSProject
{
	/// <summary>
	/// Makes and opens the Visual C++ projects of one project-file format (Extension) as IVCProject:
	/// a new makefile project from the Visual C++ template, or an adapter over a project the solution
	/// already holds.
	/// </summary>
	public interface IVCProjectTemplate
	{
		VSVersionAdapter.IVCProject CreateProject(Solution DTE, string Name, string Dir, string BaseDir, bool Overwrite);
		VSVersionAdapter.IVCProject AdaptProject(Solution DTE, Project p);
		string Extension { get; }
	}
}
