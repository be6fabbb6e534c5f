/*
 * Compiles a project's C and C++ source items with a GCC-style compiler as an MSBuild task. It
 * either runs the compiler locally or appends equivalent rules to a makefile for a remote build.
 * BuildJobList turns each item into a job holding resolved source and object paths, switch-derived
 * arguments and any precompiled-header or custom post-compile step. DoExecuteOrThrow warns about
 * object-name clashes, then picks the local or makefile path depending on whether
 * RemoteBuildMakefile is set. Locally, only out-of-date jobs are launched, either one after
 * another or across process slots whose exit and output events reach the build thread through
 * lock-guarded queues and a semaphore. Afterwards the fast dependency database is refreshed from
 * the compiler's dependency files.
 */
using Microsoft.Build.Framework;
using FenteRel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Dravidor.Build.Tasks
{
    /// <summary>
    /// The base class supplies ToolchainPrefix, RemoteBuildMakefile, _BuildHelper,
    /// DependencyDatabase and the process helpers used here. ToolName is the C driver;
    /// PrepareForLaunch swaps it for g++ when a job is C++.
    /// </summary>
    public class GCCCompile : ObraVikTask
    {
        protected override string ToolName => ToolchainPrefix + "gcc.exe";

        [Required]
        public ITaskItem[] Sources
        {
            get;
            set;
        }
        [Required]
        public bool MultiProcessorCompilation
        {
            get;
            set;
        }

        /// <summary>
        /// Only read when writing makefile rules: "COnly" routes C++ sources to the C driver and
        /// "CPPOnly" routes C sources to the C++ driver.
        /// </summary>
        public string RemoteGCCAvailability
        {
            get;
            set;
        }
        /// <summary>
        /// Only the value "Clang" has an effect, switching makefile commands to clang and clang++.
        /// </summary>
        public string GNUCompilerType
        {
            get;
            set;
        }
        /// <summary>
        /// When non-empty, it is added to every job's arguments as --sysroot.
        /// </summary>
        public string ExplicitSysroot
        {
            get;
            set;
        }

        /// <summary>
        /// When set, each job's source path may be rewritten through _BuildHelper before makefile
        /// rules are written.
        /// </summary>
        public string TestFrameworkPath
        {
            get;
            set;
        }
        public string TestFrameworkSubdirectory
        {
            get;
            set;
        }

        /// <summary>
        /// When non-empty, makefile rules call ${CC} and ${CXX} with no toolchain prefix instead of
        /// named drivers.
        /// </summary>
        public string GNUToolchainEnvironmentFile
        {
            get;
            set;
        }

        /// <summary>
        /// Builds one job per item not marked ExcludedFromBuild, in item order. Throws on a null
        /// source list, a missing ObjectFileName, or a precompiled header that is unnamed or absent
        /// on disk. Each item is also stamped with ResolvedObjectFile and ProducesObjectFile
        /// metadata.
        /// </summary>
        private List<GCCCompilationJob> BuildJobList()
        {
            List<GCCCompilationJob> rs = new List<GCCCompilationJob>();
            if (Sources == null)
                throw new Exception("Missing source list for GCCCompile task!");

            var switches = ParseSwitchDefinitions("ClCompile");

            // Placed after the PCH and sysroot flags and before the item's switches in every job's
            // arguments.
            string echoPrefix = BuildToolchainSpecificFlagsPrefix();

            foreach (var item in Sources)
            {
                // Compared in lower case, so "TRUE" also skips the item; missing metadata means
                // the item is built.
                string excl = item.GetMetadata("ExcludedFromBuild")?.ToLower();
                if (excl == "true")
                    continue;

                // Only the exact values "Create" and "Use" select a mode; anything else compiles
                // normally.
                GCCCompile.PCHMode pchMode = PCHMode.None;
                string pchFlag = item.GetMetadata("PrecompiledHeader") ?? "";
                switch (pchFlag)
                {
                    case "Create":
                        pchMode = PCHMode.Create;
                        break;
                    case "Use":
                        pchMode = PCHMode.Use;
                        break;
                }
                string src = item.ItemSpec;
                // Relative sources that climb out of the project are made absolute only for local
                // builds; makefile builds keep the path as written.
                if (src?.StartsWith("..") == true && string.IsNullOrEmpty(RemoteBuildMakefile))
                    src = Path.GetFullPath(src);
                string obj = item.GetMetadata("ObjectFileName");
                if (string.IsNullOrEmpty(obj))
                    throw new Exception("ObjectFileName not set for " + src);
                // A rooted object path is rewritten relative to the current directory.
                if (Path.IsPathRooted(obj))
                    obj = GetRelativeFilePath(Environment.CurrentDirectory, obj);
                // A trailing backslash marks a directory, and the object name becomes the source
                // file name with a .o extension. For example, Debug\ with src\main.cpp gives
                // Debug\main.o, turned into Debug/main.o just below.
                if (obj.EndsWith("\\"))
                    obj = Path.Combine(obj, ChangeExtension(Path.GetFileName(src), ".o"));
                // From here on, paths use forward slashes, so duplicate detection, makefile rules
                // and response files all see one spelling.
                obj = obj.Replace('\\', '/');
                src = src.Replace('\\', '/');
                item.SetMetadata("ResolvedObjectFile", obj);       //Make sure the Clean actions will handle it
                item.SetMetadata("ProducesObjectFile", "true");     //Make sure the linker picks this source file up


                string inputLanguage = item.GetMetadata("InputLanguage");
                bool plainC;

                // With no explicit language, only a .c extension in any letter case means C; every
                // other extension is compiled as C++. An explicit value other than "C" also means
                // C++.
                if (string.IsNullOrEmpty(inputLanguage) || inputLanguage == "Default")
                    plainC = Path.GetExtension(src).ToLower() == ".c";
                else
                    plainC = inputLanguage == "C";

                Dictionary<string, string> additionalMetadata = null;
                string[] additionalDependencies = null;
                string extraFlags = "";

                // Both PCH modes derive one object base from the header name plus -PlainC or -CXX,
                // so C and C++ get separate precompiled outputs. For example, stdafx.h in
                // directory pch gives pch/stdafx.h-CXX.
                if (pchMode != PCHMode.None)
                {
                    string pchPath = item.GetMetadata("PrecompiledHeaderName")?.Replace('\\', '/');
                    if (string.IsNullOrEmpty(pchPath))
                        throw new Exception("Precompiled header path not specified for " + item.ItemSpec);
                    if (!File.Exists(pchPath))
                        throw new Exception("Missing precompiled header:" + pchPath);

                    string objectFileSuffix = plainC ? "-PlainC" : "-CXX";
                    string pchObjectFileBase = Path.Combine(item.GetMetadata("PrecompiledHeaderDirectory"), string.Format("{0}{1}", Path.GetFileName(pchPath), objectFileSuffix)).Replace('\\', '/');

                    // A Create job compiles the header itself into base.gch. The item's
                    // InputLanguage is overridden to Default for the switch builder, and -x marks
                    // the input as a header.
                    if (pchMode == PCHMode.Create)
                    {
                        src = pchPath;
                        obj = pchObjectFileBase + ".gch";
                        additionalMetadata = new Dictionary<string, string>();
                        additionalMetadata["InputLanguage"] = "Default";
                        extraFlags += "-x " + (plainC ? "c-header" : "c++-header") + " ";
                    }
                    else if (pchMode == PCHMode.Use)
                    {
                        // A Use job force-includes the extensionless base, which GCC resolves to
                        // base.gch beside it. The .gch is listed as an extra dependency for the
                        // up-to-date check.
                        extraFlags = string.Format("-include {0} ", MakeGNUSafePath(pchObjectFileBase));
                        additionalDependencies = new string[] { pchObjectFileBase + ".gch" };
                    }
                }

                if (!string.IsNullOrEmpty(ExplicitSysroot))
                {
                    extraFlags += $"--sysroot=" + MakeGNUSafePath(ExplicitSysroot) + " ";
                }
                // Final argument order: PCH flags, sysroot, toolchain-specific prefix, then the
                // item's switch-derived command line.
                string args = extraFlags + echoPrefix + SmartSwitchTask.BuildCommandLineForItem(switches, item, additionalMetadata);

                GCCCompilationJob job = new GCCCompilationJob
                {
                    SourceFile = src,
                    ObjectFile = obj,
                    BaseArguments = args,
                    NeedsPreprocessorOutput = IsMetadataTrue(item, "GeneratePreprocessorOutput"),
                    NeedsAssemblyOutput = IsMetadataTrue(item, "GenerateAssemblyOutput"),
                    ExtraDependencies = additionalDependencies,
                    IsPlainC = plainC,
                    PCHMode = pchMode,
                };

                // Optional post-compile step. In its arguments $< becomes the source, $@ the
                // object and $* the full compiler arguments, e.g. "--in $< --out $@.bin" gives
                // "--in src/main.cpp --out Debug/main.o.bin". For Create jobs $< is the header,
                // since src was replaced above.
                string customCommand = item.GetMetadata("CustomPostCompileTool");
                if (!string.IsNullOrEmpty(customCommand))
                {
                    string customArgs = item.GetMetadata("CustomPostCompileArguments") ?? "";
                    customArgs = customArgs.Replace("$<", src).Replace("$@", obj).Replace("$*", args);
                    job.CustomStep = new CustomStep { Executable = customCommand, Arguments = customArgs };
                }
                rs.Add(job);
            }
            return rs;
        }

        /// <summary>
        /// Shared between process event threads and the build thread. Exit events carry slot
        /// numbers, and output lines wait here until the build thread logs them; each queue is
        /// locked on itself.
        /// </summary>
        Queue<int> _ProcessExitEvents = new Queue<int>();
        Queue<ProcessOutputLine> _QueuedOutput = new Queue<ProcessOutputLine>();
        /// <summary>
        /// Set by Cancel so that a blocked WaitForAvailableSlot stops waiting.
        /// </summary>
        readonly ManualResetEvent _CancelEvent = new ManualResetEvent(false);
        /// <summary>
        /// Released once per queued exit or output line, so each wakeup of a waiter matches one
        /// queued event.
        /// </summary>
        readonly Semaphore _ProcessEventSemaphore = new Semaphore(0, int.MaxValue);

        /// <summary>
        /// Runs on a process event thread and enqueues before releasing, so the woken waiter finds
        /// the entry.
        /// </summary>
        private void OnProcessExited(int slotNumber)
        {
            lock (_ProcessExitEvents)
                _ProcessExitEvents.Enqueue(slotNumber);
            _ProcessEventSemaphore.Release();
        }

        private void EnqueueProcessOutput(ProcessOutputLine item)
        {
            lock (_QueuedOutput)
                _QueuedOutput.Enqueue(item);
            _ProcessEventSemaphore.Release();
        }

        /// <summary>
        /// Describes one process launch (compile, preprocess, assembly or custom step) together
        /// with the messages logged for it; Job is the job it belongs to.
        /// </summary>
        class LaunchContext
        {
            public GCCCompilationJob Job;
            public string Tool;
            public string Arguments;
            public string LaunchMessage;
            public string BriefMessage;
            public bool ProducesDependencyFile;

            /// <summary>
            /// Always throws; the message names the source file when a job is attached.
            /// </summary>
            public void ThrowTaskFailedException(int exitCode)
            {
                if (Job == null)
                    throw new ToolFailedException("Build failed: gcc exited with code " + exitCode);
                throw new ToolFailedException($"Failed to compile {Path.GetFileName(Job.SourceFile)}. GCC exited with code {exitCode}");
            }
        }

        /// <summary>
        /// True when the first job creates a precompiled header; only used to reword one compiler
        /// diagnostic in LogEventsFromTextOutput.
        /// </summary>
        private bool _CreatingPCH;
        /// <summary>
        /// Object paths are compared case-insensitively when looking for clashes, so Debug/Main.o
        /// and Debug/main.o count as one. A clash only produces a warning, and every job still
        /// runs.
        /// </summary>
        protected override void DoExecuteOrThrow(string tool)
        {
            List<GCCCompilationJob> jobs = BuildJobList();


            Dictionary<string, string> outputs = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            Dictionary<string, string> duplicateOutputs = new Dictionary<string, string>();
            foreach (var job in jobs)
            {
                if (outputs.TryGetValue(job.ObjectFile, out var conflict))
                {
                    outputs[job.ObjectFile] = conflict + ";" + job.SourceFile;
                    duplicateOutputs[job.ObjectFile] = "";
                }
                else
                {
                    outputs[job.ObjectFile] = job.SourceFile;
                }
            }
            // Joins the clashing sources as a readable list, e.g. a.cpp;b.cpp;c.cpp becomes
            // "a.cpp, b.cpp and c.cpp share the same object file name".
            foreach (var output in duplicateOutputs.Keys)
            {
                StringBuilder sb = new StringBuilder();
                string[] cs = outputs[output].Split(';');
                for (int i = 0; i < cs.Length; i++)
                {
                    if (i > 0)
                    {
                        if (i == cs.Length - 1)
                            sb.Append(" and ");
                        else
                            sb.Append(", ");
                    }
                    sb.Append(cs[i]);
                }
                sb.Append($" share the same object file name ({output}). This will result in link-time errors. Please rename the files or change the object file names for them.");
                Log.LogWarning(sb.ToString());
            }

            _CreatingPCH = jobs.FirstOrDefault()?.PCHMode == PCHMode.Create;

            // The remote path only writes makefile rules; staleness checks and launching are left
            // to make.
            if (string.IsNullOrEmpty(RemoteBuildMakefile))
                BuildLocally(jobs, tool);
            else
                SaveJobsToRemoteMakefile(jobs, RemoteBuildMakefile);
        }

        static string FormatSlotNumber(int num)
        {
            return "";
        }
        /// <summary>
        /// Signals the parallel wait loop through _CancelEvent; the sequential loop instead checks
        /// Canceled after each tool.
        /// </summary>
        public override void Cancel()
        {
            _CancelEvent.Set();
            base.Cancel();
        }
        /// <summary>
        /// Appends rules to the makefile instead of running anything. Each job gets a response-file
        /// update target and an object rule, and the variables PREPARE_TARGETS, CLCOMPILE_TARGETS
        /// and PCH_TARGETS collect them.
        /// </summary>
        private void SaveJobsToRemoteMakefile(List<GCCCompilationJob> jobs, string makefile)
        {
            bool useLLVM = GNUCompilerType == "Clang";
            string gccOnlyName = useLLVM ? "clang" : "gcc";
            string gppOnlyName = useLLVM ? "clang++" : "g++";

            // An environment file supplies the compilers, so the task's ToolchainPrefix itself is
            // cleared and rules call ${CC} and ${CXX}.
            if (!string.IsNullOrEmpty(GNUToolchainEnvironmentFile))
            {
                ToolchainPrefix = "";
                gccOnlyName = "${CC}";
                gppOnlyName = "${CXX}";
            }

            switch (RemoteGCCAvailability)
            {
                case "COnly": 		// c++ unavailable -> gcc handles both types of builds
                    gppOnlyName = gccOnlyName; 
                    break;
                case "CPPOnly":		// c unavailable -> g++ handles both types of builds
                    gccOnlyName = gppOnlyName; 
                    break;
            }

            // "NewLine = \n" enforced for remote as non-unix OSs use newline chars not supported by the remote environment
            using (StreamWriter sw = new StreamWriter(makefile, true) { NewLine = "\n" })
            {
                sw.WriteLine($"#ClCompile - {jobs.Count} files");
                sw.WriteLine();
                List<string> preparationTargets = new List<string>();

                foreach (var job in jobs)
                {
                    // Rewrites job.SourceFile in place, so the PCH stub and the object rules below
                    // see the rewritten path.
                    if (TestFrameworkPath != null)
                        _BuildHelper?.ReplaceTestFrameworkPathForRemoteProjectIfNeeded(ref job.SourceFile, TestFrameworkPath, TestFrameworkSubdirectory);

                    string pchTarget = "";

                    // The extensionless PCH name becomes its own target that writes a one-line
                    // stub header including the real one. For example, pch/stdafx.h-CXX.gch gives
                    // target pch/stdafx.h-CXX, and the job's preparation target depends on it.
                    if (job.PCHMode == PCHMode.Create)
                    {
                        string pchName = Path.ChangeExtension(job.ObjectFile, "").TrimEnd('.').Replace('\\', '/');
                        string pchDir = Path.GetDirectoryName(job.ObjectFile).Replace('\\', '/');
                        sw.WriteLine($"{pchName}:");
                        sw.WriteLine($"\t$(_V)mkdir -p \"{pchDir}\"");
                        sw.WriteLine($"\t$(_V)echo \"#include \\\"{job.SourceFile}\\\"\" > {pchName}");
                        sw.WriteLine();
                        pchTarget = " " + pchName;
                    }
                    // The new arguments go to a -new file, which is copied over the response file
                    // only when cmp reports a difference. As a result, the object rule's
                    // dependency on the response file triggers a rebuild only when flags change.
                    string preparationTargetName = "UpdateRSP/" + job.ObjectFile;
                    sw.WriteLine($"{preparationTargetName}:{pchTarget}");
                    sw.WriteLine($"\t$(_V)echo \"{EscapeEchoArgument(job.BaseArguments)}\" > {job.ResponseFile}-new");
                    sw.WriteLine($"\t$(_V)cmp -s {job.ResponseFile}-new {job.ResponseFile} || cp {job.ResponseFile}-new {job.ResponseFile}");
                    sw.WriteLine();
                    preparationTargets.Add(preparationTargetName);
                }

                foreach (var job in jobs)
                {
                    // The leading dash makes make ignore a dependency file that does not exist
                    // yet, as on a first build.
                    sw.WriteLine($"-include {job.DependencyFile}");
                    string pchDep = "";
                    // Make expands a prerequisite list as it reads each rule, so a Use rule only
                    // depends on PCH_TARGETS entries appended above it in the makefile.
                    if (job.PCHMode == PCHMode.Use)
                        pchDep = " $(PCH_TARGETS)";
                    sw.WriteLine($"{job.ObjectFile}: {job.SourceFile} {job.ResponseFile}{pchDep}");

                    string escapedTool = ToolchainPrefix + (job.IsPlainC ? gccOnlyName : gppOnlyName);
                    string argSpec;

                    // The @file argument is quoted only when the response path contains a space.
                    if (job.ResponseFile.Contains(' '))
                        argSpec = $@"""@{job.ResponseFile}""";
                    else
                        argSpec = $@"@{job.ResponseFile}";

                    sw.WriteLine($"\t@echo {Path.GetFileName(job.SourceFile)}");
                    sw.WriteLine($"\t$(_V){escapedTool} {job.MakeNormalArgs(argSpec)}");
                    // Preprocessor and assembly runs reuse the same response file and write next
                    // to the object.
                    if (job.NeedsPreprocessorOutput)
                        sw.WriteLine($"\t$(_V){escapedTool} " + job.MakeSpecialArgs("E", ".E", argSpec));
                    if (job.NeedsAssemblyOutput)
                        sw.WriteLine($"\t$(_V){escapedTool} " + job.MakeSpecialArgs("S", ".S", argSpec));
                    if (job.CustomStep?.Executable != null)
                        sw.WriteLine($"\t$(_V){job.CustomStep.Executable} {job.CustomStep.Arguments}");
                    sw.WriteLine();
                    if (job.PCHMode == PCHMode.Create)
                    {
                        sw.WriteLine($"PCH_TARGETS += {job.ObjectFile}");
                        sw.WriteLine();
                    }
                }

                // Both lists are appended with +=, so rules from several task runs in one makefile
                // accumulate.
                sw.WriteLine("PREPARE_TARGETS += " + string.Join(" ", preparationTargets.ToArray()));
                sw.WriteLine("CLCOMPILE_TARGETS += " + string.Join(" ", jobs.Select(j => j.ObjectFile).ToArray()));
                sw.WriteLine();
            }
        }

        /// <summary>
        /// Runs on the build thread in three phases: decide which jobs are stale, launch them, then
        /// refresh the dependency database for every job, stale or not. A failing tool throws out
        /// of the method, so later launches and the database refresh are skipped.
        /// </summary>
        void BuildLocally(List<GCCCompilationJob> jobs, string tool)
        {
            TimestampCache cache = new TimestampCache(_BuildHelper);
            List<GCCCompilationJob> outOfDate = new List<GCCCompilationJob>(jobs.Count);

            foreach (var job in jobs)
            {
                // Keeps the extensionless stub header beside the .gch in sync, which Use jobs
                // force-include. It is rewritten only when its content differs, so its timestamp
                // does not change needlessly.
                if (job.PCHMode == PCHMode.Create)
                {
                    string pchContent = $"#include \"{job.SourceFile}\"\n";
                    string nakedPCHName = Path.ChangeExtension(job.ObjectFile, "");
                    if (!File.Exists(nakedPCHName) || File.ReadAllText(nakedPCHName) != pchContent)
                        File.WriteAllText(nakedPCHName, pchContent);
                }

                // Null means up to date; otherwise the reason is logged at low importance.
                string reason = job.GetOutOfDateStatus(cache);
                if (reason != null)
                {
                    outOfDate.Add(job);
                    Log.LogMessage(MessageImportance.Low, "Rebuilding {0} due to {1}", job.SourceFile, reason);
                }
            }
            Log.LogMessage(MessageImportance.Low, "{0} source files out of {1} need rebuild", outOfDate.Count, jobs.Count);

            // Each stale job expands into a launch for the object, then optional assembly,
            // preprocessor and custom launches; in parallel mode these can run at the same time.
            List<LaunchContext> batch = new List<LaunchContext>();
            foreach (var job in outOfDate)
            {
                batch.Add(job.PrepareForLaunch(tool, GCCCompilationJob.GCCLaunchKind.Normal));
                if (job.NeedsAssemblyOutput)
                    batch.Add(job.PrepareForLaunch(tool, GCCCompilationJob.GCCLaunchKind.GenerateAsm));
                if (job.NeedsPreprocessorOutput)
                    batch.Add(job.PrepareForLaunch(tool, GCCCompilationJob.GCCLaunchKind.Preprocess));
                if (job.CustomStep != null)
                    batch.Add(new LaunchContext { Tool = job.CustomStep.Executable, Arguments = job.CustomStep.Arguments, Job = job });
            }

            // Uses at most 56 slots, one per logical processor. Each launch takes the first idle
            // slot and waits for an exit when all are busy.
            if (MultiProcessorCompilation && Environment.ProcessorCount > 1)
            {
                ParallelProcessSlot[] slots = Enumerable.Range(0, Math.Min(Environment.ProcessorCount, 56))
                    .Select(i => new ParallelProcessSlot(i, this)).ToArray();
                try
                {
                    foreach (var job in batch)
                    {
                        ParallelProcessSlot targetSlot = null;
                        while (true)
                        {
                            targetSlot = slots.FirstOrDefault(s => !s.HasAssignedProcess);
                            if (targetSlot != null)
                                break;
                            WaitForAvailableSlot(slots, false, false);
                        }
                        if (targetSlot == null)
                            throw new Exception("Failed to obtain a process launch slot");
                        Log.LogMessage(MessageImportance.High, $"{FormatSlotNumber(targetSlot.SlotNumber)}{job.BriefMessage}");
                        LogToolCommand($"{FormatSlotNumber(targetSlot.SlotNumber)}{job.LaunchMessage}");
                        targetSlot.StartProcess(job);
                    }
                }
                finally
                {
                    // Waits for every running process even after a failure or cancellation,
                    // ignoring the cancel event so that no started process is left unreaped.
                    WaitForAvailableSlot(slots, true, true);
                }
            }
            else
            {
                foreach (var job in batch)
                {
                    Log.LogMessage(MessageImportance.High, job.BriefMessage);
                    LogToolCommand(job.LaunchMessage);
                    // In the sequential path each tool runs to completion, the first non-zero exit
                    // code throws, and cancellation is checked between tools.
                    int ec = ExecuteTool(job.Tool, null, job.Arguments);
                    if (ec != 0)
                        job.ThrowTaskFailedException(ec);
                    else
                        OnToolExecutionSucceeded(job);
                    if (Canceled)
                        throw new System.OperationCanceledException();
                }
            }

            if (DependencyDatabase != null)
            {
                cache = new TimestampCache(_BuildHelper);   //After launching the processes the timestamps could change

                foreach (var job in jobs)
                {
                    try
                    {
                        job.UpdateDependencyDatabase(DependencyDatabase, cache);
                    }
                    catch (Exception ex)
                    {   //Not a mission-critical piece, so just log it as a comment
                        Log.LogMessage(MessageImportance.Low, $"Failed to update fast dependency check database: {ex.Message}");
                    }
                }
            }
        }

        protected override FastDependencyDatabase.DependencyRecordSource DependencyRecordType => FastDependencyDatabase.DependencyRecordSource.Compiler;

        /// <summary>
        /// After a successful normal compile, creates an empty dependency file if the compiler
        /// wrote none, so CheckForMissingFiles does not report it on the next build. Other launch
        /// kinds and custom steps leave it alone.
        /// </summary>
        private void OnToolExecutionSucceeded(LaunchContext ctx)
        {
            if (ctx.ProducesDependencyFile)
            {
                if (ctx.Job?.DependencyFile != null && !File.Exists(ctx.Job.DependencyFile))
                    File.WriteAllText(ctx.Job.DependencyFile, "");
            }
        }

        /// <summary>
        /// Holds at most one running process. The launch loop and WaitForAvailableSlot use
        /// HasAssignedProcess to find idle or busy slots.
        /// </summary>
        class ParallelProcessSlot
        {
            GCCCompile _Task;
            public readonly int SlotNumber;
            public bool HasAssignedProcess => _Process != null;
            ProcessWithTag _Process;

            public ParallelProcessSlot(int slotNumber, GCCCompile task)
            {
                _Task = task;
                SlotNumber = slotNumber;
            }

            /// <summary>
            /// Throws if the slot is busy. Output and exit handlers run on process threads and only
            /// enqueue; logging happens later on the build thread.
            /// </summary>
            public void StartProcess(LaunchContext ctx)
            {
                if (_Process != null)
                    throw new Exception("Process already started");
                _Process = new ProcessWithTag
                {
                    StartInfo = _Task.GetProcessStartInfo(ctx.Tool, "", ctx.Arguments),
                    Tag = ctx,
                };
                _Process.ErrorDataReceived += (s, e) => EnqueueProcessOutput(e.Data, true);
                _Process.OutputDataReceived += (s, e) => EnqueueProcessOutput(e.Data, false);
                _Process.Exited += (s, e) => _Task.OnProcessExited(SlotNumber);
                _Process.Start();
                _Process.BeginErrorReadLine();
                _Process.BeginOutputReadLine();
                _Process.EnableRaisingEvents = true;
            }

            /// <summary>
            /// A null line marks the end of a stream and is dropped.
            /// </summary>
            private void EnqueueProcessOutput(string data, bool isError)
            {
                if (data != null)
                    _Task.EnqueueProcessOutput(new ProcessOutputLine { Line = data, IsStderr = isError, SlotNumber = SlotNumber });
            }

            /// <summary>
            /// Atomically takes the process out of the slot, leaving it idle, and hands it to the
            /// caller to reap.
            /// </summary>
            public ProcessWithTag DetachProcess()
            {
                return Interlocked.Exchange(ref _Process, null);
            }
        }

        /// <summary>
        /// Carries the launch context so that an exit can be mapped back to its job's messages and
        /// failure text.
        /// </summary>
        private class ProcessWithTag : Process
        {
            public LaunchContext Tag;
        }

        /// <summary>
        /// Drains the output queue on the build thread, holding the lock only for each dequeue so
        /// process threads are not blocked while lines are logged.
        /// </summary>
        private void SendPendingOutputLines()
        {
            while (true)
            {
                ProcessOutputLine line;
                lock (_QueuedOutput)
                {
                    if (_QueuedOutput.Count > 0)
                        line = _QueuedOutput.Dequeue();
                    else
                        break;
                }
                LogEventsFromTextOutput($"{FormatSlotNumber(line.SlotNumber)}{line.Line}", MessageImportance.Normal);
            }
        }

        protected override void LogEventsFromTextOutput(string singleLine, MessageImportance messageImportance)
        {
            if (_CreatingPCH && singleLine?.Contains("#pragma once in main file") == true)
                singleLine = singleLine.Replace("#pragma once in main file", "The precompiled header file should use an include guard, not #pragma once. This restriction does NOT apply to other headers included from it");
            base.LogEventsFromTextOutput(singleLine, messageImportance);
        }

        /// <summary>
        /// Returns once some slot is idle, or with waitAll once every slot is idle, checking before
        /// each wait. Each semaphore wakeup reaps at most one exited process and flushes queued
        /// output. If the cancel event is included and wins WaitAny as index 1, it throws
        /// OperationCanceledException.
        /// </summary>
        void WaitForAvailableSlot(ParallelProcessSlot[] slots, bool waitAll, bool ignoreCancelEvent)
        {
            while (true)
            {
                var waitHandles = new List<WaitHandle>();
                if (waitAll)
                {
                    if (slots.FirstOrDefault(s => s.HasAssignedProcess) == null)
                        return;
                }
                else
                {
                    if (slots.FirstOrDefault(s => !s.HasAssignedProcess) != null)
                        return;
                }
                waitHandles.Add(_ProcessEventSemaphore);
                if (!ignoreCancelEvent)
                    waitHandles.Add(_CancelEvent);
                if (WaitHandle.WaitAny(waitHandles.ToArray()) == 1)
                    throw new System.OperationCanceledException();
                ParallelProcessSlot completed = null;
                lock (_ProcessExitEvents)
                {
                    if (_ProcessExitEvents.Count > 0)
                        completed = slots[_ProcessExitEvents.Dequeue()];
                }
                // Detaches the exited process, then WaitForExit also waits for the asynchronous
                // output readers to finish. That way its last lines are flushed before a non-zero
                // exit code throws.
                if (completed != null)
                {
                    var process = completed.DetachProcess();
                    process.WaitForExit();
                    SendPendingOutputLines();
                    if (process.ExitCode != 0)
                        process.Tag.ThrowTaskFailedException(process.ExitCode);
                    else
                        OnToolExecutionSucceeded(process.Tag);
                    process.Dispose();
                }
                SendPendingOutputLines();
            }
        }

        /// <summary>
        /// Represents one source-to-object compilation. DependencyFile and ResponseFile are derived
        /// from ObjectFile, so two jobs with the same object also share those files.
        /// </summary>
        class GCCCompilationJob
        {
            public string SourceFile;
            public string ObjectFile;

            public bool IsPlainC;

            public string BaseArguments;

            public bool NeedsAssemblyOutput;
            public bool NeedsPreprocessorOutput;

            public string[] ExtraDependencies;

            public string DependencyFile => ChangeExtension(ObjectFile, ".dep");
            public string ResponseFile => ChangeExtension(ObjectFile, ".gcc.rsp");

            public PCHMode PCHMode;

            public CustomStep CustomStep;

            /// <summary>
            /// Exact text written to the normal response file; GetOutOfDateStatus compares the
            /// stored file against it to detect flag changes.
            /// </summary>
            public string EffectiveArgsuments => MakeNormalArgs(BaseArguments);

            /// <summary>
            /// Builds the -E or -S command writing to the object path with a new extension. It
            /// omits the dependency flags, so only the normal compile updates the dependency file.
            /// </summary>
            public string MakeSpecialArgs(string verb, string newExt, string baseArgs)
            {
                string sOutFile = ChangeExtension(ObjectFile, newExt);
                return $@"{baseArgs} -{verb} ""{SourceFile}"" -o ""{sOutFile}""";
            }

            /// <summary>
            /// -MD -MP writes the make-style dependency file that SplitDependencyFile parses. -MP
            /// adds an empty target per header, which callers skip by its trailing colon.
            /// </summary>
            public string MakeNormalArgs(string baseArgs)
            {
                return $@"{baseArgs} -c ""{SourceFile}"" -o ""{ObjectFile}"" -MD -MP -MF ""{DependencyFile}""";
            }

            public enum GCCLaunchKind
            {
                Normal,
                Preprocess,
                GenerateAsm,
            }

            /// <summary>
            /// Writes the arguments for the chosen launch kind to their own response file and
            /// returns a context whose command line is just @"file". For C++ jobs, gcc.exe in the
            /// tool path is swapped for g++.exe, e.g. arm-none-eabi-gcc.exe becomes
            /// arm-none-eabi-g++.exe. Only the normal kind is marked as producing a dependency
            /// file.
            /// </summary>
            public LaunchContext PrepareForLaunch(string tool, GCCLaunchKind launchKind)
            {
                string sTool = tool;
                if (!IsPlainC)
                    sTool = sTool.Replace("gcc.exe", "g++.exe");

                string responseFile, args;
                string note = "";
                bool producesDependencyFile = false;
                switch (launchKind)
                {
                    case GCCLaunchKind.Preprocess:
                        responseFile = ChangeExtension(ObjectFile, ".E.rsp");
                        args = MakeSpecialArgs("E", ".E", BaseArguments);
                        note = " (preprocessor output)";
                        break;
                    case GCCLaunchKind.GenerateAsm:
                        responseFile = ChangeExtension(ObjectFile, ".S.rsp");
                        args = MakeSpecialArgs("S", ".S", BaseArguments);
                        note = " (assembly output)";
                        break;
                    default:
                        responseFile = ResponseFile;
                        args = EffectiveArgsuments;
                        producesDependencyFile = true;
                        break;
                }
                // Written before the launch, so the normal response file always records the flags
                // of the latest attempt.
                File.WriteAllText(responseFile, args);
                return new LaunchContext { Tool = sTool, Job = this, Arguments = "@\"" + responseFile + "\"", LaunchMessage = $"{sTool} {args}", BriefMessage = Path.GetFileName(SourceFile) + note, ProducesDependencyFile = producesDependencyFile };
            }

            /// <summary>
            /// Splits a dependency file into whitespace-separated tokens, skipping backslashes
            /// between tokens as line-continuation marks. For "Debug/main.o: src/main.cpp src/a.h
            /// \" the tokens are "Debug/main.o:", "src/main.cpp" and "src/a.h".
            /// </summary>
            private static IEnumerable<string> SplitDependencyFile(string fileName)
            {
                string text = File.ReadAllText(fileName);
                int pos = 0;
                while (pos < text.Length)
                {
                    while (pos < text.Length && (char.IsWhiteSpace(text[pos]) || text[pos] == '\\'))
                        pos++;
                    if (pos >= text.Length)
                        break;

                    int start = pos;
                    if (text[pos] == '"')
                    {
                        while (pos < text.Length && text[pos] != '"')
                            pos++;
                    }
                    else
                    {
                        while (pos < text.Length && !char.IsWhiteSpace(text[pos]))
                            pos++;
                    }
                    yield return text.Substring(start, pos - start);
                }
            }

            /// <summary>
            /// Returns a reason naming the first missing output, checked in the order dependency
            /// file, object, response file, assembly output, preprocessor output; null when all
            /// exist. For example, Debug/main.o with assembly output also needs Debug/main.S.
            /// </summary>
            private string CheckForMissingFiles()
            {
                if (!File.Exists(DependencyFile))
                    return "missing " + DependencyFile;
                if (!File.Exists(ObjectFile))
                    return "missing " + ObjectFile;
                if (!File.Exists(ResponseFile))
                    return "missing " + ResponseFile;
                if (NeedsAssemblyOutput && !File.Exists(Path.ChangeExtension(ObjectFile, ".S")))
                    return "missing assembly output file";
                if (NeedsPreprocessorOutput && !File.Exists(Path.ChangeExtension(ObjectFile, ".E")))
                    return "missing preprocessor output file";
                return null;
            }

            /// <summary>
            /// A job is stale when an output is missing, the stored response file differs from the
            /// current arguments, or a listed or extra dependency is newer than the object. The
            /// result is a reason such as "changed build flags" or the newer file's path, or null
            /// when current.
            /// </summary>
            public string GetOutOfDateStatus(TimestampCache cache)
            {
                string missingFile = CheckForMissingFiles();
                if (missingFile != null)
                    return missingFile;

                if (File.ReadAllText(ResponseFile) != EffectiveArgsuments)
                    return "changed build flags";
                DateTime objTime = File.GetLastWriteTime(ObjectFile);
                foreach (var dep in SplitDependencyFile(DependencyFile))
                {
                    // Tokens ending in a colon are make targets, including the object itself, and
                    // are not treated as inputs.
                    if (!dep.EndsWith(":") && cache.GetLastModificationTime(dep) > objTime)
                        return dep;
                }
                if (ExtraDependencies != null)
                {
                    foreach (var dep in ExtraDependencies)
                    {
                        if (!File.Exists(dep))
                            return "missing " + dep;
                        if (File.GetLastWriteTime(dep) > objTime)
                            return dep;
                    }
                }
                return null;
            }

            /// <summary>
            /// Records the object and each dependency with its timestamp under full paths;
            /// dependency timestamps and resolved paths come from the cache. Missing outputs or a
            /// missing extra dependency mark the database invalid and return, keeping records
            /// already added for this job.
            /// </summary>
            public void UpdateDependencyDatabase(FastDependencyDatabase database, TimestampCache cache)
            {
                if (CheckForMissingFiles() != null)
                {
                    database.MarkInvalid();
                    return;
                }

                DateTime objTime = File.GetLastWriteTime(ObjectFile);
                database.AddRecord(Path.GetFullPath(ObjectFile), objTime);

                foreach (var dep in SplitDependencyFile(DependencyFile))
                {
                    if (!dep.EndsWith(":"))
                    {
                        var ts = cache.GetLastModificationTime(dep, out string resolvedPath);
                        database.AddRecord(Path.GetFullPath(resolvedPath), ts);
                    }
                }
                if (ExtraDependencies != null)
                {
                    foreach (var dep in ExtraDependencies)
                    {
                        if (!File.Exists(dep))
                        {
                            database.MarkInvalid();
                            return;
                        }
                        DateTime ts = File.GetLastWriteTime(dep);
                        database.AddRecord(Path.GetFullPath(dep), ts);
                    }
                }
            }
        }

        struct ProcessOutputLine
        {
            public int SlotNumber;
            public string Line;
            public bool IsStderr;
        }

        /// <summary>
        /// None compiles the source, Create compiles the header into a .gch, and Use force-includes
        /// that header's precompiled output.
        /// </summary>
        private enum PCHMode
        {
            None,
            Create,
            Use
        }
    }
}
