/*
 * Runs the program on a single-threaded apartment thread by passing the command-line arguments to
 * EntryPoint.Main.
 */
using System;

namespace ObraVik
{
    class Program
    {
        [System.STAThreadAttribute()]
        static void Main(string[] args)
        {
            EntryPoint.Main(args);
        }
        class TestHost : ObraVikHost.CommandLineHost
        {
            /// <summary>
            /// Created once, with the argument true, when the host is constructed, and the same
            /// instance is returned on every read.
            /// </summary>
            public override ObraVik.Backend.TeamSettings.TeamSettingsEngine TeamSettingsEngine { get; } = new ObraVik.Backend.TeamSettings.TeamSettingsEngine(true);
        }
    }
}
