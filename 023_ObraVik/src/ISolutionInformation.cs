/// <summary>
/// The projects of the open solution, looked up by their project GUID.
/// </summary>
public interface ISolutionInformation
{
	string GetStartupProjectGuid();

	/// <summary>The project with the given GUID, or null</summary>
	IGeneratedProject GetProjectInformation(string projectGuid);
}
