/*
 * Driver commands and the states a driver can report.
 */
namespace ObraVik.Backend
{
	public enum DriverCommand { Load, Unload, Reload }
}

namespace ObraVik.Backend
{
	public enum DriverState { Loaded, Unloaded, LoadedWithoutSymbols, Error }
}
