namespace GalleRio.CppEngine
{
#if OTHER_VERSION // other version: CppLanguageService.cs's HeaderDiscoveryMode is built
    public enum HeaderDiscoveryMode
    {
        Off,
        Normal,
        Emergency
    }
#endif

	[System.Reflection.Obfuscation(Exclude = true)]
	public class HeaderDiscoverySettings
    {
        /// <summary>
        /// All three search scopes start enabled. Mode starts as Enabled, its first value.
        /// </summary>
        public bool SearchInProjectDir = true;
        public bool SearchInSourceDirs = true;
        public bool SearchInIncludeSubdirs = true;

        public HeaderDiscoveryMode Mode;

        public string[] ExtraSearchDirs;
        public string[] IgnoredDirs;
        public string[] IgnoredHeaders;
    }
}
