namespace GalleRio.CppEngine
{
    public enum HeaderDiscoveryMode
    {
        Off,
        Normal,
        Emergency
    }

	[System.Reflection.Obfuscation(Exclude = true)]
	public class HeaderDiscoverySettings
    {
        /// <summary>
        /// All three search scopes start enabled. Mode starts as Off, its first value.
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
