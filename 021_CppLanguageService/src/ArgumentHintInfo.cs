using System;

/// <summary>
/// The argument hints of the call around a position (SymbolUtilities.GetArgumentHints): the
/// signatures, each also as an overload (return type, name, parameters, comment, version), the
/// argument the position is in, and the span of the call's arguments (lines and columns counted
/// from 1; a line of 0 means none).
/// </summary>
[Serializable]
public struct ArgumentHintInfo
{
	public string[] Signatures;
	public Overload[] Overloads;
	public int CurrentArgument;
	public int StartLine;
	public int StartColumn;
	public int EndLine;
	public int EndColumn;

	[Serializable]
	public struct Overload
	{
		public string ReturnType;
		public string Name;
		public Parameter[] Parameters;
		public CommentSource Comment;
		public string Version;
	}

	/// <summary>
	/// A parameter: its name and the text shown for it (type and name).
	/// </summary>
	[Serializable]
	public struct Parameter
	{
		public string Display;
		public string Name;
	}
}
