using System.Collections.Generic;
using ObraVik.Add_In;

/// <summary>The logs of a session that a failure report shows: the gdb conversation, and the outputs of the gdb server and of the program</summary>
public class DebugLogContext
{
	public List<GDBConsoleTextBox.GDBLine> CommandLog;
	public string GdbServerOutput, ProgramOutput;
}
