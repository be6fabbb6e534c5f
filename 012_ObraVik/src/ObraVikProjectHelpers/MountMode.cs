/*
 * How a directory is shared or mounted between Windows and Unix.
 */
using ObraVikExpressions;
using ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch;
using ObraVik.AutoTests;
using ObraVik.Backend;

namespace ObraVikProjectHelpers
{
	public enum MountMode { SharedWindowsDirectory, SharedUnixDirectory, UserProvidedMount }
}
