using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

/// <summary>
/// Serves the named pipe a test host connects to (its name is in the host's
/// OBRAVIK_TEST_REPORTING_PIPE_ID) and hands the connection to the callback, on a thread of its
/// own.
/// </summary>
public class GdbCommandRunner : IDisposable
{
	public delegate void ReadCallback(OutputReader reader);

	readonly NamedPipeServerStream m_server;
	readonly ReadCallback m_callback;
	volatile bool m_connected, m_disposed;

	/// <summary>Whether the peer's data carries checksums; test hosts (the only peers of this pipe) send none</summary>
	public bool DoCRC { get; set; }

	public GdbCommandRunner(string pipeID, ReadCallback callback)
	{
		m_callback = callback;
		m_server = new NamedPipeServerStream(pipeID, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
		new Thread(WaitForHost) { IsBackground = true, Name = "Test host pipe" }.Start();
	}

	void WaitForHost()
	{
		try
		{
			m_server.WaitForConnection();
		}
		catch (Exception) when (m_disposed)
		{
			return;
		}
		catch (IOException)
		{
			return;
		}
		m_connected = true;
		m_callback(new OutputReader(m_server));
	}

	/// <summary>Stops waiting for the host; a connection the callback got stays open</summary>
	public void Dispose()
	{
		m_disposed = true;
		if (!m_connected)
			m_server.Dispose();
	}
}

/// <summary>The connection to a test host: its request, then the reports the session writes back</summary>
public class OutputReader : IDisposable
{
	readonly Stream m_stream;

	internal OutputReader(Stream stream)
	{
		m_stream = stream;
	}

	/// <summary>Reads up to count bytes; 0 once the host has closed its end</summary>
	public uint Read(byte[] buffer, int count) => (uint)m_stream.Read(buffer, 0, count);

	public void Write(byte[] data, int length)
	{
		m_stream.Write(data, 0, length);
		m_stream.Flush();
	}

	public void Dispose() => m_stream.Dispose();
}

/// <summary>What a test host asked for: the settings file of the program to debug, and the tests to run</summary>
public class EngineResult
{
	public readonly OutputReader Reader;
	public readonly string FileName;
	public readonly string[] Details;

	public EngineResult(OutputReader reader, string fileName, string[] details)
	{
		Reader = reader;
		FileName = fileName;
		Details = details;
	}
}
