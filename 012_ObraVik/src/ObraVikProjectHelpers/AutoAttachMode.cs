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
	/// AttachByName and AttachByPID say how the target process is identified.
	/// </summary>
	public enum AutoAttachMode { NoAutoAttach, AttachByName, AttachByPID }
}
