using System;

/// <summary>
/// The argument hints of the call around a position (SymbolUtilities.GetArgumentHints): the
/// signatures, the argument the position is in, and the span of the call's arguments (lines and
/// columns; a line of 0 means none).
/// </summary>
[Serializable]
public struct ArgumentHintInfo
{
	public string[] Signatures;
	public int CurrentArgument;
	public int StartLine;
	public int StartColumn;
	public int EndLine;
	public int EndColumn;
}
