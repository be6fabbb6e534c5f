/*
 * Where and how a project builds: local Win32, remote Unix, remote KEXT, Android, or fully custom.
 */
using ObraVik;
using ObraVik.Backend.Subsystems;
using System.Security;
using ObraVik.Wizard;
using GalleRio;
using GalleRio.IntelliSense;
using ZalmeZa.Commands;

namespace ObraVikProjectHelpers
{
	public enum BuildType { LocalWin32, RemoteUnix, RemoteKEXT, Android, FullCustom }
}
