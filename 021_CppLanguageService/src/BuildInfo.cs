/// <summary>
/// Constant build and product identification strings.
/// </summary>
internal class BuildInfo
{
    public const string Copyright = "Copyright (c) 2012-2016 Dravidor OU";
    public const string CompanyName = "Dravidor OU";
    public const string ProductName = "ObraVik";
    public const string MajorMinorVersion = "5.2";
    public const string DisplayVersion = "5.2";
    public const string PreReleaseTag = null;
    public const string FullVersion = "5.2.15.1451";
    public const string AssemblyVersion = "5.2.15.1451";
    public const int BuildNumber = 84017152;
    public const string ReleaseName = "R9";
    public const string BuildVersion = "5.2.15";
    public const string CodeSenseDefine = "__DRAVIDOR_CODESENSE__";
}
