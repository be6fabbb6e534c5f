/// <summary>
/// Build constants describing the product and its version.
/// </summary>
internal class VersionInfo
{
	public const string Copyright = "Copyright (c) 2012-2016 Dravidor OU";
	public const string Company = "Dravidor OU";
	public const string Product = "ObraVik";
	public const string ShortVersion = "5.2";
	public const string DisplayVersion = "5.2";
	public const string ReleaseTag = null;
	public const string FullVersion = "5.2.15.1452";
	public const string AssemblyVersion = "5.2.15.1452";
	public const int BuildNumber = 84017152;
	public const string ReleaseName = "R9";
	public const string BuildVersion = "5.2.15";
	public const string CodeSenseDefine = "__DRAVIDOR_CODESENSE__";
}
