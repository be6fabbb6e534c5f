/*
 * Three-valued flag in which Unknown, the first member, is the default value.
 */
namespace ObraVik.Backend.Subsystems
{
	public enum TriState { Unknown, False, True}
}
