using System;

/// <summary>
/// The code chunks of a licence session: one 128-byte chunk for each 15-minute period, which the
/// session's server (SessionServer.exe) downloads from the licence server. The trial checks of
/// the debug engine compare the chunk of the current period with the period.
/// The licence server is not part of this tree and no session runs on this machine, so no chunk
/// exists for any period: like a licence server's answer on a machine that never had a licence,
/// every request is refused.
/// </summary>
public sealed class ChecksumSource
{
	/// <summary>The source of this machine's licence session (there is none)</summary>
	public static readonly ChecksumSource Default = new ChecksumSource();

	ChecksumSource()
	{
	}

	/// <summary>The licence session's code chunk for the given 15-minute period</summary>
	public static byte[] GetTable(int period)
	{
		throw new NotSupportedException(string.Format("No licence session is running: there is no licence code for period {0}.", period));
	}
}
