/// <summary>
/// Chooses the documents, by full path, that an operation over open documents applies to.
/// </summary>
public delegate bool FilePredicate(string path);

/// <summary>
/// Run for each document, by full path, that a FilePredicate chose.
/// </summary>
public delegate void FileAction(string path);
