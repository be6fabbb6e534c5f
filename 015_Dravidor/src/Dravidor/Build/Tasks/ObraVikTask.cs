/*
 * Provides a base for MSBuild tasks that run an external GNU-style tool. Execute resolves the tool
 * path, builds a BuildHelper from ObraVikSettingsFile when RequiresBuildHelper is set, optionally
 * prepares a dependency database, and then hands control to the subclass's DoExecuteOrThrow. While
 * the tool runs, each output line passes through LogEventsFromTextOutput, where the BuildHelper
 * parses it into an error, warning or note that is logged with file, line and column; lines it
 * does not recognise fall back to the base handler. The BuildHelper lives only for one Execute
 * call and is disposed in its finally block, and static helpers reshape paths into forward-slash,
 * quoted or relative forms for command lines.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using ObraVik.MSBuild;

namespace Dravidor.Build.Tasks
{
    /// <summary>
    /// Base for tasks that run a GNU-style tool and turn each line of its output into MSBuild
    /// errors, warnings or messages through a BuildHelper built from ObraVikSettingsFile.
    /// </summary>
    public abstract class ObraVikTask : SmartSwitchTask
    {
        public ObraVikTask()
        {
            // Called before any member touches ObraVik types, so their assemblies can be
            // resolved when first used.
            ObraVikAssemblyLocator.Initialize();
        }

        /// <summary>
        /// Swaps the extension and turns every backslash into a forward slash, so obj\a.c with .o
        /// gives obj/a.o.
        /// </summary>
        public static string ChangeExtension(string path, string newExt)
        {
            return Path.ChangeExtension(path, newExt).Replace('\\', '/');
        }

        /// <summary>
        /// Set near the start of Execute and cleared in its finally block, so it is non-null only
        /// during a tool run; LogEventsFromTextOutput skips parsing whenever it is null.
        /// </summary>
        protected ObraVik.MSBuild.BuildHelper _BuildHelper;
        /// <summary>
        /// A subclass can clear this before Execute to skip creating the BuildHelper, in which case
        /// every output line goes straight to the base logger.
        /// </summary>
        protected bool RequiresBuildHelper = true;

        protected static bool IsMetadataTrue(ITaskItem item, string key)
        {
            string val = item.GetMetadata(key);
            if (val == null)
                return false;
            // The comparison is case-insensitive through ToLower, so True and TRUE count while 1
            // or yes do not.
            return val.ToLower() == "true";
        }

        /// <summary>
        /// Becomes true once any output line parses as an error and is never reset within the task
        /// instance.
        /// </summary>
        protected bool ErrorLinesReported { get; private set; }

        /// <summary>
        /// Returns true when the message was logged here and false for any other type, so the
        /// caller can log the raw line itself. Errors and warnings keep their file, line and
        /// column; notes and file-transfer progress are logged as high-importance text built by
        /// FormatUsingVSFormat.
        /// </summary>
        public static bool LogParsedMessage(TaskLoggingHelper log, BuildHelper.ParsedBuildMessage parsedMsg)
        {

            switch (parsedMsg.Type)
            {
                case BuildHelper.BuildMessageType.Error:
                    log.LogError("", "", "", parsedMsg.File, parsedMsg.Line, parsedMsg.Column, 0, 0, parsedMsg.Message);
                    return true;
                case BuildHelper.BuildMessageType.Warning:
                    log.LogWarning("", "", "", parsedMsg.File, parsedMsg.Line, parsedMsg.Column, 0, 0, parsedMsg.Message);
                    return true;
                case BuildHelper.BuildMessageType.Note:
                case BuildHelper.BuildMessageType.FileTransferProgress:
                    log.LogMessage(MessageImportance.High, parsedMsg.FormatUsingVSFormat());
                    return true;
            }
            return false;
        }

        protected override void LogEventsFromTextOutput(string singleLine, MessageImportance messageImportance)
        {
            if (_BuildHelper != null)
            {
                // TryParseOutputLine takes the line by ref, so the fallback call below logs
                // whatever form the parser left it in.
                BuildHelper.ParsedBuildMessage parsedMsg = _BuildHelper.TryParseOutputLine(ref singleLine);
                if (parsedMsg.Type == BuildHelper.BuildMessageType.Error)
                    ErrorLinesReported = true;
                if (LogParsedMessage(Log, parsedMsg))
                    return;
            }

            // Unrecognised lines are logged at High importance whatever importance was passed in,
            // so raw tool output stays visible at normal verbosity.
            base.LogEventsFromTextOutput(singleLine, MessageImportance.High);
        }

        /// <summary>
        /// Both output streams are decoded as UTF-8 rather than the system code page, so the tool's
        /// output is expected in UTF-8.
        /// </summary>
        protected override Encoding StandardErrorEncoding
        {
            get
            {
                return Encoding.UTF8;
            }
        }
        protected override Encoding StandardOutputEncoding
        {
            get
            {
                return Encoding.UTF8;
            }
        }

        public string ToolchainPrefix
        {
            get;
            set;
        }

        /// <summary>
        /// When set, it is added to the tool's PATH through EnvironmentOverride.
        /// </summary>
        public string ExtraPath
        {
            get;
            set;
        }

        /// <summary>
        /// Passed to the BuildHelper constructor in Execute.
        /// </summary>
        [Required]
        public string ObraVikSettingsFile
        {
            get;
            set;
        }

        /// <summary>
        /// When set, Execute marks this database dirty before the tool runs and saves a fresh one
        /// after it succeeds, but only for local builds whose subclass picks a dependency record
        /// type.
        /// </summary>
        public string FastUpToDateCheckDatabaseFile
        {
            get;
            set;
        }

        /// <summary>
        /// Converts to forward slashes and wraps a path containing a space in double quotes unless
        /// it already starts with one, so C:\My Dir\a.c becomes "C:/My Dir/a.c" with the quotes.
        /// </summary>
        protected static string MakeGNUSafePath(string path)
        {
            path = path.Replace('\\', '/');
            if (path.Contains(" ") && path[0] != '\"')
                path = "\"" + path + "\"";
            return path;
        }

        protected override StringDictionary EnvironmentOverride
        {
            get
            {
                // Returning null leaves the tool's environment untouched; otherwise PATH is given
                // as %PATH% followed by a semicolon and ExtraPath.
                if (ExtraPath == null)
                    return null;

                return new StringDictionary { { "PATH", "%PATH%;" + ExtraPath } };
            }
        }

        protected FenteRel.FastDependencyDatabase DependencyDatabase { get; private set; }
        /// <summary>
        /// Subclasses override this to opt in; the default None keeps DependencyDatabase null, so
        /// Execute neither marks nor saves the database file.
        /// </summary>
        protected virtual FenteRel.FastDependencyDatabase.DependencyRecordSource DependencyRecordType { get { return FenteRel.FastDependencyDatabase.DependencyRecordSource.None; } }

        /// <summary>
        /// When non-empty the build is remote: Execute uses ToolName as it is without checking for
        /// a local file, and skips the dependency database.
        /// </summary>
        public string RemoteBuildMakefile { get; set; }

        public static string EscapeEchoArgument(string str)
        {
            // Backslashes and double quotes get a backslash in front and each $ becomes \$$, so
            // a"b$c becomes a\"b\$$c.
            return str.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$$");
        }

        /// <summary>
        /// Each subclass runs the tool at the given path here and reports failure by throwing.
        /// </summary>
        protected abstract void DoExecuteOrThrow(string tool);
        public override bool Execute()
        {
            try
            {
                string tool = null;
                if (string.IsNullOrEmpty(RemoteBuildMakefile))
                {
                    // A local build needs the tool under ToolPath; a missing file fails the task
                    // with a Missing error before anything else runs.
                    tool = Path.GetFullPath(Path.Combine(ToolPath, ToolName));
                    if (!File.Exists(tool))
                        throw new Exception("Missing " + tool);
                }
                else
                    tool = ToolName;

                if (RequiresBuildHelper)
                    _BuildHelper = new ObraVik.MSBuild.BuildHelper(ObraVikSettingsFile);
                // MarkDirty runs before the tool starts and Save runs only after DoExecuteOrThrow
                // returns, so a failed run never reaches Save; any error while marking is
                // swallowed.
                if (!string.IsNullOrEmpty(FastUpToDateCheckDatabaseFile) && string.IsNullOrEmpty(RemoteBuildMakefile) && DependencyRecordType != FenteRel.FastDependencyDatabase.DependencyRecordSource.None)
                {
                    try
                    {
                        FenteRel.FastDependencyDatabase.MarkDirty(FastUpToDateCheckDatabaseFile, true, false);
                    }
                    catch
                    {
                    }
                    DependencyDatabase = new FenteRel.FastDependencyDatabase(DependencyRecordType);
                }

                DoExecuteOrThrow(tool);

                if (DependencyDatabase != null)
                    DependencyDatabase.Save(FastUpToDateCheckDatabaseFile, true, true);
                return true;
            }
            catch (Exception ex)
            {
                // A ToolFailedException after errors were already logged ends the task without a
                // second error; every other exception is logged before returning false.
                if (ex is ToolFailedException && HasLoggedErrors)
                    return false;
                LogErrorFromExceptionEx(Log, ex);
                return false;
            }
            finally
            {
                // Runs on success and failure alike, so the helper never outlives this call.
                if (_BuildHelper != null)
                    _BuildHelper.Dispose();
                _BuildHelper = null;
            }
        }

        protected class ToolFailedException : Exception
        {
            public ToolFailedException(string msg) : base(msg) { }
        }

        /// <summary>
        /// Memoises last-write times per tool-reported path, first mapping each path to a local one
        /// through the BuildHelper; a missing local file is stored as DateTime.MaxValue, which
        /// compares later than any real timestamp.
        /// </summary>
        protected class TimestampCache
        {
            BuildHelper _BuildHelper;
            public TimestampCache(BuildHelper buildHelper) { _BuildHelper = buildHelper; }
            struct TimestampAndLocalPath
            {
                public DateTime Timestamp;
                public string LocalPath;
            }

            Dictionary<string, TimestampAndLocalPath> _KnownTimestamps = new Dictionary<string, TimestampAndLocalPath>();

            public DateTime GetLastModificationTime(string filePath, out string localPath)
            {
                TimestampAndLocalPath tsp;
                if (_KnownTimestamps.TryGetValue(filePath, out tsp))
                {
                    localPath = tsp.LocalPath;
                    return tsp.Timestamp;
                }

                tsp.LocalPath = localPath = _BuildHelper.GCCSourcePathToLocalSourcePath(filePath, false);

                if (filePath == null || !File.Exists(localPath))
                    tsp.Timestamp = DateTime.MaxValue;
                else
                    tsp.Timestamp = File.GetLastWriteTime(localPath);
                // Entries are kept for the cache's lifetime, so repeated lookups of a path return
                // the first time read and the same local path.
                _KnownTimestamps[filePath] = tsp;
                return tsp.Timestamp;
            }

            public DateTime GetLastModificationTime(string filePath)
            {
                string local;
                return GetLastModificationTime(filePath, out local);
            }
        };

        /// <summary>
        /// A relative input comes back unchanged; otherwise leading segments are compared
        /// case-insensitively, one .. is added per remaining directory segment, then the rest of
        /// the target. For C:\a\b and C:\a\c\d.h the segments C: and a match, giving ..\c\d.h.
        /// </summary>
        public static string GetRelativeFilePath(string directory, string absolutePath)
        {
            if (!Path.IsPathRooted(absolutePath))
                return absolutePath;

            char[] splitter = { '/', '\\' };
            directory = Path.GetFullPath(directory);
            absolutePath = Path.GetFullPath(absolutePath);

            string[] directoryParts = directory.Split(splitter, StringSplitOptions.RemoveEmptyEntries);
            string[] absolutePathParts = absolutePath.Split(splitter, StringSplitOptions.RemoveEmptyEntries);

            //Get all matching path parts from the beginning
            int matchCount = 0;
            for (; matchCount < Math.Min(directoryParts.Length, absolutePathParts.Length); matchCount++)
                if (string.Compare(directoryParts[matchCount], absolutePathParts[matchCount], true) != 0)
                    break;

            // With no shared first segment, as with two different drives, the full absolute path
            // is returned instead.
            if (matchCount == 0)
                return Path.GetFullPath(absolutePath);

            //Go up out of the relative path
            string relativePath = "";
            for (int i = matchCount; i < directoryParts.Length; i++)
                relativePath = Path.Combine(relativePath, "..");

            //Go down into the new file's path
            for (int i = matchCount; i < absolutePathParts.Length; i++)
                relativePath = Path.Combine(relativePath, absolutePathParts[i]);

            return relativePath;
        }

        /// <summary>
        /// Skips a null or empty path. Paths starting with / or = are kept as they are; a rooted
        /// path is made relative to baseDirFull and placed under baseDirRelative, and a relative
        /// one is just placed under baseDirRelative. With prefix -I, baseDirRelative .. and path
        /// inc, the option added is -I../inc.
        /// </summary>
        public static void AddOptionFromRelativePath(List<string> options, string baseDirRelative, string baseDirFull, string path, string prefix)
        {
            if (string.IsNullOrEmpty(path))
                return;

            if (path[0] != '/' && path[0] != '=')
            {
                if (Path.IsPathRooted(path))
                    path = Path.Combine(baseDirRelative, GetRelativeFilePath(baseDirFull, path));
                else
                    path = Path.Combine(baseDirRelative, path);
            }

            options.Add(prefix + MakeGNUSafePath(path));
        }

        /// <summary>
        /// Each item is turned into switches by BuildToolchainSpecificFlagsPrefix.
        /// </summary>
        public ITaskItem[] ToolchainSettingsContainers { get; set; }

        protected class CustomStep
        {
            public string Executable;
            public string Arguments;
        }

        /// <summary>
        /// For every container, ParseSwitchDefinitions is given ToolchainSettingsContainer and the
        /// item spec, and the resulting command line is appended with a trailing space so more
        /// flags can follow; with no containers the result is an empty string.
        /// </summary>
        protected string BuildToolchainSpecificFlagsPrefix()
        {
            StringBuilder sb = new StringBuilder();

            if (ToolchainSettingsContainers != null && ToolchainSettingsContainers.Length > 0)
                foreach (ITaskItem toolchainSettings in ToolchainSettingsContainers)
                {
                    string argCmd = BuildCommandLineForItem(ParseSwitchDefinitions("ToolchainSettingsContainer", new string[] { toolchainSettings.ItemSpec }), toolchainSettings, null, new FlagFormattingContext());
                    if (!string.IsNullOrEmpty(argCmd))
                    {
                        sb.Append(argCmd);
                        sb.Append(" ");
                    }
                }

            return sb.ToString();
        }
    };
}
