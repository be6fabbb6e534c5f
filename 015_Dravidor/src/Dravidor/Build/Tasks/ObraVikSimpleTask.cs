/*
 * Runs an external command-line tool once for each invocation a derived task describes, either
 * directly or by appending rules to a makefile for a remote build. DoExecuteOrThrow gets the
 * invocations from BuildInvocations. With no RemoteBuildMakefile it runs each out-of-date
 * invocation locally and then records output and dependency timestamps in the dependency database,
 * if one exists. Otherwise it writes, for each invocation, a make target that refreshes its
 * response file and a target that builds its output. Arguments always reach the tool through a
 * response file, so a change in flags is detected by comparing that file's text with the new
 * arguments. Derived tasks can add messages or react to stale outputs through two virtual hooks.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dravidor.Build.Tasks
{
    public abstract class ObraVikSimpleTask : ObraVikTask
    {
        /// <summary>
        /// Each entry pairs an argument string with the output, response file and input files that
        /// decide whether the tool must run again.
        /// </summary>
        protected abstract SimpleToolInvocation[] BuildInvocations();

        protected override FenteRel.FastDependencyDatabase.DependencyRecordSource DependencyRecordType => FenteRel.FastDependencyDatabase.DependencyRecordSource.CustomTool;

        protected override void DoExecuteOrThrow(string tool)
        {
            var invocations = BuildInvocations();
            // A null or empty makefile path means a local build; otherwise nothing runs here and
            // the commands are only written out.
            if (string.IsNullOrEmpty(RemoteBuildMakefile))
                RunToolLocally(tool, invocations);
            else
                SaveInvocationsToRemoteMakefile(invocations, RemoteBuildMakefile, tool);
        }

        private void SaveInvocationsToRemoteMakefile(SimpleToolInvocation[] invocations, string makefile, string tool)
        {
            // Append mode lets several tasks add rules to one makefile, and "\n" line endings keep
            // the file readable by make.
            using (var f = new StreamWriter(makefile, true) { NewLine = "\n" })
            {
                f.WriteLine();
                var prepareTargets = new List<string>();
                var finalTargets = new List<string>();
                foreach (var inv in invocations)
                {
                    // For a response file "obj/a.rsp" the target is "UpdateRSP/obj/a.rsp". Its
                    // recipe writes the arguments to "obj/a.rsp-new" and copies that over the real
                    // file only when cmp finds a difference, so the response file's timestamp
                    // changes only when the flags do.
                    var target = "UpdateRSP/" + inv.ResponseFile;
                    f.WriteLine($"{target}:");
                    var makeDir = Path.GetDirectoryName(inv.Output).Replace('\\', '/');
                    f.WriteLine($"\t$(_V)mkdir -p \"{makeDir}\"");
                    f.WriteLine($"\t$(_V)echo \"{EscapeEchoArgument(inv.Args)}\" > {inv.ResponseFile}-new");
                    f.WriteLine($"\t$(_V)cmp -s {inv.ResponseFile}-new {inv.ResponseFile} || cp {inv.ResponseFile}-new {inv.ResponseFile}");
                    f.WriteLine();
                    prepareTargets.Add(target);
                }

                foreach (var inv in invocations)
                {
                    var target = inv.Output.Replace('\\', '/');
                    // The output depends on its response file, so make reruns the tool when the
                    // flags change as well as when any input is newer.
                    f.WriteLine($"{target}: {inv.ResponseFile} " + string.Join(" ", inv.Dependencies.Select(d => d.Replace('\\', '/')).ToArray()));

                    var msg = GetPreInvocationMessage(inv);
                    if (!string.IsNullOrEmpty(msg))
                        f.WriteLine($"\t@echo \"{EscapeEchoArgument(msg)}\"");

                    // Only response file paths that contain a space are quoted after the "@".
                    if (inv.ResponseFile.Contains(" "))
                        f.WriteLine($"\t$(_V){tool} \"@{inv.ResponseFile}\"");
                    else
                        f.WriteLine($"\t$(_V){tool} @{inv.ResponseFile}");

                    // The custom step runs right after the tool, in the same recipe.
                    if (inv.CustomStep?.Executable != null)
                        f.WriteLine($"\t$(_V){inv.CustomStep.Executable} {inv.CustomStep.Arguments}");

                    if (inv.MessagesWhenDone != null)
                    {
                        foreach (var m in inv.MessagesWhenDone)
                            f.WriteLine("\t@echo \"" + EscapeEchoArgument(m) + "\"");
                    }
                    f.WriteLine();
                    finalTargets.Add(target);
                }
                // The lists are appended with "+=" so that targets from every task writing to the
                // makefile add up in these two variables.
                f.WriteLine("PREPARE_TARGETS += " + string.Join(" ", prepareTargets.ToArray()));
                f.WriteLine("FINAL_TARGETS += " + string.Join(" ", finalTargets.ToArray()));
                f.WriteLine();
            }
        }

        private void RunToolLocally(string tool, SimpleToolInvocation[] invocations)
        {
            foreach (var inv in invocations)
            {
                // A default-constructed invocation has no response file; it stops the whole task
                // with an exception.
                if (inv.ResponseFile == null)
                    throw new Exception("Cannot determine the link response file path");

                // A null status means up to date, and the invocation is skipped; any other value
                // is the reason, which the hook receives.
                var ood = inv.GetOutOfDateStatus();
                if (ood != null)
                {
                    OnOutputOutOfDate(inv, ood);
                    
                    var respDir = Path.GetDirectoryName(inv.ResponseFile);
                    if (!Directory.Exists(respDir))
                        Directory.CreateDirectory(respDir);
                    // The arguments are saved before the tool runs, so the next up-to-date check
                    // compares against exactly these flags.
                    File.WriteAllText(inv.ResponseFile, inv.Args);
                    LogToolCommand($"{tool} {inv.Args}");
                    var msg = GetPreInvocationMessage(inv);
                    if(!string.IsNullOrEmpty(msg))
                        Log.LogMessage(MessageImportance.High, msg);
                    var code = ExecuteTool(tool, null, $"@\"{inv.ResponseFile}\"");
                    // A non-zero exit code throws, so the remaining invocations and the database
                    // update do not happen.
                    if (code != 0)
                        throw new ToolFailedException($"Build failed: {ToolName} exited with code " + code);

                    if (inv.MessagesWhenDone != null)
                    {
                        foreach (var m in inv.MessagesWhenDone)
                            Log.LogMessage(MessageImportance.High, m);
                    }

                    if (inv.CustomStep?.Executable != null)
                    {
                        code = ExecuteTool(inv.CustomStep.Executable, null, inv.CustomStep.Arguments);
                        if (code != 0)
                            throw new ToolFailedException($"Build failed: custom tool ({inv.CustomStep.Executable}) exited with code " + code);
                    }

                }
            }

            // Every invocation is recorded, including those that were skipped as up to date. One
            // shared timestamp cache is used, and a failed record is only logged at low importance
            // without failing the build.
            if (DependencyDatabase != null)
            {
                var cache = new TimestampCache(_BuildHelper);
                foreach (var inv in invocations)
                {
                    try
                    {
                        inv.UpdateDependencyDatabase(DependencyDatabase, cache);
                    }
                    catch (Exception ex)
                    {
                        Log.LogMessage(MessageImportance.Low, $"Failed to update fast dependency check database: {ex.Message}");
                    }

                }
            }
        }

        protected virtual string GetPreInvocationMessage(SimpleToolInvocation inv)
        {
            return null;
        }

        protected virtual void OnOutputOutOfDate(SimpleToolInvocation inv, string status)
        {
        }

        /// <summary>
        /// Args, Output, ResponseFile and Dependencies are fixed at construction; CustomStep and
        /// MessagesWhenDone are set afterwards by the code that builds the invocation.
        /// </summary>
        protected struct SimpleToolInvocation
        {
            public CustomStep CustomStep;

            public readonly string Args, Output, ResponseFile;
            public readonly string[] Dependencies;
            /// <summary>
            /// All paths are normalized to forward slashes, so "obj\a.o" is stored as "obj/a.o".
            /// The makefile writer relies on this form.
            /// </summary>
            public SimpleToolInvocation(string args, string output, string responseFile, IEnumerable<string> dependencies)
            {
                CustomStep = null;
                Args = args;
                Output = output.Replace('\\', '/');
                ResponseFile = responseFile.Replace('\\', '/');
                Dependencies = dependencies.Select(d => d.Replace('\\', '/')).ToArray();
                MessagesWhenDone = null;
            }

            public string[] MessagesWhenDone;

            /// <summary>
            /// Checks run in order and the first failure wins: missing output, missing response
            /// file, changed flags, then each dependency that is missing or newer than the output.
            /// For an output written at 10:00 and a dependency written at 10:05, the dependency's
            /// path itself is returned.
            /// </summary>
            public string GetOutOfDateStatus()
            {
                if (!File.Exists(Output))
                    return "missing " + Output;

                if (!File.Exists(ResponseFile))
                    return "missing " + ResponseFile;

                // The comparison is exact, so any difference in the text, even whitespace, counts
                // as changed flags.
                if (File.ReadAllText(ResponseFile) != Args)
                    return "changed flags";

                var timestamp = File.GetLastWriteTime(Output);
                foreach (var dep in Dependencies)
                {
                    if (!File.Exists(dep))
                        return "missing " + dep;

                    if (File.GetLastWriteTime(dep) > timestamp)
                        return dep;
                }
                return null;
            }

            public override string ToString()
            {
                return base.ToString();
            }

            /// <summary>
            /// A missing output or response file invalidates the database and records nothing. A
            /// missing dependency invalidates it but the remaining files are still recorded, by
            /// full path and last write time.
            /// </summary>
            public void UpdateDependencyDatabase(FenteRel.FastDependencyDatabase database, TimestampCache cache)
            {
                if (!File.Exists(Output) || !File.Exists(ResponseFile))
                {
                    database.MarkInvalid();
                    return;
                }

                var timestamp = File.GetLastWriteTime(Output);
                database.AddRecord(Path.GetFullPath(Output), timestamp);
                foreach (var dep in Dependencies)
                {
                    if (!File.Exists(dep))
                        database.MarkInvalid();
                    else
                        database.AddRecord(Path.GetFullPath(dep), File.GetLastWriteTime(dep));
                }
            }
        }
    }
}
