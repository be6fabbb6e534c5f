using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// Lists the processes of this machine for the Attach dialog, as the system's process table
/// (/proc) describes them.
/// </summary>
public class ProcessEnumerator
{
	/// <summary>A process: its program, command line, owner and state</summary>
	public class ProcessEntry
	{
		readonly int m_processId, m_sessionId;
		readonly string m_executablePath;
		public readonly bool Is64Bit, IsSuspended;
		public readonly string UserName, Title;

		internal ProcessEntry(int processId, string executablePath, string commandLine, string userName, int sessionId, bool is64Bit, bool suspended)
		{
			m_processId = processId;
			m_executablePath = executablePath;
			Title = commandLine;
			UserName = userName;
			m_sessionId = sessionId;
			Is64Bit = is64Bit;
			IsSuspended = suspended;
		}

		public int GetProcessId() => m_processId;
		public string GetExecutablePath() => m_executablePath;
		public int GetSessionId() => m_sessionId;
	}

	/// <summary>The processes whose program can be read (others' processes without the right to read them are left out)</summary>
	public List<ProcessEntry> GetProcesses()
	{
		var users = ReadUserNames();
		var result = new List<ProcessEntry>();
		foreach (var directory in Directory.GetDirectories("/proc"))
		{
			int pid;
			if (!int.TryParse(Path.GetFileName(directory), out pid))
				continue;
			try
			{
				var entry = ReadProcess(directory, pid, users);
				if (entry != null)
					result.Add(entry);
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				// The process ended while it was read, or belongs to another user.
			}
		}
		return result;
	}

	static ProcessEntry ReadProcess(string directory, int pid, Dictionary<string, string> users)
	{
		string exe = ReadLink(Path.Combine(directory, "exe"));
		if (exe == null)
			return null;
		string commandLine = File.ReadAllText(Path.Combine(directory, "cmdline")).Replace('\0', ' ').Trim();

		// stat: "pid (comm) state ppid pgrp session ..."; comm may hold spaces and parentheses.
		string stat = File.ReadAllText(Path.Combine(directory, "stat"));
		string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
		bool stopped = fields[0] == "T" || fields[0] == "t";
		int session;
		int.TryParse(fields[3], out session);

		string uid = null;
		foreach (var line in File.ReadAllLines(Path.Combine(directory, "status")))
			if (line.StartsWith("Uid:"))
				uid = line.Substring(4).Trim().Split('\t', ' ')[0];
		string user;
		if (uid == null || !users.TryGetValue(uid, out user))
			user = uid;

		return new ProcessEntry(pid, exe, commandLine.Length > 0 ? commandLine : exe, user, session, IsElf64(exe), stopped);
	}

	static string ReadLink(string path)
	{
		var buffer = new byte[4096];
		int length = readlink(path, buffer, buffer.Length);
		return length <= 0 ? null : Encoding.UTF8.GetString(buffer, 0, length);
	}

	[System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
	static extern int readlink(string path, byte[] buffer, int size);

	/// <summary>Whether a program is a 64-bit ELF file (byte 4 of its header is 2)</summary>
	static bool IsElf64(string path)
	{
		try
		{
			using (var file = File.OpenRead(path))
			{
				var header = new byte[5];
				return file.Read(header, 0, 5) == 5 && header[0] == 0x7f && header[1] == 'E' && header[4] == 2;
			}
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
		{
			return IntPtr.Size == 8;
		}
	}

	static Dictionary<string, string> ReadUserNames()
	{
		var users = new Dictionary<string, string>();
		try
		{
			foreach (var line in File.ReadAllLines("/etc/passwd"))
			{
				var fields = line.Split(':');
				if (fields.Length > 2)
					users[fields[2]] = fields[0];
			}
		}
		catch (IOException)
		{
		}
		return users;
	}
}
