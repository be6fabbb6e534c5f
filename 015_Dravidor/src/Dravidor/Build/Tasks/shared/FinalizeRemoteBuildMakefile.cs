/*
 * Appends closing rules to a remote-build makefile: a blank line, a .PHONY line for the prepare
 * targets and build, and a build target that depends on PREPARE_TARGETS and FINAL_TARGETS. When
 * any files are selected, CLCOMPILE_TARGETS are first added to FINAL_TARGETS. A failure is logged
 * as an error and fails the task.
 */
using System;
using Microsoft.Build.Framework;
using System.IO;
using Microsoft.Build.Utilities;
using ObraVik.MSBuild;
using Dravidor.Build.Tasks;

namespace Dravidor.build.tasks.shared
{
    public class FinalizeRemoteBuildMakefile : Task
    {
        [Required]
        public string RemoteBuildMakefile { get; set; }
        public ITaskItem[] SelectedFiles { get; set; }

        public override bool Execute()
        {
            try
            {
                // Opens the file for appending with LF line endings, so the added lines use Unix
                // newlines.
                using (StreamWriter writer = new StreamWriter(RemoteBuildMakefile, true) { NewLine = "\n" })
                {
                    writer.WriteLine();
                    writer.WriteLine(".PHONY: $(PREPARE_TARGETS) build");
                    if ((SelectedFiles != null) && (SelectedFiles.Length > 0))
                        writer.WriteLine("FINAL_TARGETS += $(CLCOMPILE_TARGETS)");
                    writer.WriteLine("build: $(PREPARE_TARGETS) $(FINAL_TARGETS)");
                }
                return true;
            }
            catch(Exception ex)
            {
                ObraVikTask.LogErrorFromExceptionEx(Log, ex);
                return false;
            }
        }
    }
}
