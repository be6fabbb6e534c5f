/*
 * Defines the settings saved with quick-debug presets. One variant is for programs (remote host,
 * toolchain, command line) and another for embedded targets (ELF file plus MCU, BSP and debug
 * method IDs). The preset itself holds GDB settings, startup commands and one settings object.
 * Presets are saved to and loaded from a per-user local application data folder as .quickdbg
 * files. V2CompatibilityHelper receives top-level elements from older files and moves them into a
 * ProgramQuickDebugSettings object.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using ObraVikProjectHelpers;
using ObraVik.Wizard.Toolchains;
using System.Reflection;
using ZalmeZa.Commands;
using System.Windows.Controls;
using System.Xml;
using static BSPEngine.XmlTools;

namespace ObraVik.Add_In
{
	public class CrossToolchainQuickDebugSettings
	{
		public string LocalProgramCopy;
	}

	[XmlType("com.obravik.quickdebug.program")]
	public class ProgramQuickDebugSettings : QuickDebugSettingsBase
	{
		public RemoteHostSettings RemoteHost;
		public ObraVik.Wizard.Toolchains.ToolchainDefinition Toolchain;
		public CommandLineAction DebuggedProgram;
		public bool GenerateCtrlBreakInsteadOfCtrlC;

		public string CoreDumpFile;
		public bool RunGDBUnderSudo;
		public PythonScriptingSettings PythonSettings;

		public CrossToolchainQuickDebugSettings CrossSettings;

	}

	[XmlType("com.obravik.quickdebug.embedded")]
	public class EmbeddedQuickDebugSettings : QuickDebugSettingsBase
	{
		public string DebuggedELFFile;
		public string ToolchainID;
		public string MCUID;
		public string DebugMethodID;
		public PropertyDictionary DebugMethodConfiguration;
		public string BSPID;
		public string MCUDefinitionFile;
		public bool StopAtEntryPoint;
		public string ThreadPlugin;
	}

	public class QuickDebugPreset : SerializableObjectWithFileNameTracking
	{
		public string InitialBreakpoint;
		public bool InteractiveStartup;

		public GDBSettings GDBSettings;
		public string Name;
		public DateTime Timestamp;
		public string[] SavedStartupCommands;
		public QuickDebugSettingsBase Settings;
		public string ProjectExtension;
		public string[] AssociatedSources;

		[XmlIgnore]
		public static bool InterceptNormalDebugging;

		[XmlIgnore]
		public static QuickDebugPreset LastUsedPreset;

		public static List<QuickDebugPreset> LoadAll() => LoadFromLocalAppData<QuickDebugPreset>(@"ObraVik\QuickDebugPresets", ".quickdbg");

		/// <summary>
		/// Stamps the current time, then saves with Name as the file name; any exception is
		/// forwarded and reported as false.
		/// </summary>
		public bool Save()
		{
			try
			{
				Timestamp = DateTime.Now;
				SaveUnderLocalAppData<QuickDebugPreset>(this, @"ObraVik\QuickDebugPresets", Name, ".quickdbg");
				return true;
			}
			catch (Exception ex)
			{
				ExceptionForwarding.ForwardException(ex);
				return false;
			}
		}

		public override string ToString()
		{
			return Name;
		}

		[XmlAnyElement("RemoteHost")]
		[XmlAnyElement("Toolchain")]
		[XmlAnyElement("DebuggedProgram")]
		[XmlAnyElement("DebuggedProgramArgs")]
		[XmlAnyElement("WorkingDirectory")]
		[XmlAnyElement("Environment")]
		[XmlAnyElement("RunGDBUnderSudo")]
		[XmlAnyElement("CoreDumpFile")]
		[XmlAnyElement("GenerateCtrlBreakInsteadOfCtrlC")]
		public XmlNode[] V2CompatibilityHelper
		{
			// The getter returns null, so these elements are only read, never written back.
			get { return null; /* Needed to get the serializer to work */ }
			set
			{
				if (value == null)
					return;

				// Any settings object of another type is replaced by a new
				// ProgramQuickDebugSettings.
				ProgramQuickDebugSettings settings = Settings as ProgramQuickDebugSettings;
				if (settings == null)
					Settings = settings = new ProgramQuickDebugSettings();

				foreach (var node in value)
				{
					// These three elements map onto fields of DebuggedProgram, with
					// DebuggedProgram becoming Command and DebuggedProgramArgs becoming Arguments.
					if (node.Name == "DebuggedProgram")
						ProvideCommandLineObject(settings).Command = node.InnerText;
					else if (node.Name == "DebuggedProgramArgs")
						ProvideCommandLineObject(settings).Arguments = node.InnerText;
					else if (node.Name == "WorkingDirectory")
						ProvideCommandLineObject(settings).WorkingDirectory = node.InnerText;
					else
					{
						try
						{
							object targetObject = settings;
							// Other elements are matched by name to a field of
							// ProgramQuickDebugSettings, then of CommandLineAction; unknown names
							// are skipped.
							FieldInfo fi = typeof(ProgramQuickDebugSettings).GetField(node.Name);
							if (fi == null)
							{
								fi = typeof(CommandLineAction).GetField(node.Name);
								if (fi != null)
									targetObject = ProvideCommandLineObject(settings);
							}

							if (fi == null)
								continue;

							// bool fields are parsed and string fields copied as is; other types
							// are deserialized by wrapping the node's children in an element named
							// after the field's type.
							if (fi.FieldType == typeof(bool))
								fi.SetValue(targetObject, bool.Parse(node.InnerText));
							else if (fi.FieldType == typeof(string))
								fi.SetValue(targetObject, node.InnerText);
							else
							{
								XmlSerializer serializer = new XmlSerializer(fi.FieldType);
								XmlElement e = node.OwnerDocument.CreateElement(fi.FieldType.Name);
								foreach (XmlNode child in node.ChildNodes)
									e.AppendChild(child.CloneNode(true));
								fi.SetValue(targetObject, serializer.Deserialize(new XmlNodeReader(e)));
							}
						}
						catch { }
					}
				}
			}
		}

		/// <summary>
		/// Creates DebuggedProgram on first use so the legacy command-line elements have an object
		/// to fill.
		/// </summary>
		private static CommandLineAction ProvideCommandLineObject(ProgramQuickDebugSettings settings)
		{
			if (settings.DebuggedProgram == null)
				settings.DebuggedProgram = new CommandLineAction();
			return settings.DebuggedProgram;
		}
	}
}
