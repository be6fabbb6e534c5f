/*
 * Wraps a libssh2 channel as a forward-only Stream that the constructor makes either read-only or
 * write-only, with a length the caller supplies. Reads and writes go through the session and
 * advance position with Interlocked.Add, while Position and seeking throw. Closing queues the
 * native close on the session and then passes the handle to Session.g4.
 */
using System;
using System.IO;
using System.Threading;

public class SshChannelStream : Stream
{
	protected f61 Session;
	protected IntPtr Channel;
	private bool isReadStream;
	private long length;
	private long position;
	private bool closeQueued;

	public SshChannelStream(f61 session, IntPtr channel, bool isReadStream, long length)
	{
		Session = session;
		Channel = channel;
		this.isReadStream = isReadStream;
		this.length = length;
	}

	public override bool CanRead
	{
		get { return isReadStream; }
	}

	public override bool CanSeek
	{
		get { return false; }
	}

	public override bool CanWrite
	{
		get { return !isReadStream; }
	}

	public override void Flush()
	{
	}

	public override long Length
	{
		get { return length; }
	}

	public override long Position
	{
		get { throw new NotSupportedException(); }
		set { throw new NotSupportedException(); }
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		throw new NotSupportedException();
	}

	public override void SetLength(long value)
	{
		throw new NotSupportedException();
	}

	public bool ReturnAfterFirstChunk { get; set; }

	/// <summary>
	/// Reads stop at the length. With length 100, position 90 and count 32, count becomes 10 and
	/// the loop calls Session.z3 until 10 bytes arrive. A non-positive result, or any chunk when
	/// ReturnAfterFirstChunk is set, ends the loop: bytes already gathered are returned, otherwise
	/// that result itself is.
	/// </summary>
	public override int Read(byte[] buffer, int offset, int count)
	{
		if (!isReadStream)
			throw new NotSupportedException();

		if (count > length - position)
			count = (int)(length - position);

		int total = 0;
		while (total < count)
		{
			int done = Session.z3(Channel, 0, buffer, offset + total, count - total);
			if (done > 0)
				Interlocked.Add(ref position, done);

			if (done <= 0 || ReturnAfterFirstChunk)
			{
				if (total != 0)
					break;
				return done;
			}

			total += done;
		}
		return total;
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		if (isReadStream)
			throw new NotSupportedException();

		Session.f3(Channel, 0, buffer, offset, count);
		Interlocked.Add(ref position, count);
	}

	/// <summary>
	/// Close reaches this method twice, directly and through Dispose via Stream.Close, so
	/// closeQueued keeps the native close from being queued more than once.
	/// </summary>
	private void CloseChannel()
	{
		if (!closeQueued)
		{
			closeQueued = true;
			Session.x(new f61.n2<int>(CloseNativeChannel));
		}

		if (Channel != IntPtr.Zero)
			Session.g4(ref Channel);
	}

	public override void Close()
	{
		base.Close();
		CloseChannel();
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		CloseChannel();
	}

	private int CloseNativeChannel()
	{
		return x11.libssh2_channel_close(Channel);
	}
}
