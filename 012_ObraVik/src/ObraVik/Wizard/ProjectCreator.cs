using System.Collections.Generic;

/// <summary>
/// What a new-project wizard needs from the solution it adds projects to (the package's SolutionWizardBase in
/// Visual Studio): creating a project, adding an existing project file, and solution configurations.
/// </summary>
public interface IProjectWizardHost
{
    void AddSolutionConfiguration(string configurationName, Dictionary<string, bool> shouldBuild);
    VSVersionAdapter.IVCProject AddExistingProject(string projectFile);
    IGeneratedProject CreateProject(string location, string name);
    void RebuildSolutionWithConfigurations(string platform, IEnumerable<string> extraConfigurations, params IGeneratedProject[] projects);
}

/// <summary>
/// A new-project wizard: it asks the user what to create, then creates the project in the folder, with its
/// files, and returns it (null when nothing was created). Cancelling throws OperationCanceledException.
/// </summary>
public abstract class ProjectCreator
{
    public abstract VSVersionAdapter.IVCProject AddProject(IProjectWizardHost host, string path, string name);
}
