using System;

/// <summary>
/// One coloured token of a line. Start and End are columns in the line, End inclusive.
/// </summary>
public struct TokenSpan
{
	public int Start;
	public int End;
	/// <summary>
	/// The scanner's own token kind.
	/// </summary>
	public int State;
	public ColorType Color;
	/// <summary>
	/// Index of the language's colour item, counting from 1; 0 is plain text.
	/// </summary>
	public uint TokenType;
	public ColorCategory Flags;
}

/// <summary>
/// Kind of a token, as the editor sees it; the values are those of the editor's token types.
/// </summary>
public enum ColorType
{
	Unknown = 0,
	Text = 1,
	Keyword = 2,
	Identifier = 3,
	String = 4,
	Literal = 5,
	Operator = 6,
	Delimiter = 7,
	WhiteSpace = 8,
	LineComment = 9,
	Comment = 10
}

/// <summary>
/// What a token sets off in the editor; the values are those of the editor's token triggers where
/// there is one.
/// </summary>
[Flags]
public enum ColorCategory
{
	None = 0,
	/// <summary>
	/// Typing the token opens the completion list.
	/// </summary>
	TriggerCompletion = 1,
	/// <summary>
	/// The token is a bracket that takes part in brace matching.
	/// </summary>
	Brace = 2,
	OpenBracket = 16,
	ParameterSeparator = 32,
	CloseBracket = 64,
	Parameter = 128,
	/// <summary>
	/// OpenBracket, ParameterSeparator, CloseBracket and Parameter together: any of them shows the
	/// method tip.
	/// </summary>
	MethodTip = 240,
	/// <summary>
	/// The token ends a word, for the completion list.
	/// </summary>
	WordBoundary = 256
}
