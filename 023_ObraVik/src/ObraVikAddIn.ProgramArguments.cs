using ObraVik;
using ObraVik.Backend.Subsystems;
using ObraVikProjectHelpers;

internal partial class ObraVikAddIn
{
	/// <summary>
	/// The program-arguments combo works on the arguments the startup project's debug settings start its
	/// main executable with; it has them only when gdb launches a new instance of the program.
	/// </summary>
	private partial class ProgramArguments
	{
		static GDBLaunchParametersNewInstanceBase GetMainExeLaunch(ObraVikProjectSettings2 settings)
		{
			return (settings?.Debug as DirectDebugSubsystemSettingsBase)?.LaunchGDBSettings as GDBLaunchParametersNewInstanceBase;
		}

		static bool TryExtractMainExeArgs(ObraVikProjectSettings2 settings, out string args)
		{
			GDBLaunchParametersNewInstanceBase launch = GetMainExeLaunch(settings);
			args = launch?.ProgramArguments ?? "";
			return launch != null;
		}

		static bool TryReplaceMainExeArgs(ObraVikProjectSettings2 settings, string args)
		{
			GDBLaunchParametersNewInstanceBase launch = GetMainExeLaunch(settings);
			if (launch == null)
				return false;
			launch.ProgramArguments = args;
			return true;
		}
	}
}
