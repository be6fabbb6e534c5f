/*
 * Whether to auto-attach, and if so by process name or by PID.
 */
using ObraVik;
using ObraVikProjectHelpers;
using System.Windows.Forms;
using ZalmeZa.Commands;
using GalleRio;

namespace ObraVikProjectHelpers
{
	public enum AutoAttachMode { NoAutoAttach, AttachByName, AttachByPID }
}
