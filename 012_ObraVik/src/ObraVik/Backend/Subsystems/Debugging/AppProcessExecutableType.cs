/*
 * Bitness choice for the app process executable, or auto-detection.
 */
using ObraVik;
using ObraVikExtensibility;
using System.Windows.Forms;

namespace ObraVik.Backend.Subsystems.Debugging
{
	public enum AppProcessExecutableType { AutoDetect, Default, Explicit32Bit, Explicit64Bit }
}
