/*
 * Holds the identifier of an Android framework that a build references.
 */
namespace ObraVik.Backend.Subsystems.Build
{
	public struct AndroidFrameworkReference
	{
		public string FrameworkID;
	}
}
