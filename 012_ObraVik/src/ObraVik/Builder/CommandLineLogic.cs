using System;
using ObraVik.MSBuild;
using ObraVikExtensibility;

namespace ObraVik.Builder
{
	/// <summary>
	/// The builder's command line: runs one build action (a BuildMode name) of the project that a .vgdbsettings file
	/// describes and prints every output line through the host.
	/// </summary>
	public class CommandLineLogic : IBuildCallbacks
	{
		readonly ObraVikHost.CommandLineHost _Host;

		public CommandLineLogic(ObraVikHost.CommandLineHost host)
		{
			_Host = host;
		}

		void PrintUsage()
		{
			_Host.ReportError("Usage: ObraVik.exe <action> <settings file> [<generated makefile> [<target path>]]");
			_Host.ReportError("Actions: " + string.Join(", ", Enum.GetNames(typeof(BuildMode))));
		}

		/// <summary>
		/// Returns 0 when the action succeeded, 1 for bad arguments (after printing the usage) and 2 when the action
		/// failed.
		/// </summary>
		public int Run(string[] args)
		{
			if (args == null || args.Length < 2 || args.Length > 4 || !Enum.TryParse(args[0], true, out BuildMode mode) || !Enum.IsDefined(typeof(BuildMode), mode))
			{
				PrintUsage();
				return 1;
			}

			try
			{
				BuildHelper.LaunchBuildAction(mode.ToString(), args[1], args.Length > 2 ? args[2] : null, args.Length > 3 ? args[3] : null, null, this, false);
				return 0;
			}
			catch (Exception ex)
			{
				_Host.ReportError(ex.Message);
				return 2;
			}
		}

		public void LineReceived(string line)
		{
			_Host.WriteLine(line);
		}
	}
}
