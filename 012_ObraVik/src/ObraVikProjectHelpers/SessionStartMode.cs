/*
 * How a debug session starts: with run, with continue, with no auto start, or by attaching to a
 * PID.
 */
using ObraVik;
using ObraVikProjectHelpers;
using System.Windows.Forms;
using ZalmeZa.Commands;
using GalleRio;

namespace ObraVikProjectHelpers
{
	public enum SessionStartMode { UsingRun, UsingContinue, NoAutoStart, AttachToPID}
}
