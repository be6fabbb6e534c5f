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
	/// What happens to the debugged program when the session ends.
	/// </summary>
	public enum ExitAction { None, KillApp, Disconnect, Detach }
}
