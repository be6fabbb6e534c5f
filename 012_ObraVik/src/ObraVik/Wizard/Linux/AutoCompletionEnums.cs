/*
 * Settings for importing an existing Linux project: how sources are pulled in, the build and clean
 * commands, the main executable with its arguments and working directory, and CMake settings.
 */
using GalleRio.IntelliSense;
using System.Xml.Serialization;

namespace ObraVik.Wizard.Linux
{
	public enum SourceImportMode { ImportWithSubdirs, ImportPlain, DoNotImport }

	public struct LinuxImportedProjectSettings
	{
		public SourceImportMode SourceMode;

		public ZalmeZa.Commands.CommandLineAction BuildCommand, CleanCommand;
		public string MainExecutable_RelativeToBuild;
		public string MainExecutableArgs;
		public string DebugWorkingDir_Encoded;
		public CMakeSettings CMake;
	}
}
