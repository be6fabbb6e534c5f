using ObraVik.VSPackage;

/// <summary>
/// Reaches the package's services from code that is not handed the package.
/// </summary>
public static class PackageHost
{
	/// <summary>The package Visual Studio created; it holds the global settings</summary>
	public static ObraVikPackage SettingsManager
	{
		get { return ObraVikPackage.Instance; }
	}

	/// <summary>The package assembly's file (ObraVik.exe); the package's other files sit beside it</summary>
	public static string GetPackagePath()
	{
		return typeof(PackageHost).Assembly.Location;
	}
}
