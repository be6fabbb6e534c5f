using System;

/// <summary>
/// What the engine knows about a completion entry beyond its kind.
/// </summary>
[Flags]
public enum CompletionItemFlags
{
	None = 0,
	Keyword = 0x1,
	NotKeyword = 0x2,
	/// <summary>A keyword followed by a name (such as "struct", "class", "enum").</summary>
	VarNextWord = 0x4,
	Snippet = 0x8,
	IsMacro = 0x10,
	/// <summary>The entry has the type the context expects.</summary>
	MatchingType = 0x20,
	/// <summary>The entry's type converts to the type the context expects.</summary>
	Castable = 0x40,
}
