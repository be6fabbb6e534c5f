/*
 * Defines XML-serialized per-configuration project settings, a small shared-settings record and a
 * test run report format. Load reads ObraVikProjectSettings2 from a file. It converts the old root
 * element when it finds one, records the absolute file path, and then overlays per-user data; that
 * path later drives SaveAsOrThrow and the per-user file name. Saving writes the main file through
 * the instance's XmlSerializer, then rewrites or deletes a companion .user file holding per-user
 * variable overrides and debug preferences. The per-user file is read either as XML or as
 * line-based 'name := value' text.
 */
using BSPEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using ObraVikProjectHelpers;
using ObraVik.Backend.Subsystems.Settings;
using GalleRio.CppEngine;
using System.Text.RegularExpressions;
using ObraVik.Backend.Subsystems;
using ObraVik.TestEngine;
using VisualTTY.DeviceTerminal;

namespace ObraVik
{
    /// <summary>
    /// Fields without XmlIgnore make up the saved document. _SavedFileName, Preferences and the
    /// serializers exist only in memory and are filled by Load, the constructors and the save
    /// methods.
    /// </summary>
    public class ObraVikProjectSettings2
    {
        /// <summary>
        /// Holds data stored only in the per-user file, never in the main settings file.
        /// </summary>
        public struct UserPreferences
        {
            public ObraVikUserPreferences.DebugPreferencesBase Debug;
        }

        /// <summary>Describes overall project build system and language level settings</summary>
        public ProjectSubsystemSettingsBase Project;

        /// <summary>Configuration name for this set of settings</summary>
        public string ConfigurationName;

        /// <summary>Describes custom build commands for this project</summary>
        public ObraVik.Backend.Subsystems.Settings.BuildCustomizationSettings CustomBuild = new BuildCustomizationSettings();

        /// <summary>Describes overall project build system and language level settings</summary>
        public BuildSubsystemSettingsBase Build;

        /// <summary>Describes overall project debug settings</summary>
        public DebugSubsystemSettingsBase Debug;

        /// <summary>Defines custom commands and actions for debugger threads</summary>
        public ObraVik.Backend.Subsystems.Settings.DebugCustomizationSettings CustomDebug = new ObraVik.Backend.Subsystems.Settings.DebugCustomizationSettings();

        /// <summary>Defines custom project shortcuts</summary>
        public ObraVik.Backend.Subsystems.Settings.CustomShortcutSettings CustomShortcuts = new CustomShortcutSettings();

        /// <summary>Device terminal settings</summary>
        public DeviceTerminalSettings DeviceTerminalSettings;

        /// <summary>User-defined build variables</summary>
        public List<BuildVariable> UserDefinedVariables = new List<BuildVariable>();

        /// <summary>Property sheets imported by ObraVik MSBuild project</summary>
        public List<ImportedPropertySheet> ImportedPropertySheets;

        /// <summary>Directory where ObraVik should place project-local copies of build context files</summary>
        public string BuildContextDirectory;

        public string BuildMessageTemplateFile;

        /// <summary>
        /// Kept out of the main file: SavePerUserSettings writes Preferences.Debug to the per-user
        /// file, and LoadPerUserSettings reads it back.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public UserPreferences Preferences;

        public string ProjectExtension;

        /// <summary>Points to the partent project file containing common settings</summary>
        public string CommonSettingsFile;

        /// <summary>Codesense and navigation configuration</summary>
        public ObraVik.CodeSenseSettings CodeSense = new CodeSenseSettings() { ExtraSettings = GalleRio.CppEngine.PerProjectCodeSenseSettings.Default };

        /// <summary>
        /// Load stores an absolute path here; PerUserSettingsFileName, the imported property sheet
        /// paths and SaveOrThrow all derive from it.
        /// </summary>
        [XmlIgnore]
        protected string _SavedFileName;

        [XmlIgnore]
        public string SavedFileName
        {
            get { return _SavedFileName; }
        }

        /// <summary>
        /// XmlSerializer requires this public parameterless constructor, so instances it
        /// deserializes obtain both serializers from SettingsSerializers here.
        /// </summary>
        public ObraVikProjectSettings2()
        {
            SettingsSerializers.GetSerializers(out _Serializer, out _PreferencesSerializer);
        }

        /// <summary>
        /// Lets a caller supply existing serializers. No file name is set, so SaveOrThrow throws
        /// until a save or load assigns one.
        /// </summary>
        internal ObraVikProjectSettings2(XmlSerializer settingsSerializer, XmlSerializer preferencesSerializer)
        {
            _Serializer = settingsSerializer;
            _PreferencesSerializer = preferencesSerializer;
        }

        internal ObraVikProjectSettings2(string savedFileName)
        {
            _SavedFileName = savedFileName;
            SettingsSerializers.GetSerializers(out _Serializer, out _PreferencesSerializer);
        }

        /// <summary>Convers an old settings structure into the new one</summary>
        /// <param name="oldSettings">Old settings to convert from</param>
        /// <returns>Converted settings in the new format</returns>
        public static ObraVikProjectSettings2 FromOldSettings(ObraVikProjectSettings oldSettings)
        {
            ObraVikProjectSettings2 ret = OldSettingsConverter.Convert(oldSettings);
            ret._SavedFileName = oldSettings.SavedFileName;
            // The converted object gets the serializers for the new format, so later saves go
            // through them.
            SettingsSerializers.GetSerializers(out ret._Serializer, out ret._PreferencesSerializer);
            return ret;
        }

        /// <summary>Checks if a given ObraVik settings file is in an old ObraVik 3.x format</summary>
        /// <param name="settingsFilePath">Path to ObraVik settings file</param>
        /// <returns>True if settings file is in an old 3.x format</returns>
        public static bool IsOldSettingsFormat(string settingsFilePath)
        {
            try
            {
                using (XmlTextReader tr = new XmlTextReader(settingsFilePath))
                {
                    // Disabling the resolver keeps the reader from fetching external DTDs or
                    // entities while it looks for the root element.
                    tr.XmlResolver = null;
                    // Skips the XML declaration, comments and whitespace until the root element is
                    // reached.
                    while (tr.NodeType != XmlNodeType.Element)
                        tr.Read();
                    if (tr.Name == "ObraVikProjectSettings")
                        return true;
                    return false;
                }
            }
            catch
            {
                // Any read error, such as a missing or malformed file, is reported as the old
                // format.
                return true;
            }
        }

        /// <summary>Loads settings from the specified file</summary>
        /// <param name="serializer">Serializer to use for deserilizing settings</param>
        /// <param name="settingsFilePath">Path to the settings file to open</param>
        /// <param name="bypassPerUserSettings">True to bypass per-user settings (used for debugging purposes)</param>
        /// <returns>Loaded settings</returns>
        public static ObraVikProjectSettings2 Load(XmlSerializer serializer, string settingsFilePath, bool bypassPerUserSettings = false)
        {
            if (string.IsNullOrEmpty(settingsFilePath))
                throw new InvalidOperationException("Missing ObraVik settings file path");

            ObraVikProjectSettings2 ret = null;

            using (XmlTextReader tr = new XmlTextReader(settingsFilePath))
            {
                tr.XmlResolver = null;
                while (tr.NodeType != XmlNodeType.Element)
                    tr.Read();
                // Applies the same root-name test as IsOldSettingsFormat to choose the
                // deserializer; the reader is handed on positioned at the root element.
                if (tr.Name == "ObraVikProjectSettings")
                {
                    // gets serializer for the old settings file format
                    ObraVikProjectSettings oldSettings;
                    // The old-format serializer is a shared static, so deserialization runs under
                    // a lock on it.
                    lock (ObraVikProjectSettings.Serializer)
                        oldSettings = ObraVikProjectSettings.Serializer.Deserialize(tr) as ObraVikProjectSettings;

                    if (oldSettings != null)
                        ret = OldSettingsConverter.Convert(oldSettings);
                }
                else
                    ret = serializer.Deserialize(tr) as ObraVikProjectSettings2;
            }

            // Both branches leave ret null when the deserialized object is not of the expected
            // type, and that case ends here in an exception.
            if (ret == null)
                throw new Exception("Cannot load ObraVik settings from " + settingsFilePath);

            // Storing an absolute path lets the per-user file and relative property sheet paths
            // resolve the same way even if the working directory changes later.
            if (Path.IsPathRooted(settingsFilePath))
                ret._SavedFileName = settingsFilePath;
            else
                ret._SavedFileName = Path.GetFullPath(settingsFilePath);

            // Later saves use the serializer that read the file.
            ret._Serializer = serializer;

            // Must come after the file name is assigned, because the per-user file name is built
            // from _SavedFileName.
            if (!bypassPerUserSettings)
                ret.LoadPerUserSettings();

            // Without this edition feature, the custom build, debug and shortcut settings are
            // replaced with empty defaults and the terminal settings are dropped, so a later save
            // writes them out in that reset state.
            if (!EditionFeatures.IsAvailable(EditionFeatures.Feature.CustomProjectSettings))
            {
                ret.CustomBuild = new BuildCustomizationSettings();
                ret.CustomDebug = new DebugCustomizationSettings();
                ret.CustomShortcuts = new CustomShortcutSettings();
                ret.DeviceTerminalSettings = null;
            }

            return ret;
        }

        /// <summary>Writes settings to the specified file as or throws an exception</summary>
        /// <param name="projPath">Project path</param>
        /// <param name="projName">Visual C++ project name</param>
        /// <param name="confName">Configuration name</param>
        /// <exception cref="ArgumentException">Project path not specified</exception>
        /// <exception cref="ArgumentException">Project name not specified</exception>
        /// <exception cref="ArgumentException">Configuration name not specified</exception>
        public void SaveAsOrThrow(string projPath, string projName, string confName)
        {
            if (string.IsNullOrEmpty(projPath))
                throw new ArgumentException("Project path not specified");
            if (string.IsNullOrEmpty(projName))
                throw new ArgumentException("Project name not specified");
            if (string.IsNullOrEmpty(confName))
                throw new ArgumentException("Configuration name not specified");

            // Keeps only the part before '|', so 'Debug|Win32' becomes 'Debug'.
            int iPipe = confName.IndexOf('|');
            if (iPipe != -1)
                confName = confName.Substring(0, iPipe);

            string name;
            // 7 and 8 are the lengths of '.vcproj' and '.vcxproj', which are compared
            // case-insensitively.
            if (projName.EndsWith(".vcproj", StringComparison.InvariantCultureIgnoreCase))
                name = projName.Remove(projName.Length - 7);
            else
                if (projName.EndsWith(".vcxproj", StringComparison.InvariantCultureIgnoreCase))
                    name = projName.Remove(projName.Length - 8);
                else
                    name = projName;

            // For example, projName 'Demo.vcxproj' with confName 'Debug|Win32' yields
            // 'Demo-Debug.vgdbsettings' inside projPath.
            string fileName = name + "-" + confName + ".vgdbsettings";
            string pathName = System.IO.Path.Combine(projPath, fileName);
            SaveAsOrThrow(pathName);
        }

        /// <summary>Writes settings to the specified file as or throws an exception</summary>
        /// <param name="settingsFilePath">Specifies target file for the settings</param>
        /// <param name="updateCurrentFileName">True if SavedFileName should be updated to point at the new file</param>
        /// <exception cref="ArgumentException">Settings file path not specified</exception>
        public void SaveAsOrThrow(string settingsFilePath, bool updateCurrentFileName = true)
        {
            if (string.IsNullOrEmpty(settingsFilePath))
                throw new ArgumentException("Settings file path not specified");

            // When the caller keeps the current name, the old value is saved here and restored in
            // the finally block. _SavedFileName still points at the new file while
            // SavePerUserSettings runs, so the .user file is written beside the new file.
            string savedFileName = null;
            if (!updateCurrentFileName)
                savedFileName = _SavedFileName;

            // Clears the read-only attribute so File.Create can overwrite an existing file.
            PathTools.DeleteReadOnlyFlag(settingsFilePath);
            List<SourceDirMappingEntry> oldSavedMappings = null;
            try
            {
                if (Project != null && Project.CustomSourceDirectories != null)
                {
                    // The full list is copied before implicit mappings are deleted. Only explicit
                    // mappings are serialized, and the finally block restores the in-memory list
                    // even if serialization throws.
                    oldSavedMappings = new List<SourceDirMappingEntry>(Project.CustomSourceDirectories.Directories);
                    Project.CustomSourceDirectories.DeleteImplicitMappings();
                }

                // Serializing into memory first means a serializer exception is thrown before
                // File.Create truncates the existing file.
                using (MemoryStream ms = new MemoryStream())
                {
                    lock (_Serializer)
                        _Serializer.Serialize(ms, this);
                    using (FileStream fs = File.Create(settingsFilePath))
                        fs.Write(ms.GetBuffer(), 0, (int)ms.Length);
                }

                _SavedFileName = settingsFilePath;
                SavePerUserSettings();
            }
            finally
            {
                if (oldSavedMappings != null)
                    Project.CustomSourceDirectories.Directories = oldSavedMappings;
                if (!updateCurrentFileName)
                    _SavedFileName = savedFileName;
            }
        }

        /// <summary>
        /// For example, settings file 'Demo-Debug.vgdbsettings' and user name 'dev' give
        /// 'Demo-Debug.vgdbsettings.dev.user' in the same directory.
        /// </summary>
        private string PerUserSettingsFileName
        {
            get
            {
                return string.Format("{0}.{1}.user", _SavedFileName, Environment.UserName);
            }
        }

        public void SavePerUserSettings()
        {
            // The per-user file is written only when some variable has a per-user value or debug
            // preferences exist; otherwise any existing file is deleted.
            bool anyOverride = false;

            if (UserDefinedVariables != null)
                foreach (BuildVariable mv in UserDefinedVariables)
                    if (mv.IsRedefinedForCurrentUser)
                    {
                        anyOverride = true;
                        break;
                    }

            string userSettingsFile = PerUserSettingsFileName;

            if (anyOverride || Preferences.Debug != null)
            {
                ObraVikUserPreferences prefs = new ObraVikUserPreferences();

                prefs.UserDefinedVariableValues = new List<ObraVikUserPreferences.VariableValue>();
                
                prefs.DebugPreferences = Preferences.Debug;

                // Variables without a name are left out even if redefined, and only the per-user
                // value is stored, not the project-wide one.
                foreach (BuildVariable mv in UserDefinedVariables)
                    if (mv.Name != null && mv.IsRedefinedForCurrentUser)
                        prefs.UserDefinedVariableValues.Add(new ObraVikUserPreferences.VariableValue() {Name = mv.Name, Value = mv.PerUserValue});

                PathTools.DeleteReadOnlyFlag(userSettingsFile);
                using (FileStream fs = File.Create(userSettingsFile))
                    lock (_PreferencesSerializer)
                        _PreferencesSerializer.Serialize(fs, prefs);
            }
            else if (File.Exists(userSettingsFile))
                File.Delete(userSettingsFile);
        }

        private void LoadPerUserSettings()
        {
            string userSettingsFile = PerUserSettingsFileName;

            // Guarantees a list that per-user entries can be appended to, even when the loaded
            // file had none.
            if (UserDefinedVariables == null)
                UserDefinedVariables = new List<BuildVariable>();

            if (ImportedPropertySheets != null)
                foreach (ImportedPropertySheet ips in ImportedPropertySheets)
                    try
                    {
                        // Sheet paths are relative to the settings file's directory. A missing
                        // sheet is skipped and keeps its previous Values.
                        string path = Path.Combine(Path.GetDirectoryName(_SavedFileName), ips.Path);
                        if (!File.Exists(path))
                            continue;

                        XmlDocument doc = new XmlDocument();
                        doc.XmlResolver = null;
                        doc.Load(path);
                        ips.Values = new Dictionary<string, string>();

                        XmlNamespaceManager namespaceManager = new XmlNamespaceManager(doc.NameTable);
                        // MSBuild elements live in this XML namespace, so the XPath needs the
                        // 'prj' prefix bound to it to match anything.
                        namespaceManager.AddNamespace("prj", "http://schemas.microsoft.com/developer/msbuild/2003");

                        // Only children of PropertyGroup elements labelled UserMacros are read,
                        // and a later element with the same name overwrites an earlier one in
                        // Values.
                        foreach (XmlNode item in doc.SelectNodes("prj:Project/prj:PropertyGroup[@Label=\"UserMacros\"]", namespaceManager))
                            foreach (XmlNode item1 in item.ChildNodes)
                                if (item1 is XmlElement)
                                {
                                    XmlElement elt = (XmlElement)item1;
                                    string condition = elt.GetAttribute("Condition");
                                    // GetAttribute returns an empty string for a missing
                                    // attribute. So when MatchingCondition is set, only elements
                                    // whose Condition text equals it exactly are kept, and
                                    // unconditional elements are skipped.
                                    if (condition != null && ips.MatchingCondition != null && condition != ips.MatchingCondition)
                                        continue;
                                    ips.Values[elt.Name] = elt.InnerText;
                                }
                    }
                    catch
                    {
                    }

            if (File.Exists(userSettingsFile))
            {
                // Maps names to existing variables so per-user entries update them in place; with
                // duplicate names, the last one in the list wins.
                Dictionary<string, BuildVariable> existingVars = new Dictionary<string, BuildVariable>();
                foreach (BuildVariable mv in UserDefinedVariables)
                    if (mv.Name != null)
                        existingVars[mv.Name] = mv;

                try
                {
                    using (StreamReader sr = new StreamReader(PerUserSettingsFileName))
                    {
                        // Reads the first line to choose the format, then rewinds the stream and
                        // drops the reader's buffered text so parsing restarts from the beginning.
                        string firstLine = sr.ReadLine();
                        sr.BaseStream.Position = 0;
                        sr.DiscardBufferedData();
                        // Only a file that starts with an XML declaration is treated as XML;
                        // anything else, including XML without a declaration, goes to the text
                        // parser.
                        if (firstLine != null && firstLine.StartsWith("<?xml"))
                        {
                            ObraVikUserPreferences prefs;
                            lock (_PreferencesSerializer)
                                prefs = _PreferencesSerializer.Deserialize(sr) as ObraVikUserPreferences;
                            if (prefs != null)
                            {
                                // new XML format
                                Preferences.Debug = prefs.DebugPreferences;
                                // A per-user entry for a known variable sets its PerUserValue. An
                                // unknown name becomes a new variable whose Value holds the
                                // per-user value.
                                if (prefs.UserDefinedVariableValues != null)
                                    foreach (ObraVikUserPreferences.VariableValue mv in prefs.UserDefinedVariableValues)
                                        if (existingVars.TryGetValue(mv.Name, out BuildVariable v))
                                            v.PerUserValue = mv.Value;
                                        else
                                            UserDefinedVariables.Add(existingVars[mv.Name] = new BuildVariable() { Name = mv.Name, Value = mv.Value });
                            }
                        }
                        else
                            ParseTextStyleUserSettingsFile(existingVars, sr, UserDefinedVariables);
                    }
                }
                catch (Exception ex)
                {
                    // Failures here are only logged, so Load still returns the settings, with no
                    // per-user data or only part of it.
                    DiagnosticsLog.ReportException(ex, "Failed to load per-user settings");
                }
            }
        }

        /// <summary>
        /// Parses lines of the form 'name := value'. It skips lines starting with '#', empty lines,
        /// lines without ':=' and names that contain a space, and merges the rest the same way as
        /// the XML path.
        /// </summary>
        private static void ParseTextStyleUserSettingsFile(Dictionary<string, BuildVariable> existingVars, StreamReader sr, List<BuildVariable> allVariables)
        {
            while (true)
            {
                string s = sr.ReadLine();
                if (s == null)
                    break;
                if (s.StartsWith("#"))
                    continue;
                if (s.Length == 0)
                    continue;

                int idx = s.IndexOf(":=");
                if (idx == -1)
                    continue;

                string name = s.Substring(0, idx).Trim();
                if (name.IndexOf(' ') != -1)
                    continue;

                BuildVariable bv;
                // The value is trimmed and then has regex-style escapes removed, so the line 'SDK
                // := a\tb' yields name 'SDK' and a value with a tab between a and b. An invalid
                // escape throws; the caller logs it, and the remaining lines are not parsed.
                string value = Regex.Unescape(s.Substring(idx + 2).Trim());
                if (existingVars.TryGetValue(name, out bv))
                    bv.PerUserValue = value;
                else
                    allVariables.Add(existingVars[name] = new BuildVariable() { Name = name, Value = value });
            }
        }

        [XmlIgnore]
        private XmlSerializer _Serializer, _PreferencesSerializer;
        /// <summary>
        /// Overwrites the file the settings were loaded from or last saved to, and throws
        /// ArgumentException if there is none.
        /// </summary>
        public void SaveOrThrow()
        {
            SaveAsOrThrow(_SavedFileName, true);
        }

        /// <summary>
        /// Any exception, including a missing file name or an I/O failure, becomes a false result.
        /// </summary>
        public bool TrySave()
        {
            try
            {
                SaveOrThrow();
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Save writes this object next to the project, with the project file's extension replaced, so
    /// 'Demo.vcxproj' gives 'Demo.vgdbsettings'.
    /// </summary>
    public class ObraVikCommonSettings
    {
        public string TestFrameworkID;
        public string TestFrameworkSubdirectory;
        public PropertyDictionary TestFrameworkSettings;

        internal void Save(string projectDir, string projectName)
        {
            XmlTools.SaveObject(this, Path.Combine(projectDir, Path.ChangeExtension(projectName, ".vgdbsettings")));
        }
    }

    /// <summary>
    /// Serializable record of test runs; each TestRun collects its outcome, output lines and
    /// failure details.
    /// </summary>
    public class TestRunReport
    {
        public List<TestRun> TestRuns = new List<TestRun>();

        public class TestRun
        {
            public string TestID;
            public string TestLocation;
            public string TestName;
            public TestReportingProtocolReader.TestOutcome Outcome;
            public int Duration;
            public List<string> Output = new List<string>();

            /// <summary>
            /// Not serialized, so a deserialized TestRun holds the time it was constructed rather
            /// than the original start time.
            /// </summary>
            [XmlIgnore]
            public DateTime StartTime = DateTime.Now;

            public List<TestReportingProtocolReader.TestFailedPacket.TestObject> Details = new List<TestReportingProtocolReader.TestFailedPacket.TestObject>();
        }
    }
}
