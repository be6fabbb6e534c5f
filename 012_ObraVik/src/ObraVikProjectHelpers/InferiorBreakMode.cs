using ObraVik;
using GalleRio.BSPEngine;
using ObraVikProjectHelpers;
using ZalmeZa.Imports;
using System.Windows.Forms;
using GalleRio.STLink;
using ZalmeZa.Commands;
using GalleRio;

namespace ObraVikProjectHelpers
{
	/// <summary>
	/// How GDB breaks into a running program.
	/// </summary>
	public enum InferiorBreakMode { Default, Interrupt, Win32, CtrlC, Custom }
}
