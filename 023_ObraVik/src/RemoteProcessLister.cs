using System;
using System.Collections.Generic;
using ObraVik;

/// <summary>
/// Lists the processes of a Linux machine for the Attach dialog, over an SSH connection: with ps, or from the
/// machine's process table (/proc) where ps is missing.
/// </summary>
class RemoteProcessLister
{
	/// <summary>title: the process's window title (null: these processes have none)</summary>
	public delegate void ProcessCallback(string commandLine, int processId, string userName, string title);

	readonly LinuxTarget _Connection;

	public RemoteProcessLister(LinuxTarget connection)
	{
		_Connection = connection;
	}

	/// <summary>False when ps cannot be run there</summary>
	public bool TryEnumerateProcesses(ProcessCallback callback)
	{
		List<string> lines = _Connection.GetCommandOutput("ps", "-eo pid=,user=,args=", null, null, 10000, true);
		if (lines == null)
			return false;
		Report(lines, callback);
		return true;
	}

	/// <summary>The processes from /proc: a "pid user command line" line each</summary>
	public void EnumerateProcesses(ProcessCallback callback)
	{
		Report(_Connection.GetCommandOutput("sh", "-c 'for d in /proc/[0-9]*; do echo \"${d#/proc/} $(stat -c %U $d) $(tr \"\\\\0\" \" \" < $d/cmdline)\"; done 2>/dev/null'", null, null, 10000, false), callback);
	}

	static void Report(IEnumerable<string> lines, ProcessCallback callback)
	{
		foreach (string line in lines)
		{
			string[] parts = line.Trim().Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length >= 2 && int.TryParse(parts[0], out int pid))
				callback(parts.Length > 2 ? parts[2] : "", pid, parts[1], null);
		}
	}
}
