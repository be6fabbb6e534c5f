using System;
using ObraVik.Builder;

namespace ObraVik
{
    /// <summary>
    /// The start of ObraVik.exe run as a program (Program.Main): the builder's command line.
    /// </summary>
    public static class EntryPoint
    {
        /// <summary>
        /// Runs the command line with a console host, or hands it to Visual Studio's inline builder when the environment
        /// names one; the result is also the process exit code.
        /// </summary>
        public static int Main(string[] args)
        {
            int exitCode = InlineBuilder.ForwardBuild(args) ?? new CommandLineLogic(new ObraVikHost.CommandLineHost()).Run(args);
            Environment.ExitCode = exitCode;
            return exitCode;
        }
    }
}
