/*
 * Adds polled receiving to an SSH channel stream. PollingEnabled either stores Session.x1's result
 * in l, or passes l to Session.c and clears it. Each poll through lp.a_2 reads a chunk, raises
 * DataReceived and reports end of file.
 */
using System;
using System.Collections.Generic;
using System.Threading;

public partial class AsyncSshChannelStream : SshChannelStream, lp, y9
{
	private readonly object syncRoot = new object();
	private bool eofReported;

	public bool PollingEnabled
	{
		get { return l != null; }
		set
		{
			lock (syncRoot)
			{
				if (PollingEnabled == value)
					return;

				if (value)
				{
					l = Session.x1(this);
					return;
				}

				Session.c(l);
				l = null;
			}
		}
	}

	void lp.a_2(ref byte[] buffer, ref bool receiveFailed, ref int activity, List<ThreadStart> deferredActions)
	{
		int done = Session.k3(Channel, 0, buffer);
		if (done == -43)
			receiveFailed = true;

		if (done > 0)
			activity = activity + done;

		// A zero-byte read still raises DataReceived, and exceptions from its handlers are
		// swallowed so the poll goes on.
		if (done >= 0 && DataReceived != null)
		{
			try
			{
				DataReceived(this, buffer, 0, done, 0);
			}
			catch (Exception)
			{
			}
		}

		// eofReported is set even when EndOfFile has no subscribers, so EndOfFile fires at most
		// once.
		if (x11.libssh2_channel_eof(Channel) > 0 && !eofReported)
		{
			if (EndOfFile != null)
			{
				if (deferredActions != null)
					deferredActions.Add(new ThreadStart(RaiseEndOfFile));
				else
					EndOfFile(this);
			}

			eofReported = true;
			activity = activity + 1;
		}
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		PollingEnabled = false;
	}

	public event rb DataReceived;

	public event w EndOfFile;

	private void RaiseEndOfFile()
	{
		EndOfFile(this);
	}
}
