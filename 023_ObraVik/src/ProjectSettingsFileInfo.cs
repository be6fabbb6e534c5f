using System.IO;
using System.Xml.Serialization;

namespace ObraVik
{
	/// <summary>
	/// A project's settings file (.vgdbsettings) with the project file it belongs to. Launch options carry
	/// it in XML, so it has a parameterless constructor and public fields.
	/// </summary>
	public class ProjectSettingsFileInfo
	{
		public string SettingsFile;
		public string ProjectFilePath;

		public ProjectSettingsFileInfo()
		{
		}

		public ProjectSettingsFileInfo(string settingsFile, string projectFilePath = null)
		{
			SettingsFile = settingsFile;
			ProjectFilePath = projectFilePath;
		}

		[XmlIgnore]
		public bool SettingsFileExists
		{
			get { return !string.IsNullOrEmpty(SettingsFile) && File.Exists(SettingsFile); }
		}
	}
}
