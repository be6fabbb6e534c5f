using System;

/// <summary>
/// One item the engine reports at a place in a parsed file (FileTracker.Diagnostics.Errors): a, its
/// UTF-8 byte offset; b, its kind. DiagnosticsFile keeps one per position, chosen by the kind's
/// priority.
/// </summary>
[Serializable]
public struct cl1
{
	public int a;
	public int b;
}
