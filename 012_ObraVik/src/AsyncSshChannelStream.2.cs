using System;

/// <summary>
/// The rest of AsyncSshChannelStream: its constructor, and its registration with the session's poll thread while it
/// is polled.
/// </summary>
public partial class AsyncSshChannelStream
{
	private lp l;

	public AsyncSshChannelStream(f61 session, IntPtr channel, bool isReadStream, long length)
		: base(session, channel, isReadStream, length)
	{
	}
}
