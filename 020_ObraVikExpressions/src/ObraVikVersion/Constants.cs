/*
 * Compile-time product and version strings. AssemblyInfo stamps AssemblyVersion and FileVersion
 * from here, so editing these changes the built assembly's version.
 */
namespace ObraVikVersion
{
    internal class Constants
    {
        public const string Copyright = "Copyright (c) 2012-2016 Dravidor OU";
        public const string CompanyName = "Dravidor OU";
        public const string ProductName = "ObraVik";
        public const string UserFriendlyObraVikVersion = "5.2";
        public const string UserFriendlyVersion = "5.2";
        /// <summary>
        /// A null constant; anything that formats it must handle null.
        /// </summary>
        public const string BetaInformation = null;
        public const string ObraVikFileVersion = "5.2.15.1451";
        public const string FileVersion = "5.2.15.1451";
        public const int VersionInt = 84017152;
        public const string VersionSuffix = "R9";
        public const string AssemblyVersion = "5.2.15";
        public const string CodeSenseIdentificationMacro = "__DRAVIDOR_CODESENSE__";
    }
}
