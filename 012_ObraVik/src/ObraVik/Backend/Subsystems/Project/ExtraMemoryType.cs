/*
 * Type of an extra memory region: flash, RAM or unknown.
 */
namespace ObraVik.Backend.Subsystems.Project
{
	public enum ExtraMemoryType { Unknown, FLASH, RAM}
}
