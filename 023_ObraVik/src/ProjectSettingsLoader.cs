using System.Xml.Serialization;
using ObraVik.Backend.Subsystems.Settings;
using ObraVik;

/// <summary>
/// Loads a project's settings file (.vgdbsettings) with the user's own settings beside it.
/// </summary>
public static class ProjectSettingsLoader
{
	public static ObraVikProjectSettings2 LoadOrThrow(ProjectSettingsFileInfo info, bool bypassPerUserSettings)
	{
		XmlSerializer serializer, preferencesSerializer;
		SettingsSerializers.GetSerializers(out serializer, out preferencesSerializer);
		return ObraVikProjectSettings2.Load(serializer, info.SettingsFile, bypassPerUserSettings);
	}

	/// <summary>Returns null when the file is missing or cannot be loaded</summary>
	public static ObraVikProjectSettings2 Load(ProjectSettingsFileInfo info, bool bypassPerUserSettings)
	{
		if (!info.SettingsFileExists)
			return null;
		try
		{
			return LoadOrThrow(info, bypassPerUserSettings);
		}
		catch (System.Exception ex)
		{
			Logging.Logger.LogException(ex, "Failed to load " + info.SettingsFile);
			return null;
		}
	}
}
