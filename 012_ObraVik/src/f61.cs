using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

/// <summary>
/// An SSH session of libssh2 (x11) as its channel streams use it. libssh2 lets one thread at a time use a session, so
/// every call on the session or its channels runs under the session's lock. The session does not block: a read or write
/// that would wait gives the lock up and tries again shortly, and the poll thread reads the channels registered with it
/// (lp) in turns, waiting a little when none had anything to read.
/// </summary>
public class f61
{
	public delegate T n2<T>();

	const int RetryDelay = 5;
	const int PollDelay = 20;

	readonly IntPtr m_Session;
	readonly object m_Lock = new object();
	readonly List<lp> m_Pollers = new List<lp>();
	Thread m_PollThread;

	/// <param name="session">a connected and authenticated libssh2 session (LIBSSH2_SESSION*)</param>
	public f61(IntPtr session)
	{
		m_Session = session;
		lock (m_Lock)
			x11.libssh2_session_set_blocking(session, 0);
	}

	/// <summary>
	/// Runs a libssh2 call under the session's lock, again while it would block; libssh2's answer.
	/// </summary>
	public int x(n2<int> call)
	{
		for (; ; )
		{
			int result;
			lock (m_Lock)
				result = call();
			if (result != x11.WouldBlock)
				return result;
			Thread.Sleep(RetryDelay);
		}
	}

	/// <summary>
	/// Reads what the channel has, waiting until it has something: the bytes read, 0 at its end, or libssh2's error.
	/// </summary>
	public int z3(IntPtr channel, int streamId, byte[] buffer, int offset, int count)
	{
		return x(() => Read(channel, streamId, buffer, offset, count));
	}

	/// <summary>
	/// Reads what the channel has into the buffer without waiting: libssh2's answer (x11.WouldBlock when nothing came).
	/// </summary>
	public int k3(IntPtr channel, int streamId, byte[] buffer)
	{
		lock (m_Lock)
			return Read(channel, streamId, buffer, 0, buffer.Length);
	}

	/// <summary>
	/// Writes all the bytes to the channel.
	/// </summary>
	public void f3(IntPtr channel, int streamId, byte[] buffer, int offset, int count)
	{
		while (count > 0)
		{
			int done = x(() => Write(channel, streamId, buffer, offset, count));
			if (done < 0)
				throw new IOException("Failed to write to the SSH channel (libssh2 error " + done + ")");
			offset += done;
			count -= done;
		}
	}

	/// <summary>
	/// Frees the channel; the handle is cleared.
	/// </summary>
	public void g4(ref IntPtr channel)
	{
		IntPtr handle = channel;
		x(() => x11.libssh2_channel_free(handle));
		channel = IntPtr.Zero;
	}

	/// <summary>
	/// Polls the channel of the poller from now on, on the session's poll thread; the registration that c ends.
	/// </summary>
	public lp x1(lp poller)
	{
		lock (m_Pollers)
		{
			m_Pollers.Add(poller);
			if (m_PollThread == null)
			{
				m_PollThread = new Thread(PollChannels) { IsBackground = true, Name = "SSH channel poll" };
				m_PollThread.Start();
			}
		}
		return poller;
	}

	public void c(lp registration)
	{
		lock (m_Pollers)
			m_Pollers.Remove(registration);
	}

	/// <summary>
	/// Each poller reads its channel under the session's lock; what they defer (their end-of-file events) runs after the
	/// round. The thread ends when no poller is left, or when a receive failed (the connection is gone).
	/// </summary>
	void PollChannels()
	{
		byte[] buffer = new byte[65536];
		for (; ; )
		{
			lp[] pollers;
			lock (m_Pollers)
			{
				if (m_Pollers.Count == 0)
				{
					m_PollThread = null;
					return;
				}
				pollers = m_Pollers.ToArray();
			}

			bool receiveFailed = false;
			int activity = 0;
			var deferredActions = new List<ThreadStart>();
			lock (m_Lock)
				foreach (lp poller in pollers)
					poller.a_2(ref buffer, ref receiveFailed, ref activity, deferredActions);
			foreach (ThreadStart action in deferredActions)
				action();

			if (receiveFailed)
			{
				lock (m_Pollers)
				{
					m_Pollers.Clear();
					m_PollThread = null;
				}
				return;
			}
			if (activity == 0)
				Thread.Sleep(PollDelay);
		}
	}

	static unsafe int Read(IntPtr channel, int streamId, byte[] buffer, int offset, int count)
	{
		fixed (byte* data = buffer)
			return (int)x11.libssh2_channel_read_ex(channel, streamId, data + offset, (UIntPtr)count).ToInt64();
	}

	static unsafe int Write(IntPtr channel, int streamId, byte[] buffer, int offset, int count)
	{
		fixed (byte* data = buffer)
			return (int)x11.libssh2_channel_write_ex(channel, streamId, data + offset, (UIntPtr)count).ToInt64();
	}
}
