/*
 * Icon indices for custom actions; None is zero and the others count up from one.
 */
using GalleRio.IntelliSense;

namespace ObraVikProjectHelpers
{
	public enum CustomActionIconIndex
	{
		None = 0,
		CommandLine,
		UpFile,
		UpDir,
		DownFile,
		DownDir,
		UpDownFile,
		UpDownDir,
		Properties
	}
}
