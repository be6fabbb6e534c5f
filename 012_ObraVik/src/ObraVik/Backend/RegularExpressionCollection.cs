/*
 * Loads a fixed set of named regular expressions from RegularExpressions.xml in the plugin folder
 * and serves them through one static instance. The expressions are grouped into structs by area:
 * build messages, Android, Win32, Linux, GDB, toolchain tester and threads. Instance deserializes
 * the file, then Validate walks every group and throws on the first missing expression, naming the
 * field and the file. BuildGDBSessionProfile copies the GDB group's patterns into a
 * GDBSessionProfile.
 */
using System;
using System.Xml.Serialization;

namespace ObraVik.Backend
{
    public class RegularExpressionCollection
    {
        /// <summary>
        /// Each group is a struct, so a group element missing from the XML leaves all its fields
        /// null, and its Validate throws on the first one.
        /// </summary>
        public struct BuildMessageRegexes
        {
            public MeldeTia.SerializableRegex GCCMessage;
            public MeldeTia.SerializableRegex GCCInclusionMessage;
            public MeldeTia.SerializableRegex UndefinedReferenceMessage;
            public MeldeTia.SerializableRegex UndefinedReferenceMessage2;
            public MeldeTia.SerializableRegex MultipleDefinitionMessage;
            public MeldeTia.SerializableRegex GCCDetailedMessage;
            public MeldeTia.SerializableRegex GCCOtherMessage;
            public MeldeTia.SerializableRegex RecursiveMakeMessage;
            public MeldeTia.SerializableRegex MakeMessage;

            /// <summary>
            /// Checks run in field order and stop at the first null, with a message such as
            /// "Missing GCCMessage in RegularExpressions.xml". Only the file name appears in the
            /// message, not the full path.
            /// </summary>
            internal void Validate()
            {
                if (GCCMessage == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "GCCMessage", CollectionFileName));
                if (GCCInclusionMessage == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "GCCInclusionMessage", CollectionFileName));
                if (UndefinedReferenceMessage == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "UndefinedReferenceMessage", CollectionFileName));
                if (UndefinedReferenceMessage2 == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "UndefinedReferenceMessage2", CollectionFileName));
                if (MultipleDefinitionMessage == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "MultipleDefinitionMessage", CollectionFileName));
                if (GCCDetailedMessage == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "GCCDetailedMessage", CollectionFileName));
                if (GCCOtherMessage == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "GCCOtherMessage", CollectionFileName));
                if (RecursiveMakeMessage == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "RecursiveMakeMessage", CollectionFileName));
                if (MakeMessage == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "MakeMessage", CollectionFileName));
            }
        }

        public struct AndroidRegexes
        {
            public MeldeTia.SerializableRegex LogcatLine;
            public MeldeTia.SerializableRegex GDBServerLaunchedManually;
            public MeldeTia.SerializableRegex LocalModuleDefinition;
            public MeldeTia.SerializableRegex BuildExecutableInclusion;
            public MeldeTia.SerializableRegex AntError;

            /// <summary>
            /// Only nullness is checked. An entry that is present but never matches real output
            /// passes.
            /// </summary>
            internal void Validate()
            {
                if (LogcatLine == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "LogcatLine", CollectionFileName));
                if (GDBServerLaunchedManually == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "GDBServerLaunchedManually", CollectionFileName));
                if (LocalModuleDefinition == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "LocalModuleDefinition", CollectionFileName));
                if (BuildExecutableInclusion == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "BuildExecutableInclusion", CollectionFileName));
                if (AntError == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "AntError", CollectionFileName));
            }
        }

        public struct Win32Regexes
        {
            /// <summary>
            /// This group uses SerializableRegexNocase instead of SerializableRegex, and Validate
            /// checks it the same way.
            /// </summary>
            public MeldeTia.SerializableRegexNocase ThreadCreatedMessage;

            internal void Validate()
            {
                if (ThreadCreatedMessage == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "ThreadCreatedMessage", CollectionFileName));
            }
        }

        public struct LinuxRegexes
        {
            public MeldeTia.SerializableRegex LSLOutputLine;
            public MeldeTia.SerializableRegex VagrantBoxLink;

            internal void Validate()
            {
                if (LSLOutputLine == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "LSLOutputLine", CollectionFileName));
                if (VagrantBoxLink == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "VagrantBoxLink", CollectionFileName));
            }
        }

        public struct GDBRegexes
        {
            /// <summary>
            /// GDBVersion here and GDBVersion in ToolchainTesterRegexes are separate XML entries
            /// under different group elements, and each is checked by its own Validate.
            /// </summary>
            public MeldeTia.SerializableRegex GDBVersion;
            public MeldeTia.SerializableRegex RedHatGDBVersion;
            public MeldeTia.SerializableRegex LLDBVersion;
            public MeldeTia.SerializableRegex GDBDisassemblyLine;
            public MeldeTia.SerializableRegex LLDBDisassemblyLine;
            public MeldeTia.SerializableRegex LLDBDisassemblySymbol;

            /// <summary>
            /// BuildGDBSessionProfile reads all six of these fields, so each must be present.
            /// </summary>
            internal void Validate()
            {
                if (GDBVersion == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "GDBVersion", CollectionFileName));
                if (RedHatGDBVersion == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "RedHatGDBVersion", CollectionFileName));
                if (LLDBVersion == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "LLDBVersion", CollectionFileName));
                if (GDBDisassemblyLine == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "GDBDisassemblyLine", CollectionFileName));
                if (LLDBDisassemblyLine == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "LLDBDisassemblyLine", CollectionFileName));
                if (LLDBDisassemblySymbol == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "LLDBDisassemblySymbol", CollectionFileName));
            }
        }


        public struct ToolchainTesterRegexes
        {
            public MeldeTia.SerializableRegex GCCTarget;
            public MeldeTia.SerializableRegex GCCVersion;
            public MeldeTia.SerializableRegex GNUMakeVersion;
            public MeldeTia.SerializableRegex GDBTarget;
            public MeldeTia.SerializableRegex GDBVersion;

            /// <summary>
            /// GCCTarget and GDBTarget sit beside the version patterns in this group; a missing one
            /// fails the whole load just like any other group.
            /// </summary>
            internal void Validate()
            {
                if (GCCTarget == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "GCCTarget", CollectionFileName));
                if (GCCVersion == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "GCCVersion", CollectionFileName));
                if (GNUMakeVersion == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "GNUMakeVersion", CollectionFileName));
                if (GDBTarget == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "GDBTarget", CollectionFileName));
                if (GDBVersion == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "GDBVersion", CollectionFileName));
            }
        }

        public struct ThreadRegexes
        {
            /// <summary>
            /// Holds one Win32 pattern and three Unix variants, and Validate requires all four.
            /// </summary>
            public MeldeTia.SerializableRegex Win32Thread;
            public MeldeTia.SerializableRegex UnixThread;
            public MeldeTia.SerializableRegex UnixThread2;
            public MeldeTia.SerializableRegex UnixThread3;

            internal void Validate()
            {
                if (Win32Thread == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "Win32Thread", CollectionFileName));
                if (UnixThread == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "UnixThread", CollectionFileName));
                if (UnixThread2 == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "UnixThread2", CollectionFileName));
                if (UnixThread3 == null)
                    throw new Exception(string.Format("Missing {0} in {1}", "UnixThread3", CollectionFileName));
            }
        }

        /// <summary>
        /// Holds the last loaded collection; each reload replaces it.
        /// </summary>
        private static RegularExpressionCollection _Instance;
        /// <summary>
        /// Read from the XML like any public field and true by default. When the loaded file sets
        /// it to false, Instance reads, deserializes and validates the file again on every access.
        /// </summary>
        public bool LoadOnce = true;
        private const string CollectionFileName = "RegularExpressions.xml";
        /// <summary>
        /// Every group field is a struct and so never null, which lets the outer Validate call into
        /// each group without a check.
        /// </summary>
        public BuildMessageRegexes BuildMessages;
        public AndroidRegexes Android;
        public Win32Regexes Win32;
        public LinuxRegexes Linux;
        public GDBRegexes GDB;
        public ToolchainTesterRegexes ToolchainTester;
        public ThreadRegexes Threads;

        public static RegularExpressionCollection Instance
        {
            get
            {
                // With LoadOnce true, the first loaded object is returned from then on, so later
                // edits to the file are not seen.
                if ((_Instance != null) && _Instance.LoadOnce)
                    return _Instance;

                // The path comes from ResourceUtils.GetPluginFile. A missing file throws with the
                // full resolved path in the message.
                string path = ResourceUtils.GetPluginFile(CollectionFileName);
                if (!System.IO.File.Exists(path))
                    throw new Exception("Missing regular expression definitions: " + path);

                _Instance = BSPEngine.XmlTools.LoadObject<RegularExpressionCollection>(path);
                _Instance.Validate();
                return _Instance;
            }
        }

        /// <summary>
        /// Groups are checked in field order from BuildMessages to Threads, so the reported entry
        /// is the first missing one in that order.
        /// </summary>
        private void Validate()
        {
            BuildMessages.Validate();
            Android.Validate();
            Win32.Validate();
            Linux.Validate();
            GDB.Validate();
            ToolchainTester.Validate();
            Threads.Validate();
        }

        /// <summary>
        /// Goes through Instance, so calling it may trigger the first load and its validation. src
        /// is a copy of the GDB struct, and each profile field takes the Regex of the matching
        /// entry.
        /// </summary>
        internal static ObraVik.DebugEngines.Universal.GDBSessionProfile BuildGDBSessionProfile()
        {
            var src = RegularExpressionCollection.Instance.GDB;
            return new ObraVik.DebugEngines.Universal.GDBSessionProfile()
            {
                GDBVersionRegex = src.GDBVersion.Regex,
                RedHatGDBVersionRegex = src.RedHatGDBVersion.Regex,
                LLDBVersionRegex = src.LLDBVersion.Regex,
                GDBDisassemblyLine = src.GDBDisassemblyLine.Regex,
                LLDBDisassemblyLine = src.LLDBDisassemblyLine.Regex,
                LLDBDisassemblySymbol = src.LLDBDisassemblySymbol.Regex
            };
        }
    }
}
