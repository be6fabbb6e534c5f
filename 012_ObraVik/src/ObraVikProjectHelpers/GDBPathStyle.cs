using ObraVik;
using ObraVik.Backend.Subsystems;
using BSPEngine;
using ObraVik.Wizard;
using ObraVikExtensibility;
using ObraVik.Wizard.Windows;
using ZalmeZa.Commands;
using System.Windows.Forms;
using ZalmeZa;
using GalleRio;

namespace ObraVikProjectHelpers
{
	/// <summary>
	/// Defines how ObraVik should remap Windows paths to style used by a specific GDB instance
	/// </summary>
	public enum GDBPathStyle
	{
		/// <summary>
		/// RemoteUnix is 0 and carries neither flag bit.
		/// </summary>
		RemoteUnix,
		/// <summary>
		/// The Cygwin styles follow as 0x1001 to 0x1003, so a test on the 0x1000 bit matches every
		/// Cygwin style.
		/// </summary>
		flgCygwin = 0x1000,
		CygwinUnixSlash,
		CygwinWindowsSlash,
		CygwinCygdrive,
		/// <summary>
		/// The MinGW styles follow as 0x2001 to 0x2003, so a test on the 0x2000 bit matches every
		/// MinGW style.
		/// </summary>
		flgMinGW = 0x2000,
		MinGWUnixSlash,
		MinGWWindowsSlash,
		MinGWSingleLetterFolder,
		/// <summary>
		/// Win10LXSS is 0x2004 and so also carries the MinGW flag bit.
		/// </summary>
		Win10LXSS,
		/// <summary>
		/// Passes only the bare file name; 0x4000 carries neither flag bit.
		/// </summary>
		AsIs = 0x4000,
	}
}
