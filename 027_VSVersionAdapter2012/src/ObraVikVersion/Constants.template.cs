namespace ObraVikVersion
{
    /// <summary>
    /// Build-wide version and naming strings. FileVersion repeats ObraVikFileVersion, and
    /// AssemblyVersion is its first three parts, 5.1.7.
    /// </summary>
    class Constants
    {
        public const string Copyright = "Copyright (c) 2012-2016 Dravidor OU";
        public const string CompanyName = "Dravidor OU";
        public const string ProductName = "ObraVik";
        public const string UserFriendlyObraVikVersion = "5.1";
        public const string UserFriendlyVersion = "5.1";
        public const string BetaInformation = null;
        public const string ObraVikFileVersion = "5.1.7.702";
        public const string FileVersion = "5.1.7.702";
        public const string AssemblyVersion = "5.1.7";
        public const string CodeSenseIdentificationMacro = "__DRAVIDOR_CODESENSE__";
    }
}
