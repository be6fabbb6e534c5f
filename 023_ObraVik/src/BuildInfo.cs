/// <summary>
/// Version and product constants shared by the assembly attributes. The version strings must be
/// kept in step with each other when changed.
/// </summary>
internal class BuildInfo
{
    public const string Copyright = "Copyright (c) 2012-2016 Example Software Ltd";
    public const string Company = "Example Software Ltd";
    public const string Product = "ObraVik";
    public const string ShortVersion = "5.2";
    public const string Version = "5.2";
    public const string EmptyTag = null;
    public const string FileVersion = "5.2.15.1452";
    public const string AssemblyVersion = "5.2.15.1452";
    public const int BuildNumber = 84017152;
    public const string ReleaseName = "R9";
    public const string ReleaseVersion = "5.2.15";
    public const string CodeSenseDefine = "__DRAVIDOR_CODESENSE__";
}
