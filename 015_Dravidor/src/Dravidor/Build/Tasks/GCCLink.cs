/*
 * Provides MSBuild tasks that turn item metadata into GNU toolchain command lines and generated
 * files: a link step, a generic tool step driven by a make-style template, a header declaring
 * embedded binary resources, and two tasks that resolve include paths and macros. The two tool
 * tasks derive from ObraVikSimpleTask and only build SimpleToolInvocation descriptions, each
 * holding a command line, an output, a response file path and an input list. The link task and the
 * import task read the same DefiningProjectDir and Exported* metadata from
 * ReferencedProjectOutputs. Both turn relative paths into options through
 * AddOptionFromRelativePath. The include resolver rewrites the AdditionalIncludeDirectories
 * metadata of its source items in place.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using FenteRel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ObraVik;

namespace Dravidor.Build.Tasks
{
    public class GCCLink : ObraVikSimpleTask
    {
        /// <summary>
        /// For remote makefile builds the driver name is symbolic or prefixed without ".exe".
        /// RemoteGCCAvailability "COnly" selects the C driver, and any other value selects the C++
        /// driver. For local builds it checks ToolPath, e.g. prefix "arm-none-eabi-" gives
        /// "arm-none-eabi-g++.exe" when that file exists.
        /// </summary>
        protected override string ToolName
        {
            get
            {
                if (!string.IsNullOrEmpty(RemoteBuildMakefile))
                {
                    bool isClang = GNUCompilerType == "Clang";

                    if (!string.IsNullOrEmpty(GNUToolchainEnvironmentFile))
                    {
                        // With an environment file, the literal ${CC} or ${CXX} reference is
                        // returned unexpanded, so whatever defines CC/CXX when the makefile runs
                        // decides the driver.
                        if (RemoteGCCAvailability == "COnly")
                            return "${CC}";
                        else
                            return "${CXX}";
                    }
                    else
                    {
                        if (RemoteGCCAvailability == "COnly")
                            return ToolchainPrefix + (isClang ? "clang" : "gcc");
                        else
                            return ToolchainPrefix + (isClang ? "clang++" : "g++");
                    }
                }

                // g++ is preferred when present in ToolPath. The gcc.exe fallback is returned
                // without checking that it exists.
                string toolName = ToolchainPrefix + "g++.exe";
                if (File.Exists(Path.Combine(ToolPath, toolName)))
                    return toolName;
                else
                    return ToolchainPrefix + "gcc.exe";
            }
        }

        /// <summary>
        /// Only the exact value "COnly" changes behaviour, in ToolName.
        /// </summary>
        public string RemoteGCCAvailability{ get; set; }
        /// <summary>
        /// Only the exact value "Clang" switches the remote driver names from gcc/g++ to
        /// clang/clang++.
        /// </summary>
        public string GNUCompilerType { get; set; }

        [Required]
        public ITaskItem[] Sources { get; set; }


        /// <summary>
        /// Items whose ExcludedFromBuild metadata is not "true" (case-insensitive) are candidate
        /// scripts. They are used only when the first source carries no explicit LinkerScript
        /// metadata.
        /// </summary>
        [Required]
        public ITaskItem[] ImplicitLinkerScripts { get; set; }
        /// <summary>
        /// Each entry becomes a -Wl,--rpath option after conversion to an absolute or $ORIGIN-based
        /// form in BuildInvocations.
        /// </summary>
        public string[] RPATH { get; set; }

        /// <summary>
        /// When set, it is passed as --sysroot after GNU-safe path formatting.
        /// </summary>
        public string ExplicitSysroot { get; set; }

        public string GNUToolchainEnvironmentFile { get; set; }

        public ITaskItem[] ReferencedProjectOutputs { get; set; }

        protected override FenteRel.FastDependencyDatabase.DependencyRecordSource DependencyRecordType
        {
            get { return FenteRel.FastDependencyDatabase.DependencyRecordSource.Linker; }
        }

        /// <summary>
        /// Collects linker flags exported by referenced projects: ExportedLinkerInputs are added
        /// without a prefix, ExportedLibraryDirectories with -L, and ExportedLibraryNames as -l. A
        /// reference without DefiningProjectDir metadata contributes nothing. A null or empty array
        /// returns "".
        /// </summary>
        private string BuildFlagsFromProjectReferences()
        {
            if (ReferencedProjectOutputs == null || ReferencedProjectOutputs.Length == 0)
                return "";

            List<string> result = new List<string>();
            foreach (var reference in ReferencedProjectOutputs)
            {
                string projectDir = reference.GetMetadata("DefiningProjectDir");
                if (!string.IsNullOrEmpty(projectDir))
                {
                    // The relative and absolute project directory are both handed to
                    // AddOptionFromRelativePath, which decides how each exported path is
                    // expressed.
                    string relativeDir = GetRelativeFilePath(Environment.CurrentDirectory, projectDir);
                    foreach (var path in (reference.GetMetadata("ExportedLinkerInputs") ?? "").Split(';'))
                        AddOptionFromRelativePath(result, relativeDir, projectDir, path, "");

                    foreach (var path in (reference.GetMetadata("ExportedLibraryDirectories") ?? "").Split(';'))
                        AddOptionFromRelativePath(result, relativeDir, projectDir, path, "-L");

                    foreach (var path in (reference.GetMetadata("ExportedLibraryNames") ?? "").Split(';'))
                    {
                        // Empty segments, e.g. from a trailing ';', are skipped, so "m;pthread;"
                        // yields "-lm -lpthread".
                        if(!string.IsNullOrEmpty(path))
                            result.Add("-l" + path);
                    }
                }
            }

            // Duplicates are removed because several references may export the same library or
            // directory.
            return string.Join(" ", result.Distinct().ToArray());
        }

        /// <summary>
        /// Builds a single link invocation. Command-line order is: general switches, map file,
        /// sysroot, toolchain flags, optional group start, object files, additional library names,
        /// implicit linker script, rpaths, additional linker inputs, group end, then
        /// project-reference flags. GNU ld resolves archive symbols in command-line order, so
        /// moving libraries ahead of objects can change the result.
        /// </summary>
        protected override SimpleToolInvocation[] BuildInvocations()
        {
            // An empty Sources array is not an error, and nothing is linked.
            if (Sources.Length < 1)
                return new SimpleToolInvocation[0];

            string additionalExports = Sources[0].GetMetadata("AdditionalLinkerInputs");
            bool useGroups = IsMetadataTrue(Sources[0], "UseLinkerGroups");
            // Every per-link setting, including the output path, is read from the first source
            // item only.
            string output = Sources[0].GetMetadata("OutputFile");
            if (string.IsNullOrEmpty(output))
                throw new Exception("Linker output is not defined");

            if (Path.IsPathRooted(output))
                output = GetRelativeFilePath(Environment.CurrentDirectory, output);

            output = output.Replace('\\', '/');
            // The normalized relative, forward-slash path is written back before the item's
            // metadata is turned into switches below, so those switches see it too.
            Sources[0].SetMetadata("OutputFile", output);

            // AdditionalLibraryNames is pulled out of the general switch list so its value can be
            // placed after the object files. ExtraRPATH is also excluded from the general
            // switches.
            var switches = ParseSwitchDefinitions("Link");
            var additionalInputSwitch = switches.FirstOrDefault(sw => sw.Name == "AdditionalLibraryNames");
            if (additionalInputSwitch == null)
                throw new Exception("Failed to find the 'AdditionalLibraryNames' switch");

            switches = switches.Where(sw => sw.Name != additionalInputSwitch.Name && sw.Name != "ExtraRPATH").ToArray();

            // AdditionalLinkerInputs is overridden with an empty value here because those inputs
            // are appended separately near the end of the command.
            string commandLine = BuildCommandLineForItem(switches, Sources[0], new Dictionary<string, string>() {{ "AdditionalLinkerInputs", "" }});
            List<string> inputs = new List<string>();

            var commandLineBuilder = new StringBuilder();
            commandLineBuilder.Append(commandLine);

            // Stays null unless a map file is requested. A null value also means no completion
            // message is attached to the invocation.
            string mapFileName = null;
            if (IsMetadataTrue(Sources[0], "GenerateMapFile"))
            {
                mapFileName = Sources[0].GetMetadata("MapFileName");
                // Without MapFileName the map sits beside the output, e.g. "bin/app.elf" becomes
                // "bin/app.map".
                if (string.IsNullOrEmpty(mapFileName))
                    mapFileName = MakeGNUSafePath(Path.ChangeExtension(output, ".map"));

                commandLineBuilder.Append(" -Wl,-Map=" + mapFileName);
            }

            if (!string.IsNullOrEmpty(ExplicitSysroot))
                commandLineBuilder.Append(" --sysroot=" + MakeGNUSafePath(ExplicitSysroot) + " ");

            var gcc = BuildToolchainSpecificFlagsPrefix();

            commandLineBuilder.Append(" " + gcc);

            // The --start-group/--end-group pair lets the GNU linker rescan the enclosed archives
            // to resolve circular references between them.
            if (useGroups)
                commandLineBuilder.Append(" -Wl,--start-group");

            string currentDir = Environment.CurrentDirectory;

            // Used below as the base when turning rooted rpaths into $ORIGIN-relative ones.
            string outputDir = Path.GetDirectoryName(output);

            // Each non-empty item spec is made relative if rooted. The unescaped form is recorded
            // as an input, and the GNU-safe form goes on the command line.
            foreach (var i in Sources)
            {
                string srcItem = i.ItemSpec;
                if (!string.IsNullOrEmpty(srcItem))
                {
                    if (Path.IsPathRooted(srcItem))
                        srcItem = GetRelativeFilePath(currentDir, srcItem);

                    inputs.Add(srcItem);
                    srcItem = MakeGNUSafePath(srcItem);
                    commandLineBuilder.Append(" ");
                    commandLineBuilder.Append(srcItem);
                }
            }

            // The library-name switch is formatted from the first item's own metadata value. An
            // empty result adds nothing.
            var inputSwitchValue = Sources[0].GetMetadata(additionalInputSwitch.Name);
            string inputSwitchCommandLine = additionalInputSwitch.ToCommandLineArgs(inputSwitchValue);
            if (!string.IsNullOrEmpty(inputSwitchCommandLine))
            {
                commandLineBuilder.Append(" ");
                commandLineBuilder.Append(inputSwitchCommandLine);
            }

            string linkerScript = Sources[0].GetMetadata("LinkerScript");

            // The null-conditional leaves actualLinkerScripts null when ImplicitLinkerScripts is
            // null, and the check below then skips all implicit-script handling.
            var actualLinkerScripts = ImplicitLinkerScripts?.Where(s => s.GetMetadata("ExcludedFromBuild")?.ToLower() != "true").Select(s => s.ItemSpec).ToArray();
            if(actualLinkerScripts != null && actualLinkerScripts.Length > 0)
            {
                if (!string.IsNullOrEmpty(linkerScript))
                {
                    // When an explicit script is set, only a warning is logged if it differs from
                    // the first implicit one, comparing full paths case-insensitively. No -T
                    // option is appended here.
                    if (Path.GetFullPath(linkerScript).ToLower() != Path.GetFullPath(actualLinkerScripts[0]).ToLower())
                        Log.LogWarning("Explicit linker script in project properties ({0}) overrides the ones included in Solution Explorer", linkerScript);
                }
                else
                {
                    // With several candidates a warning is logged, and the first remaining script
                    // is then passed to the linker.
                    if (actualLinkerScripts.Length > 1)
                        Log.LogWarning("Multiple linker script files included in the project. None of them will be used in linking. Please exclude mark the unnecessary ones as 'Excluded from build'");

                    linkerScript = actualLinkerScripts[0];
                    commandLineBuilder.Append(" ");
                    commandLineBuilder.Append(new SmartSwitchTask.SmartToolSwitch.String("LinkerScript", "-", "T", true).ToCommandLineArgs(linkerScript));
                }
            }

            // Empty entries are skipped. Entries starting with $ORIGIN or '/' are kept as they
            // are. Other rooted paths become $ORIGIN plus their path relative to the output
            // directory. Relative entries get $ORIGIN prepended directly, and backslashes become
            // '/'.
            if (RPATH != null)
            {
                List<string> relativeRPATH = new List<string>();                

                foreach(var rp in RPATH)
                {
                    if (string.IsNullOrEmpty(rp))
                        continue;

                    string path;
                    if (rp.StartsWith("$ORIGIN"))
                        path = rp;
                    else if (rp[0] == '/')
                        path = rp;

                    else if (Path.IsPathRooted(rp))
                        path = "$ORIGIN" + GetRelativeFilePath(outputDir, rp).Replace('\\', '/');
                    else 
                        path = "$ORIGIN" + rp.Replace('\\', '/');

                    relativeRPATH.Add(path);
                }

                foreach (var rp in relativeRPATH.Distinct())
                {
                    commandLineBuilder.Append(" ");
                    // Single quotes keep the shell from expanding $ORIGIN, so the literal token
                    // reaches the linker. Distinct above avoids repeating the same rpath.
                    commandLineBuilder.AppendFormat("-Wl,--rpath='{0}'", rp);
                }
            }

            // Each non-empty ';'-separated entry is appended through TransformPath and recorded
            // untransformed as an input.
            if (!string.IsNullOrEmpty(additionalExports))
                foreach (var item in additionalExports.Split(';').Where(i => i != ""))
                {
                    commandLineBuilder.Append(" ");
                    commandLineBuilder.Append(new SmartSwitchTask.FlagFormattingContext().TransformPath(item));
                    inputs.Add(item);
                }

            if (useGroups)
                commandLineBuilder.Append(" -Wl,--end-group");

            // Flags from referenced projects come after the group end, so they sit outside any
            // --start-group rescanning.
            var projectRefs = BuildFlagsFromProjectReferences();
            if (!string.IsNullOrEmpty(projectRefs))
            {
                commandLineBuilder.Append(" ");
                commandLineBuilder.Append(projectRefs);
            }

            // For remote makefile builds with references, a linker dependency database is written.
            // It records each referenced project's up-to-date database file with its last write
            // time, skipping references whose file is not set or does not exist.
            if (!string.IsNullOrEmpty(RemoteBuildMakefile) && ReferencedProjectOutputs != null && ReferencedProjectOutputs.Length > 0)
            {
                var dependencyRecord = new FastDependencyDatabase(FenteRel.FastDependencyDatabase.DependencyRecordSource.Linker);
                foreach (var reference in ReferencedProjectOutputs)
                {
                    string depFile = reference.GetMetadata("FastUpToDateCheckDatabaseFile");
                    if (!string.IsNullOrEmpty(depFile))
                    {
                        string projectDir = reference.GetMetadata("DefiningProjectDir");
                        // A relative database path is resolved against the referencing item's
                        // DefiningProjectDir.
                        if (!Path.IsPathRooted(depFile))
                            depFile = Path.Combine(projectDir, depFile);

                        if (!string.IsNullOrEmpty(depFile) && File.Exists(depFile))
                            dependencyRecord.AddRecord(depFile, File.GetLastWriteTime(depFile));
                    }
                }

                dependencyRecord.Save(FastUpToDateCheckDatabaseFile, true, true);
            }

            // The linker script, explicit or implicit, is recorded as an input together with the
            // objects and extra inputs.
            if (!string.IsNullOrEmpty(linkerScript))
                inputs.Add(linkerScript);

            // The response file sits beside the output, e.g. "bin/app.elf" gives
            // "bin/app.link.rsp". The map message uses the full map path.
            var invocation = new SimpleToolInvocation(commandLineBuilder.ToString(), output, Path.ChangeExtension(output, ".link.rsp"), inputs)
                { MessagesWhenDone = mapFileName == null ? null : new[] { string.Format("Map file saved to file://{0}", Path.GetFullPath(mapFileName)) } };

            // For an optional post-link step, both $< and $@ in the arguments become the output
            // path, and $* becomes the complete link command line. For example, "$< -o $@.bin"
            // with output "bin/app.elf" gives "bin/app.elf -o bin/app.elf.bin".
            string postTool = Sources[0].GetMetadata("CustomPostLinkTool");
            if(!string.IsNullOrEmpty(postTool))
            {
                string args = Sources[0].GetMetadata("CustomPostLinkArguments") ?? "";
                args = args.Replace("$<", output).Replace("$@", output).Replace("$*", commandLineBuilder.ToString());
                invocation.CustomStep = new CustomStep { Executable = postTool, Arguments = args };
            }
            return new[] { invocation };
        }

        protected override void OnOutputOutOfDate(SimpleToolInvocation inv, string status)
        {
            Log.LogMessage(MessageImportance.Low, "Re-linking {0} due to {1}", inv.Output, status);
        }

        protected override string GetPreInvocationMessage(SimpleToolInvocation inv)
        {
            string output = inv.Output.Replace('\\', '/');
            return $"Linking {output}...";
        }
    }

    /// <summary>
    /// Writes a header for embedded binary resources and regenerates it only when a source is newer
    /// than the existing file. For each resource the header declares _start, _end and _size
    /// symbols. Under C++ it adds, unless CUSTOM_EMBEDDED_RESOURCE_CLASS is defined, an
    /// EmbeddedResource template and a static instance per resource in namespace EmbeddedResources.
    /// </summary>
    public class GenerateResourceHeader : Microsoft.Build.Utilities.Task
    {
        [Required]
        public ITaskItem[] Sources { get; set; }

        [Required]
        public string OutputFile { get; set; }

        public override bool Execute()
        {
            try
            {
                // A missing header is always generated. An existing one is kept when no existing
                // source has a strictly later write time. Missing sources only produce a warning
                // and do not force regeneration.
                if (File.Exists(OutputFile))
                {
                    bool sourcesUpdated = false;
                    DateTime timestamp = File.GetLastWriteTime(OutputFile);

                    foreach (var src in Sources)
                    {
                        if (!File.Exists(src.ItemSpec))
                        {
                            Log.LogWarning("Missing " + src.ItemSpec);
                            continue;
                        }

                        if (File.GetLastWriteTime(src.ItemSpec) > timestamp)
                        {
                            sourcesUpdated = true;
                            break;
                        }
                    }

                    if (!sourcesUpdated)
                        return true;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(OutputFile));

                using (var output = File.CreateText(OutputFile))
                {
                    output.WriteLine("#pragma once");
                    output.WriteLine();

                    List<string> bareNames = new List<string>();

                    foreach (var source in Sources)
                    {
                        string bareName = ObraVik.MSBuild.BuildHelper.ExtractBinarySymbolName(source.ItemSpec);
                        bareNames.Add(bareName);

                        // The symbols are declared as extern void* variables, so the template
                        // below can take their addresses as non-type template arguments.
                        output.WriteLine($"extern void *{bareName}_start, *{bareName}_end, *{bareName}_size;");
                    }

                    output.WriteLine("#ifdef __cplusplus");

                    output.WriteLine("#ifndef CUSTOM_EMBEDDED_RESOURCE_CLASS");
                    output.WriteLine("template <void **_Start, void **_End, void **_Size> class EmbeddedResource");
                    output.WriteLine("{");
                    output.WriteLine("public:");
                    output.WriteLine("\tvoid *data() { return _Start; }");
                    output.WriteLine("\tvoid *end() { return _End; }");
                    // size() converts the address of the _size symbol, not a stored value, to
                    // unsigned, so it yields the length only where that symbol's address encodes
                    // it.
                    output.WriteLine("\tunsigned size()  { return (unsigned)_Size; }");
                    output.WriteLine("};");
                    output.WriteLine("#endif");

                    output.WriteLine();
                    output.WriteLine("namespace EmbeddedResources");
                    output.WriteLine("{");
                    foreach (string bareName in bareNames)
                    {
                        string id = bareName;
                        // A leading "_binary_" (8 characters) is stripped for the C++ name, e.g.
                        // "_binary_logo_png" becomes "logo_png", while the template arguments keep
                        // the full symbol name.
                        if (bareName.StartsWith("_binary_"))
                            id = bareName.Substring(8);

                        output.WriteLine($"\tstatic EmbeddedResource<&{bareName}_start, &{bareName}_end, &{bareName}_size> {id};");
                    }
                    output.WriteLine("}");

                    output.WriteLine("#endif");
                }

                return true;
            }
            catch (Exception ex)
            {
                // A partly written header is deleted so the timestamp check above cannot treat it
                // as current on the next build. Any deletion error is ignored so that the original
                // exception is the one logged.
                if (File.Exists(OutputFile))
                {
                    try
                    {
                        File.Delete(OutputFile);
                    }
                    catch
                    {
                    }
                }
                SmartSwitchTask.LogErrorFromExceptionEx(Log, ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Runs an arbitrary prefixed GNU tool whose command is given as a make-style template. ".exe"
    /// is appended to the tool name only for local builds, where RemoteBuildMakefile is empty.
    /// </summary>
    public class GenericGNUTool : ObraVikSimpleTask 
    {       
        [Required]
        public string ToolExeNameBase { get; set; }

        protected override string ToolName
        {
            get
            {
                string result = ToolchainPrefix + ToolExeNameBase;
                if (string.IsNullOrEmpty(RemoteBuildMakefile))
                    result += ".exe";

                return result;
            }
        }

        [Required]
        public ITaskItem[] Sources { get; set; }
        [Required]
        public string PrimaryOutput { get; set; }
        [Required]
        public string CommandFormat { get; set; }
        [Required]
        public string ResponseFileTag { get; set; }
        /// <summary>
        /// When true, PrimaryOutput must list one ';'-separated output per source, matched by
        /// position.
        /// </summary>
        [Required]
        public bool RepeatForEachSource { get; set; }

        /// <summary>
        /// Produces either one invocation per source or a single invocation over all sources. A
        /// null or empty Sources array throws instead of returning nothing.
        /// </summary>
        protected override SimpleToolInvocation[] BuildInvocations()
        {
            if (Sources == null || Sources.Length == 0)
                throw new Exception("No sources provided for custom command");

            if (RepeatForEachSource)
            {
                string[] outputs = PrimaryOutput?.Split(';');
                // A null PrimaryOutput makes outputs null, and the null length compares unequal,
                // so it also throws. Two sources need e.g. "a.bin;b.bin".
                if (outputs?.Length != Sources.Length)
                    throw new Exception("Mismatching lengths of source/output lists");
                List<SimpleToolInvocation> result = new List<SimpleToolInvocation>();
                for (int i = 0; i < Sources.Length; i++)
                    result.Add(DoBuildInvocation(Sources[i], new[] { Sources[i] }, outputs[i]));

                return result.ToArray();
            }
            else
            {
                // In the single-invocation form the first source supplies $<, and all sources
                // supply $^.
                return new[] { DoBuildInvocation(Sources.First(), Sources, PrimaryOutput) };
            }
        }

        public string AdditionalOptions { get; set; }

        /// <summary>
        /// Replaces $&lt; with the given source, $@ with the output (made relative if rooted), and
        /// $^ with all sources joined by spaces, each in GNU-safe form. AdditionalOptions is
        /// appended last. With output "app.bin" and tag "objcopy" the response file is
        /// "app.objcopy.rsp". Inputs are the raw item specs.
        /// </summary>
        private SimpleToolInvocation DoBuildInvocation(ITaskItem source, ITaskItem[] allSources, string output)
        {
            string commandLine = CommandFormat;
            if (Path.IsPathRooted(output))
                output = GetRelativeFilePath(Environment.CurrentDirectory, output);

            if (commandLine.Contains("$<"))
                commandLine = commandLine.Replace("$<",  MakeGNUSafePath(source.ItemSpec));

            if (commandLine.Contains("$@"))
                commandLine = commandLine.Replace("$@", MakeGNUSafePath(output));

            if (commandLine.Contains("$^"))
                commandLine = commandLine.Replace("$^", string.Join(" ", allSources.Select(s => MakeGNUSafePath(s.ItemSpec)).ToArray()));

            if (!string.IsNullOrEmpty(AdditionalOptions))
                commandLine += " " + AdditionalOptions;

            return new SimpleToolInvocation(commandLine, output,
                Path.ChangeExtension(output, string.Format(".{0}.rsp", ResponseFileTag)), allSources.Select(s => s.ItemSpec));
        }
    }

    /// <summary>
    /// Gathers preprocessor macros, include directories and forced includes exported by referenced
    /// projects, with duplicates removed. With no references it succeeds and leaves all three
    /// outputs unset, i.e. null.
    /// </summary>
    public class ImportCompilationSettingsFromReferences : Microsoft.Build.Utilities.Task
    {
        public ITaskItem[] ReferencedProjectOutputs { get; set; }

        [Output] public string[] ResolvedIncludePaths { get; set; }
        [Output] public string[] ResolvedForcedIncludes { get; set; }
        [Output] public string[] ResolvedPreprocessorMacros { get; set; }

        public override bool Execute()
        {
            try
            {

                if (ReferencedProjectOutputs == null || ReferencedProjectOutputs.Length == 0)
                    return true;

                List<string> macros = new List<string>();
                List<string> includePaths = new List<string>();
                List<string> forcedIncludes = new List<string>();

                foreach (var reference in ReferencedProjectOutputs)
                {
                    string projectDir = reference.GetMetadata("DefiningProjectDir");
                    if (!string.IsNullOrEmpty(projectDir))
                    {
                        string relativeDir = ObraVikTask.GetRelativeFilePath(Environment.CurrentDirectory, projectDir);
                        // Macro definitions are copied as written, skipping empty segments. Paths
                        // go through AddOptionFromRelativePath with an empty prefix.
                        foreach (var path in (reference.GetMetadata("ExportedPreprocessorDefinitions") ?? "").Split(';'))
                        {
                            if (!string.IsNullOrEmpty(path))
                                macros.Add(path);
                        }

                        foreach (var path in (reference.GetMetadata("ExportedIncludeDirs") ?? "").Split(';'))
                            ObraVikTask.AddOptionFromRelativePath(includePaths, relativeDir, projectDir, path, "");

                        foreach (var path in (reference.GetMetadata("ExportedForcedIncludes") ?? "").Split(';'))
                            ObraVikTask.AddOptionFromRelativePath(forcedIncludes, relativeDir, projectDir, path, "");
                    }
                }


                ResolvedIncludePaths = includePaths.Distinct().ToArray();
                ResolvedForcedIncludes = forcedIncludes.Distinct().ToArray();
                ResolvedPreprocessorMacros = macros.Distinct().ToArray();

                return true;
            }
            catch(Exception ex)
            {
                SmartSwitchTask.LogErrorFromExceptionEx(Log, ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Maps each distinct raw GNU include directory to a local path once, then rewrites every
    /// source's AdditionalIncludeDirectories with the mapped values. Directories that map to null
    /// or empty are dropped. SourcesWithAdjustedPaths is the same array, so its items are the
    /// modified inputs.
    /// </summary>
    public class ResolveGNUIncludeDirectories : Microsoft.Build.Utilities.Task
    {

        class DirectoryContext
        {
            /// <summary>
            /// Stays null when no rule below maps the directory. Null entries are filtered out when
            /// the metadata is rewritten.
            /// </summary>
            public string MappedDirectory;
        }

        [Required]
        public ITaskItem [] SourcesWithRawPaths { get; set; }
        [Output]
        public ITaskItem[] SourcesWithAdjustedPaths { get; set; }
        [Required]
        public string ObraVikSettingsFile { get; set; }
        public string Sysroot { get; set; }

        public string TestFrameworkSubdirectory { get; set; }
        public string TestFrameworkPath { get; set; }

        public bool IsRemoteBuild { get; set; }
        public string ProjectDir { get; set; }

        public override bool Execute()
        {
            try
            {
                SourcesWithAdjustedPaths = SourcesWithRawPaths;
                Dictionary<string, DirectoryContext> dict = new Dictionary<string, DirectoryContext>();

                // The dictionary indexer collapses a directory shared by several sources into one
                // entry, so it is resolved only once.
                foreach (var src in SourcesWithRawPaths)
                    foreach (var path in src.GetMetadata("AdditionalIncludeDirectories").Split(';'))
                        if(path != "")
                            dict[path] = new DirectoryContext();

                using (var helper = new ObraVik.MSBuild.BuildHelper(ObraVikSettingsFile))
                {
                    foreach (var dir in dict)
                    {
                        try
                        {
                            // For remote builds, a directory under TestFrameworkSubdirectory is
                            // re-rooted at TestFrameworkPath, e.g. "TF/include" with subdirectory
                            // "TF" maps to TestFrameworkPath combined with "include".
                            if(IsRemoteBuild && !string.IsNullOrEmpty(TestFrameworkSubdirectory) && !string.IsNullOrEmpty(TestFrameworkPath) 
                                && dir.Key.StartsWith(TestFrameworkSubdirectory + '/'))
                            {
                                dir.Value.MappedDirectory = Path.Combine(TestFrameworkPath, dir.Key.Substring(TestFrameworkSubdirectory.Length + 1));
                            }
                            else if (dir.Key.StartsWith("=") && !string.IsNullOrEmpty(Sysroot))
                            {
                                // A leading '=' marks a sysroot-relative path, e.g.
                                // "=/usr/include" becomes Sysroot combined with "usr/include".
                                // This applies only when Sysroot is set.
                                dir.Value.MappedDirectory = Path.Combine(Sysroot, dir.Key.TrimStart('=', '/'));
                            }
                            else if (dir.Key == ".")
                            {
                                dir.Value.MappedDirectory = ProjectDir;
                            }
                            else
                            {
                                // Any other directory is translated by the helper built from the
                                // settings file.
                                dir.Value.MappedDirectory = helper.GCCSourcePathToLocalSourcePath(dir.Key, true);
                            }

                            // If still unmapped, a path that does not start with a slash and has
                            // no drive letter is taken as relative to ProjectDir, e.g. "inc" with
                            // "C:\proj\" gives "C:\proj\inc".
                            if (dir.Value.MappedDirectory == null && !string.IsNullOrEmpty(dir.Key) && dir.Key[0] != '\\' && dir.Key[0] != '/')
                            {
                                if(dir.Key.Length < 2 || dir.Key[1] != ':')
                                    dir.Value.MappedDirectory = ProjectDir.TrimEnd('\\') + '\\' + dir.Key;
                            }

                            if(dir.Value.MappedDirectory != null)
                            {
                                // A trailing "/." or "\." is cut off, e.g. "C:\proj\." becomes
                                // "C:\proj".
                                if (dir.Value.MappedDirectory.EndsWith(@"/.") || dir.Value.MappedDirectory.EndsWith(@"\."))
                                    dir.Value.MappedDirectory = dir.Value.MappedDirectory.Substring(0, dir.Value.MappedDirectory.Length - 2);
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                foreach (var src in SourcesWithRawPaths)
                {
                    // Every non-empty key was added to the dictionary above, so the lookup cannot
                    // miss.
                    string[] paths = src.GetMetadata("AdditionalIncludeDirectories").Split(';')
                        .Where(d => d != "")
                        .Select(d => dict[d].MappedDirectory)
                        .Where(d => !string.IsNullOrEmpty(d)).ToArray();

                    src.SetMetadata("AdditionalIncludeDirectories", string.Join(";", paths));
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
