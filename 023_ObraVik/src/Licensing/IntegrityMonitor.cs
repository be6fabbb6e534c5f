using System;

/// <summary>
/// Checks, now and then, that the licence data the engine runs on is whole. This tree holds no
/// key to verify licence data against, so no table passes: the check refuses the operation
/// that runs it, as on a machine that never had a licence.
/// </summary>
public static class IntegrityMonitor
{
	public static void Check(ChecksumHost.Table state)
	{
		throw new NotSupportedException("The licence data cannot be verified.");
	}
}

/// <summary>
/// The random source that decides when the occasional licence checks run.
/// </summary>
public static class SharedRandom
{
	public static readonly Random Instance = new Random();
}
