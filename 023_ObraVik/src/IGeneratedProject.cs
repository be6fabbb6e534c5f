/// <summary>
/// A Visual Studio project as the package's settings editors, wizards and engine see it
/// (ObraVikAddIn.VsProjectWrapper wraps a DTE project).
/// </summary>
public interface IGeneratedProject
{
	/// <summary>The project file's full path</summary>
	string FullPath { get; }

	/// <summary>The active configuration as "Configuration|Platform", e.g. "Debug|Win32"</summary>
	string ActiveConfiguration { get; }

	VSVersionAdapter.IVCProject VCProject { get; }

	void Save();
}
