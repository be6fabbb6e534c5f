using System;

/// <summary>
/// Handle of a translation unit held by a project's engine (SymbolUtilities). The default value is
/// "no unit". A unit made again for the same file gets a new handle.
/// </summary>
[Serializable]
public struct SourceFile
{
	private readonly string _Path;
	private readonly int _Id;
	public readonly string ProjectFilePath;

	internal SourceFile(string path, string projectFilePath, int id)
	{
		_Path = path;
		ProjectFilePath = projectFilePath;
		_Id = id;
	}

	public bool IsValid()
	{
		return _Path != null;
	}

	/// <summary>
	/// The name of the project the unit belongs to; shortName leaves out its directory and
	/// extension.
	/// </summary>
	public string Name(bool shortName)
	{
		if (!shortName || ProjectFilePath == null)
			return ProjectFilePath;
		return System.IO.Path.GetFileNameWithoutExtension(ProjectFilePath);
	}

	public override string ToString()
	{
		return _Path;
	}
}
