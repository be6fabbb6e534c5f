/*
 * Compile-time names, version strings and a macro identifier shared across the build.
 */
namespace ObraVikVersion
{
    class Constants
    {
        public const string Copyright = "Copyright (c) 2012-2016 Dravidor OU";
        public const string CompanyName = "Dravidor OU";
        public const string ProductName = "ObraVik";

        public const string UserFriendlyObraVikVersion = "5.2";
        /// <summary>
        /// Defined from the other user-facing version constant, so the two always match.
        /// </summary>
        public const string UserFriendlyVersion = UserFriendlyObraVikVersion;
        public const string BetaInformation = null;

        /// <summary>
        /// The two file-version strings are separate literals, so changing one does not change the
        /// other.
        /// </summary>
        public const string ObraVikFileVersion = "5.2.15.1451";
        public const string FileVersion = "5.2.15.1451";
        public const int VersionInt = 0x05020000;

        public const string VersionSuffix = "R9";
        public const string AssemblyVersion = "5.2.15";

        public const string CodeSenseIdentificationMacro = "__DRAVIDOR_CODESENSE__";
    }
}
