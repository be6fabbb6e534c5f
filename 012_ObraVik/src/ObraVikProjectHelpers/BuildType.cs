using ObraVik;
using ObraVik.Backend.Subsystems;
using System.Security;
using GalleRio.BSPEngine;
using ObraVik.Wizard.Linux;
using ObraVik.Wizard;
using ObraVikExtensibility.Projects.SolutionTree;
using GalleRio;
using ObraVik.Steps;
using GalleRio.IntelliSense;
using ZalmeZa.Commands;

namespace ObraVikProjectHelpers
{
	/// <summary>
	/// Selects where and how the project is built.
	/// </summary>
	public enum BuildType { LocalWin32, RemoteUnix, RemoteKEXT, Android, FullCustom }
}
