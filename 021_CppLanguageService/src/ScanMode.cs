using System;

/// <summary>
/// How the symbols at a position are looked up.
/// </summary>
[Flags]
public enum ScanMode
{
	None = 0,
	Default = None,
	Exact = 1,
	Fallback = 2,
	Full = 4,
	Global = 8,
	Navigation = 16,
	HideExpandedMacros = 32,
	IncludeMacros = 64,
}
