/*
 * Action on exit: none, kill the app, disconnect, or detach.
 */
using ObraVik;
using ObraVikProjectHelpers;
using System.Windows.Forms;
using ZalmeZa.Commands;
using GalleRio;

namespace ObraVikProjectHelpers
{
	public enum ExitAction { None, KillApp, Disconnect, Detach }
}
