using System.Collections.Generic;
using System.Threading;

/// <summary>
/// A channel that the SSH session's poll thread reads (f61.x1): each round it reads what has come, tells its listeners,
/// adds what it read to activity, sets receiveFailed when the connection failed, and adds to deferredActions what is to
/// run after the round.
/// </summary>
public interface lp
{
	void a_2(ref byte[] buffer, ref bool receiveFailed, ref int activity, List<ThreadStart> deferredActions);
}

/// <summary>
/// An SSH channel whose data arrives by events while it is polled.
/// </summary>
public interface y9
{
	bool PollingEnabled { get; set; }
	event rb DataReceived;
	event w EndOfFile;
}

/// <summary>count bytes from offset of data came on the channel's stream streamId.</summary>
public delegate void rb(y9 sender, byte[] data, int offset, int count, int streamId);

/// <summary>The channel's remote end has sent all it will send.</summary>
public delegate void w(y9 sender);
