/*
 * Loads and saves project settings as XML through one shared serializer. It then layers per-user
 * build-variable values from a side file named after the settings file and the current user. Load
 * deserializes, records the path and merges per-user values. For settings upgraded from the older
 * format, it also turns a common custom debugger launch into a new-instance launch. SaveAs strips
 * implicit source mappings before writing and restores them afterwards, then rewrites or deletes
 * the per-user file. Old-format GDBStartup elements are absorbed by a compatibility property that
 * is only ever written to.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.IO;
using ZalmeZa;

namespace ObraVikProjectHelpers
{
	public class ObraVikProjectSettings 
	{		
		public BuildType BuildType;				
		public GDBStartup AdditionalStartupCommands;
		public GDBSettings DefaultGDBSettings = new GDBSettings();
		public SourceDirMapping CustomSourceDirectories = new SourceDirMapping();
		public BuilderDependentSettingsBase Settings;		
		public string PathOfMainBinary;
		public bool KeepConsoleAfterExit;
		public string VMFileName;
		public string ConfigurationName;
		public string MainBuildDirectory = "$(SourceDir)";				
		public string EmbeddedProfileFile;
	
		/// <summary>
		/// Receives old-format GDBStartup elements; the getter returns null, so nothing is emitted
		/// on save. It does nothing unless Settings is already set. Only the first element is read,
		/// and it becomes AdditionalStartupCommands. A SessionStartMode child, if present and
		/// parseable, is copied onto a custom launch configuration. Any parse failure is swallowed.
		/// </summary>
		[XmlAnyElement("GDBStartup")]
		public XmlNode[] V2CompatibilityHelper {				/* <GDBStartup xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:xsd="http://www.w3.org/2001/XMLSchema"><Startup>set mem inaccessible-by-default off\n-file-exec-and-symbols "C:\Users\User\E2-projects\Arduino Uno R3\Arduino_Blink\bin\Release\Arduino_Blink.elf"\nload</Startup><SessionStartPurpose>Normal</SessionStartPurpose></GDBStartup><KeepConsoleAfterExit>false</KeepConsoleAfterExit><MainBuildDirectory>$(ProjectDir)</MainBuildDirectory>*/				
			get
			{
				return null;
			}
			set
			{
				if (value == null || value.Length < 0 || Settings == null)
					return;

				try
				{
					XmlSerializer ser = new XmlSerializer(typeof(GDBStartup));
					GDBStartup startup = (GDBStartup)ser.Deserialize(new XmlNodeReader(value[0]));
					AdditionalStartupCommands = startup;
					
					XmlNode node = value[0].SelectSingleNode("SessionStartMode");

					if (node != null && Settings != null && Settings.LaunchGDBSettings is GDBLaunchParametersCustom)
					{
						try
						{
							(Settings.LaunchGDBSettings as GDBLaunchParametersCustom).SessionStartMode = (SessionStartMode)(Enum.Parse(typeof(SessionStartMode), node.InnerText));
						}
						catch { }
					}
				}
				catch { }
			}
		}

		[XmlIgnore]
		protected string _SavedFileName;		
		[XmlIgnore]
		public string SavedFileName { get { return _SavedFileName; } }

		private static XmlSerializer _CachedSerializer;
		/// <summary>
		/// Built on first use and reused; Load and SaveAs lock on it around every Deserialize and
		/// Serialize call.
		/// </summary>
		public static XmlSerializer Serializer { get { if (_CachedSerializer == null) _CachedSerializer = new XmlSerializer(typeof(ObraVikProjectSettings)); return _CachedSerializer; } }

		/** Loads the project settings file. If bypassPerUserSettings is false, the new-style per-user settings will be loaded */
		public static ObraVikProjectSettings Load(string settingsFilePath, bool bypassPerUserSettings = false)
		{
			if (string.IsNullOrEmpty(settingsFilePath))
				return null;

			try
			{
				ObraVikProjectSettings ret;
				lock (Serializer)
				{
					using (FileStream stm = File.OpenRead(settingsFilePath))
					{
						ret = Serializer.Deserialize(stm) as ObraVikProjectSettings;
					}
				}
				// Must be set before LoadPerUserSettings, because the per-user file name is
				// derived from it.
				ret._SavedFileName = settingsFilePath;
				if (!bypassPerUserSettings)
					ret.LoadPerUserSettings();
				// Only settings flagged as upgraded from the older format get the launch
				// conversion and the remote-build directory default.
				if (ret.Settings != null && ret.Settings._V2SettingsUpgraded)
				{
					AutoDetectCommonGDBScenarios(ret);

					if (ret.Settings is RemoteBuildSettings && ret.MainBuildDirectory == "$(ProjectDir)")
						ret.MainBuildDirectory = "$(SourceDir)";
				}

				return ret;
			}
			catch
			{ }
			// Any failure, such as a missing file, invalid XML or a root that is not this type,
			// ends here and yields null.
			return null;
		}

		/// <summary>
		/// Recognizes a custom launch whose arguments are "--interpreter mi --args " followed by a
		/// program and its arguments. It replaces it with a new-instance launch that keeps the
		/// debugger executable, environment and working directory. Example: a rest of "my app" in
		/// quotes followed by " -v" gives program my app and arguments -v. A rest of app.exe alone
		/// gives program app.exe with null arguments.
		/// </summary>
		private static void AutoDetectCommonGDBScenarios(ObraVikProjectSettings settings)
		{
			if (settings == null || settings.Settings == null)
				return;

			GDBLaunchParametersCustom custom = settings.Settings.LaunchGDBSettings as GDBLaunchParametersCustom;
			
			if (custom == null)
				return;

			string commonPrefix = "--interpreter mi --args ";
			if (custom.GDBArguments != null && custom.GDBArguments.StartsWith(commonPrefix))
			{
				string rest = custom.GDBArguments.Substring(commonPrefix.Length);
				string gdbEXE = null;
				string args = null;
				// A quoted program name may contain spaces. Without a closing quote nothing is
				// parsed, and the launch is left unchanged.
				if (rest.Length > 0 && rest[0] == '"')
				{
					int pos1 = rest.IndexOf('"', 1);
					if (pos1 != -1)
					{
						gdbEXE = rest.Substring(1, pos1 - 1);
						args = rest.Substring(pos1 + 1).TrimStart(' ');
					}
				}
				else
				{
					int pos1 = rest.IndexOf(' ');
					if (pos1 != -1)
					{
						gdbEXE = rest.Substring(0, pos1);
						args = rest.Substring(pos1 + 1);
					}
					else gdbEXE = rest;
				}

				// The conversion happens only for the UsingRun start mode. Without a parsed program name
				// the custom settings stay as they are.
				if (!string.IsNullOrEmpty(gdbEXE) && custom.SessionStartMode == SessionStartMode.UsingRun)
				{
					settings.Settings.LaunchGDBSettings = new GDBLaunchParametersNewInstance()
					{
						GDBExe = custom.GDBExe,
						GDBEnvironment = custom.GDBEnvironment,
						DebuggedProgram = gdbEXE,
						ProgramArguments = args,
						WorkingDirectory = custom.GDBDirectory
					};
				}
			}
		}

		/** returns false if saving failed. */
		public bool SaveAs(string settingsFilePath)
		{
			if (string.IsNullOrEmpty(settingsFilePath))
				return false;
			
			try
			{
				// Copies the full mapping list, then removes non-user mappings so only
				// user-defined entries are written. The copy is put back after writing.
				List<SourceDirMappingEntry> customSaved = new List<SourceDirMappingEntry>(CustomSourceDirectories.Directories);
				CustomSourceDirectories.DeleteImplicitMappings();				
				// Serializing to memory first means the target file is only created once
				// serialization has succeeded, so a serializer failure leaves the existing file
				// intact.
				using (MemoryStream mem = new MemoryStream())
				{
					lock (Serializer)
					{
						Serializer.Serialize(mem, this);
					}
					using (FileStream stm = File.Create(settingsFilePath))
					{
						// GetBuffer may be longer than the data; writing mem.Length bytes keeps
						// the unused tail out of the file.
						stm.Write(mem.GetBuffer(), 0, (int)mem.Length);
					}
				}
				CustomSourceDirectories.Directories = customSaved;

				_SavedFileName = settingsFilePath;
				// Runs after _SavedFileName is updated, so the per-user file is placed beside the
				// new path.
				SavePerUserSettings();
				return true;
			}
			catch
			{ }
			// Returns false on any exception, including one in the per-user step after the main
			// file was already written.
			return false;
		}

		/// <summary>
		/// For a settings file settings.xml and user dev, this yields settings.xml.dev.user.
		/// </summary>
		string PerUserSettingsFileName { get { return string.Format("{0}.{1}.user", _SavedFileName, Environment.UserName); } }

		
		/// <summary>
		/// Writes one "Name := value" line per variable redefined for the current user. When none
		/// is, an existing per-user file is deleted so stale overrides are not loaded again. Values
		/// go through Regex.Escape, which LoadPerUserSettings reverses with Regex.Unescape.
		/// </summary>
		void SavePerUserSettings()
		{
			if (Settings == null || Settings.AdditionalBuildVariables == null)
				return;

			bool isUsed = false;
			foreach (BuildVariable bv in Settings.AdditionalBuildVariables)
				if (bv.IsRedefinedForCurrentUser)
				{
					isUsed = true;
					break;
				}

			string fileName = PerUserSettingsFileName;
			if (!isUsed)
			{
				if (File.Exists(fileName))
					File.Delete(fileName);
				return;
			}

			using (StreamWriter wr = new StreamWriter(fileName))
			{
				wr.WriteLine("#Generated by ObraVik. Contains per-user values for custom build variables.");
				foreach (BuildVariable bv in Settings.AdditionalBuildVariables)
					if (bv.Name != null && bv.IsRedefinedForCurrentUser)
						wr.WriteLine("{0} := {1}", bv.Name, System.Text.RegularExpressions.Regex.Escape(bv.PerUserValue));
			}
		}

		/// <summary>
		/// Reads the per-user file line by line, skipping comments, blank lines, lines without :=
		/// and names containing spaces. A known name gets the value as its PerUserValue. An unknown
		/// name is appended as a new variable with the value as its Value.
		/// </summary>
		void LoadPerUserSettings()
		{
			string fileName = PerUserSettingsFileName;
			if (Settings == null)
				return;

			// Ensures the list exists even when there is no per-user file.
			if (Settings.AdditionalBuildVariables == null)
				Settings.AdditionalBuildVariables = new List<BuildVariable>();

			if (!File.Exists(fileName))
				return;						

			// Duplicate names in the list resolve to the last such variable.
			Dictionary<string, BuildVariable> variablesByName = new Dictionary<string, BuildVariable>();
			foreach (BuildVariable bv in Settings.AdditionalBuildVariables)
				if (bv.Name != null)
					variablesByName[bv.Name] = bv;

			using (StreamReader rd = new StreamReader(PerUserSettingsFileName))
				for (;;)
				{
					string line = rd.ReadLine();
					if (line == null)
						break;

					if (line.StartsWith("#") || line.Length == 0)
						continue;

					int pos = line.IndexOf(":=");
					if (pos == -1)
						continue;

					string newName = line.Substring(0, pos).Trim();
					if (newName.IndexOf(' ') != -1)
						continue;

					// Unescape reverses the escaping from SavePerUserSettings; for example,
					// C:\\out in the file becomes C:\out.
					string newValue = System.Text.RegularExpressions.Regex.Unescape(line.Substring(pos + 2).Trim());

					BuildVariable variable;
					if (variablesByName.TryGetValue(newName, out variable))
						variable.PerUserValue = newValue;
					else
					{
						variablesByName[newName] = variable = new BuildVariable() { Name=newName, Value=newValue};
						Settings.AdditionalBuildVariables.Add(variable);
					}
				}
		}

		/** returns false if saving failed. */
		public bool Save()
		{
			// With no saved path yet, SaveAs receives null and returns false.
			return SaveAs(_SavedFileName);
		}
	}
}
