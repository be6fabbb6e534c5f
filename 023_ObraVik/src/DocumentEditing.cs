/// <summary>
/// An open text document as the backend edits it (IBackendServices.OpenFile).
/// </summary>
public interface IDocumentEditor
{
	string GetText();

	/// <summary>Replaces the text of a 0-based line</summary>
	void ReplaceLine(int line, string text);
}

/// <summary>
/// Result of closing an open document (IBackendServices.CloseDocument).
/// </summary>
public enum DocumentCloseResult
{
	Success,
	Failed,
	DocumentNotFound
}

/// <summary>
/// A solution configuration that can be deleted (IGeneratedProject.GetSolutionConfiguration).
/// </summary>
public interface IDeletableConfiguration
{
	void Delete();
}

/// <summary>
/// The output panes the add-in creates in the Output window (each only when its option is on).
/// </summary>
public enum OutputPaneKind
{
	Launcher,
	Program,
	CustomActions
}
