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
	/// AttachToPID attaches to an existing process and does not launch one.
	/// </summary>
	public enum SessionStartMode { UsingRun, UsingContinue, NoAutoStart, AttachToPID}
}
