/*
 * Creates a BuildHelper from the settings file, forwards every line it emits to the MSBuild log at
 * high importance, and asks it to report utilisation for TargetPath through OutputCPUUtilization.
 * The handler is attached before that call so every line from it is logged. Any exception becomes
 * a logged error and the task fails.
 */
using System;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using ObraVik.MSBuild;
using Dravidor.Build.Tasks;

namespace Dravidor.build.tasks.shared
{
    public class OutputMemoryUtilization : Task
    {
        [Required]
        public string TargetPath { get; set; }

        [Required]
        public string ObraVikSettingsFile { get; set; }

        public override bool Execute()
        {
            try
            {
                using (BuildHelper h = new BuildHelper(ObraVikSettingsFile))
                {
                    h.OutputReceived += line => Log.LogMessage(MessageImportance.High, line);
                    h.OutputCPUUtilization(TargetPath);
                }
                return true;
            }
            catch(Exception ex)
            {
                SmartSwitchTask.LogErrorFromExceptionEx(Log, ex);
                return false;
            }
        }
    }
}
