/*
 * How the debugger breaks into a running inferior, with Default listed first.
 */
using ObraVik;
using ObraVikProjectHelpers;
using System.Windows.Forms;
using ZalmeZa.Commands;
using GalleRio;

namespace ObraVikProjectHelpers
{
	public enum InferiorBreakMode { Default, Interrupt, Win32, CtrlC, Custom }
}
