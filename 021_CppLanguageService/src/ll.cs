using System;

/// <summary>
/// A block the preprocessor skipped (an inactive #if ... #endif) as the engine reports it
/// (FileTracker.Diagnostics.Structure): b, its start as a UTF-8 byte offset; a, its length in
/// bytes. DiagnosticsFile keeps the lines inside it as a run (IsOffsetInRun).
/// </summary>
[Serializable]
public struct ll
{
	public int a;
	public int b;
}
