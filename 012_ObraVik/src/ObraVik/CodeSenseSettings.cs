/*
 * Per-project code sense settings: an Enabled TriState, C and C++ flags, an external source file
 * list, and extra engine settings.
 */
using System.Management;
using ObraVikExpressions;
using BSPEngine;

namespace ObraVik
{
	public struct CodeSenseSettings
	{
		public ObraVik.Backend.Subsystems.TriState Enabled;

		public string CFLAGS;
		public string CXXFLAGS;
		public string ExternalSourceFileList;

		public GalleRio.CppEngine.PerProjectCodeSenseSettings ExtraSettings;
	}
}
