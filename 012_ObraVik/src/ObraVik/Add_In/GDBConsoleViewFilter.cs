/*
 * Choices for which GDB traffic the console view shows.
 */
using System.Windows.Forms;

namespace ObraVik.Add_In
{
	public enum GDBConsoleViewFilter
	{
		UserCommandsOnly,
		UserCommandsAndErrors,
		AllCommands,
		RawGDBOutput
	}
}
