using System;
using ObraVik.Backend.TeamSettings;

namespace ObraVikHost
{
    /// <summary>
    /// What Visual Studio provides to the package, for ObraVik.exe started from the command line: the team settings
    /// engine and the output window, which is the console here.
    /// </summary>
    public class CommandLineHost
    {
        public virtual TeamSettingsEngine TeamSettingsEngine { get; } = new TeamSettingsEngine(false);

        public virtual void WriteLine(string line)
        {
            Console.WriteLine(line);
        }

        public virtual void ReportError(string message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
