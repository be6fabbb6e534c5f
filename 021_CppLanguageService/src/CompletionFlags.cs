using System;

/// <summary>
/// How the engine is asked for completions (SymbolUtilities.ExecuteCompletion and the calls that
/// format or describe an entry).
/// </summary>
[Flags]
public enum CompletionFlags
{
	Default = 0,
	AllowBroken = 1,
	IgnoreCache = 2,
	RetrieveForDefinition = 4,
	FormatEntry = 8,
	IncludeDeclarations = 16,
}
