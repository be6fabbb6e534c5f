using ObraVik;
using System.Xml.Serialization;
using ObraVik.Wizard;
using BSPEngine;
using GalleRio;

namespace ObraVikProjectHelpers
{
	/// <summary>
	/// Defines the method of forwarding the X11 client connections (for X11 forwarding) in GDB mode
	/// </summary>
	public enum X11Mode { Local, Remote, Disabled }
}
