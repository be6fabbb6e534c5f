using System;

/// <summary>
/// A range of the file's structure as the engine reports it (FileTracker.Diagnostics.Structure): b,
/// its start as a UTF-8 byte offset; a, its length in bytes.
/// </summary>
[Serializable]
public struct ll
{
	public int a;
	public int b;
}
