using System;

/// <summary>
/// The engine's state as MemoryMonitor.c reports it (MemoryMonitor.a unpacks it on the client):
/// the process the engine runs in and the projects it holds, with the source files of each.
/// </summary>
[Serializable]
public struct eg
{
	public int ProcessId;
	public string[] Projects;
	public int[] SourceFileCounts;
}
