namespace ObraVikVersion
{
    /// <summary>
    /// Product and version strings used by the package. The file and assembly versions should be
    /// changed together.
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
        /// <summary>
        /// A macro name, kept as a string constant.
        /// </summary>
        public const string CodeSenseIdentificationMacro = "__DRAVIDOR_CODESENSE__";
    }
}
