/*
 * Choice when the program is already running: ask, relaunch or attach.
 */
namespace ObraVikProjectHelpers
{
	public enum AlreadyRunningDecision { Ask, Relaunch, Attach }
}
