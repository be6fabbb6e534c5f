using System;

/// <summary>
/// Which occurrences of a symbol a lookup gives.
/// </summary>
[Flags]
public enum ScanOptions
{
	None = 0,
	Definition = 1,
	References = 2,
	Default = Definition | References,
}
