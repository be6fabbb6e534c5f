using System;

/// <summary>
/// The modifiers a create-from-use stub may carry: those the dialog allows for the new member, and
/// those chosen for the function it writes. ForceStatic keeps static on offer even when the stub
/// goes into the class the use was found in.
/// </summary>
[Flags]
public enum StubModifiers
{
	Default = 0,
	Static = 1,
	Const = 2,
	Virtual = 4,
	ForceStatic = 8,
}
