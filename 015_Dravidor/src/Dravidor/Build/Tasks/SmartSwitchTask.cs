/*
 * Base for tool tasks that turn MSBuild item metadata into command-line flags by reading XML rule
 * files. ParseSwitchDefinitions reads each rule file whose data source matches an item type and
 * creates one SmartToolSwitch for each property element it recognizes. BuildCommandLineForItem
 * then has each switch render the item's metadata value, or an override, and finishes with the
 * item's AdditionalOptions. FlagFormattingContext carries the separator and the optional path
 * rewriting used by every switch. A cancel flag and a logging helper that unwraps reflection
 * exceptions are shared with derived tasks.
 */
using System;
using System.IO;
using System.Reflection;
using System.Resources;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.Text;

namespace Dravidor.Build.Tasks
{
    public abstract class SmartSwitchTask : ToolTask
    {
        /// <summary>
        /// Semicolon-separated rule file paths; with the empty default, no switches are parsed
        /// unless the caller passes files.
        /// </summary>
        public string CommandLineSwitchDefinitionFiles { get; set; } = "";

        public SmartSwitchTask() : base(new ResourceManager("Dravidor.Build.Tasks.Properties.Resources", Assembly.GetExecutingAssembly()))
        {
        }

        protected override string GenerateFullPathToTool()
        {
            // The bare tool name is used as the tool path; no directory is searched here.
            return ToolName;
        }

        protected bool Canceled
        {
            get; private set;
        }

        /// <summary>
        /// The flag is set before the base cancellation, so derived code that polls Canceled sees
        /// it as soon as cancellation starts.
        /// </summary>
        public override void Cancel()
        {
            Canceled = true;
            base.Cancel();
        }
        protected SmartToolSwitch[] ParseSwitchDefinitions(string itemType, string[] switchFiles = null)
        {
            var rs = new List<SmartToolSwitch>();

            if (switchFiles == null)
                switchFiles = CommandLineSwitchDefinitionFiles.Split(';');

            foreach (var file in switchFiles)
            {
                if (file == "")
                    continue;

                try
                {
                    var doc = new XmlDocument();
                    doc.Load(file);
                    var nsMgr = new XmlNamespaceManager(doc.NameTable);
                    // Binding "x" to the root element's own namespace lets the XPath queries work
                    // whatever namespace a rule file declares.
                    nsMgr.AddNamespace("x", doc.DocumentElement.NamespaceURI);
                    var ds = doc.SelectSingleNode("x:Rule/x:Rule.DataSource/x:DataSource", nsMgr);
                    // Rule files for other item types, or with no DataSource element, are skipped
                    // silently.
                    if (ds == null || ds.Attributes["ItemType"]?.Value != itemType)
                        continue;

                    // A rule with no SwitchPrefix contributes no switches at all.
                    var switchPrefix = doc.DocumentElement.Attributes["SwitchPrefix"]?.Value;
                    if (string.IsNullOrEmpty(switchPrefix))
                        continue;

                    foreach (var nd in doc.DocumentElement.SelectNodes("*"))
                    {
                        var el = nd as XmlElement;
                        if (el?.Attributes == null)
                            continue;

                        var name = el.Attributes["Name"]?.Value;
                        if (name == null)
                            continue;
                        if (el.Name == "StringListProperty")
                        {
                            var nameSwitch = el.Attributes["Switch"]?.Value;
                            var nameSubtype = el.Attributes["Subtype"]?.Value;
                            // With SwitchPrefix "-" and Switch "I" every value gets "-I"; an empty
                            // Switch leaves the values bare. The subtypes "folder" and "file" mark
                            // the values as paths.
                            rs.Add(new SmartToolSwitch.StringList(name, string.IsNullOrEmpty(nameSwitch) ? "" : switchPrefix + nameSwitch, nameSubtype == "folder" || nameSubtype == "file"));
                        }
                        else if (el.Name == "EnumProperty")
                        {
                            // Enum values that lack either a Name or a Switch attribute are
                            // dropped.
                            var values = from XmlElement value in el.SelectNodes("x:EnumValue",nsMgr)
                                         where value.Attributes != null
                                         select new KeyValuePair<string, string>(value.Attributes["Name"]?.Value, value.Attributes["Switch"]?.Value) into kv where kv.Key != null && kv.Value != null select kv;
                            rs.Add(new SmartToolSwitch.Enum(name, switchPrefix, values));
                        }
                        else if(el.Name=="BoolProperty")
                        {
                            var valueForTrue = el.Attributes["Switch"]?.Value;
                            var valueForFalse = el.Attributes["ReverseSwitch"]?.Value;
                            // A boolean property with neither Switch nor ReverseSwitch cannot
                            // produce output, so it is left out.
                            if (valueForTrue != null || valueForFalse != null)
                                rs.Add(new SmartToolSwitch.Boolean(name, switchPrefix, valueForTrue, valueForFalse));
                        }
                        else if (el.Name == "StringProperty")
                        {
                            var nameSwitch = el.Attributes["Switch"]?.Value;
                            var nameSubtype = el.Attributes["Subtype"]?.Value;
                            // A StringProperty needs a Switch attribute to be added, though the
                            // attribute may be empty.
                            if (nameSwitch != null)
                                rs.Add(new SmartToolSwitch.String(name, switchPrefix, nameSwitch, nameSubtype == "folder" || nameSubtype == "file"));
                        }
                    }
                }
                catch(Exception ex)
                {
                    // A file that fails to load or parse only raises a warning; switches already
                    // added from it are kept, and the remaining files are still read.
                    Log.LogWarningFromException(ex);
                }
            }

            return rs.ToArray();
        }


        /// <summary>
        /// Switches render in array order, joined by the separator, which is a space by default.
        /// </summary>
        protected static string BuildCommandLineForItem(SmartToolSwitch[] switches, ITaskItem item, Dictionary<string, string> switchOverride = null, FlagFormattingContext ctx = default)
        { 
            var rs =  new StringBuilder();
            var sep = ctx.Separator ?? " ";

            foreach (var sw in switches)
            {
                string value = null;
                // An override entry wins even when its value is empty. A null override dictionary
                // makes the comparison null, which is not true, so the item metadata is used.
                if (switchOverride?.TryGetValue(sw.Name, out value) != true)
                    value = item.GetMetadata(sw.Name);

                var line = sw.ToCommandLineArgs(value, ctx);
                if (!string.IsNullOrEmpty(line))
                {
                    if (rs.Length > 0)
                        rs.Append(sep);
                    rs.Append(line);
                }
            }

            // AdditionalOptions always comes last. With separator "\n", "-O2 -g" becomes
            // "-O2\n-g".
            var extra = item.GetMetadata("AdditionalOptions");
            if (!string.IsNullOrEmpty(extra))
            {
                if (rs.Length > 0)
                    rs.Append(sep);
                if (sep != " ")
                    extra = extra.Replace(" ", sep);
                rs.Append(extra);
            }
            return rs.ToString();
        }

        /// <summary>
        /// Each nested TargetInvocationException's inner exception is logged in turn, stopping
        /// after the first inner exception of another type. The original exception is then logged
        /// as an error.
        /// </summary>
        public static void LogErrorFromExceptionEx(TaskLoggingHelper log, Exception ex)
        {
            log.LogMessage(MessageImportance.High, ex.GetType().FullName);
            log.LogMessage(MessageImportance.High, ex.ToString());

            for (var inner = ((ex as System.Reflection.TargetInvocationException)?.InnerException); inner != null; inner = (inner as System.Reflection.TargetInvocationException)?.InnerException)
            {
                log.LogMessage(MessageImportance.High, $"---Inner exception---");
                log.LogMessage(MessageImportance.High, inner.ToString());
            }
            log.LogErrorFromException(ex);
        }
        /// <summary>
        /// The default value applies no path rewriting and, since its Separator is null, joins
        /// flags with spaces.
        /// </summary>
        public struct FlagFormattingContext
        {
            /// <summary>
            /// True if resulting flags are relative to paths that depend on the current machine.
            /// </summary>
            public bool MakeAbsoluteLocalPaths;
            /// <summary>
            /// String that will be inserted between flags.
            /// </summary>
            public string Separator;
            /// <summary>
            /// Base directory for MakeAbsoluteLocalPaths transformation.
            /// </summary>
            public string BaseDirectory;

            /// <summary>
            /// Returns a fully qualified path for path, relatively to the current base directory if MakeAbsoluteLocalPaths is set and base directory is present.
            /// </summary>
            public string TransformPath(string path)
            {
                string result;
                // Paths starting with "=" are returned unchanged, with no quoting and no slash
                // conversion.
                if (path.StartsWith("="))
                    return path;
                // Quotes are trimmed before combining so that a quoted relative path resolves
                // under BaseDirectory.
                if (MakeAbsoluteLocalPaths && BaseDirectory != null)
                    path = Path.GetFullPath(Path.Combine(BaseDirectory, path.Trim('"')));
                // With BaseDirectory "C:\src" and path "inc dir", the result is "C:\src\inc dir",
                // which is quoted because of the space and becomes "\"C:/src/inc dir\"".
                if (path.Contains(" ") && !path.StartsWith("\""))
                    result = "\"" + path + "\"";
                else
                    result = path;

                return result.Replace('\\', '/');
            }
        }

        /// <summary>
        /// Describes how an item metadata value maps to the command line switch 
        /// </summary>
        protected abstract class SmartToolSwitch
        {
            public SmartToolSwitch(string name)
            {
                Name = name;
            }

            /// <summary>
            /// Converts a value to command-line arguments (one or more).
            /// </summary>
            public abstract string ToCommandLineArgs(string value, FlagFormattingContext ctx = default);

            public readonly string Name;

            /// <summary>
            /// Null values and non-path values pass through untouched.
            /// </summary>
            protected string TransformPath(string path, bool isPath, FlagFormattingContext ctx)
            {
                if (path == null || !isPath)
                    return path;
                return ctx.TransformPath(path);
            }


            public override string ToString() { return Name; }


            public class StringList : SmartToolSwitch
            {
                public StringList(string name, string prefix, bool isPath) : base(name)
                {
                    _Prefix = prefix;
                    _IsPath = isPath;
                }

                bool _IsPath;
                private readonly string _Prefix;

                public override string ToCommandLineArgs(string value, FlagFormattingContext ctx)
                {
                    // An empty value emits nothing. Otherwise each non-empty entry gets the
                    // prefix: "-I" with "a;;b" gives "-Ia -Ib".
                    if (string.IsNullOrEmpty(value))
                        return null;
                    var sep = ctx.Separator ?? " ";
                    var prefix = _Prefix;
                    // A prefix such as "-I " ending in spaces has them replaced by a non-space
                    // separator, so the switch and its value become separate arguments.
                    if (prefix.EndsWith(" ") && sep != " ")
                        prefix = prefix.TrimEnd(' ') + sep;

                    return string.Join(sep, value.Split(';').Where(v => v.Length > 0).Select(s => prefix + TransformPath(s, _IsPath, ctx)));

                }
            }

            public class Enum : SmartToolSwitch
            {
                private string _SwitchPrefix;

                /// <summary>
                /// When a value name repeats, its last switch wins.
                /// </summary>
                public Dictionary<string, string> _ValueToSwitchMap = new Dictionary<string, string>();
                public Enum(string name, string switchPrefix, IEnumerable<KeyValuePair<string, string>> valueToSwitchMap) : base(name)
                {
                    _SwitchPrefix = switchPrefix;
                    foreach (var kv in valueToSwitchMap)
                        _ValueToSwitchMap[kv.Key] = kv.Value;
                }

                public override string ToCommandLineArgs(string value, FlagFormattingContext ctx)
                {
                    // A mapped, non-empty switch gets the rule's prefix, with inner spaces turned
                    // into the separator. An unmapped value that starts with "-" is passed through
                    // as raw flags, and anything else emits nothing.
                    if (_ValueToSwitchMap.TryGetValue(value, out var sw) && !string.IsNullOrEmpty(sw))
                    {
                        if (ctx.Separator != " " && ctx.Separator != null)
                            sw = sw.Replace(" ", ctx.Separator);
                        return _SwitchPrefix + sw;
                    }

                    if (value.StartsWith("-"))
                        return value;

                    return null;
                }
            }

            public class Boolean : SmartToolSwitch
            {
                private string _ValueForTrue, _ValueForFalse, _SwitchPrefix;
                public Boolean(string name, string switchPrefix, string valueForTrue, string valueForFalse) : base(name)
                {
                    _SwitchPrefix = switchPrefix;
                    _ValueForTrue = valueForTrue;
                    _ValueForFalse = valueForFalse;
                }

                public override string ToCommandLineArgs(string value, FlagFormattingContext ctx)
                {
                    // The value must parse as a boolean, which ignores case, so "True" with Switch
                    // "g" and prefix "-" gives "-g". An unparsable value, or a side with no
                    // switch, emits nothing.
                    if (string.IsNullOrEmpty(value) || !bool.TryParse(value, out var val))
                        return null;
                    var sw = val ? _ValueForTrue : _ValueForFalse;
                    if (string.IsNullOrEmpty(sw))
                        return null;
                    return _SwitchPrefix + sw;
                }
            }

            public class String : SmartToolSwitch
            {
                private string _Prefix;
                private object _SwitchPrefix;
                private bool _IsPath;

                public String(string name, string switchPrefix, string prefix, bool isPath) : base(name)
                {
                    _SwitchPrefix = switchPrefix;
                    _Prefix = prefix;
                    _IsPath = isPath;
                }

                public override string ToCommandLineArgs(string value, FlagFormattingContext ctx = default)
                {
                    if (string.IsNullOrEmpty(value))
                        return null;
                    var sep = ctx.Separator ?? " ";
                    var prefix = _Prefix;
                    // With Switch "o " and separator "\n", the value "out.o" renders as
                    // "-o\nout.o" under prefix "-".
                    if (prefix.EndsWith(" ") && sep != " ")
                        prefix = prefix.TrimEnd(' ') + sep;

                    // An empty Switch attribute emits the value alone, without the rule's switch
                    // prefix.
                    if (!string.IsNullOrEmpty(prefix))
                        return _SwitchPrefix + prefix + TransformPath(value, _IsPath, ctx);
                    return TransformPath(value, _IsPath, ctx);
                }
            }
        }
    }
}
