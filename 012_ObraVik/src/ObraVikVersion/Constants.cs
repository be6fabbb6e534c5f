/*
 * Holds the build's version and naming strings as compile-time constants. EngineVersion works out
 * a shorter version string from AssemblyVersion each time it is read.
 */
using System;

namespace ObraVikVersion
{
    class Constants
    {
        public const string Copyright = "Copyright (c) 2012-2019 Dravidor OU";
        public const string CompanyName = "Dravidor OU";
        public const string ProductName = "ObraVik";
        public const string UserFriendlyObraVikVersion = "5.4";
        public const string UserFriendlyVersion = "5.4";
        public const int LMVersionOffset = 3;
        public const string LMVersionOffsetText = ".3";
        public const string BetaInformation = null;
        public const string ObraVikFileVersion = "5.4.104.3031";
        public const string FileVersion = "5.4.104.3031";
        public const int LMVersionInt = 84148227;
        public const string VersionSuffix = "R4";
        public const string AssemblyVersion = "5.4.104.1";
        public const string CodeSenseIdentificationMacro = "__DRAVIDOR_CODESENSE__";

        public static string EngineVersion
        {
            get
            {
                string[] parts = AssemblyVersion.Split('.');
                if (parts.Length > 3)
                    Array.Resize(ref parts, 3);
                return String.Join(".", parts);
            }
        }
    }
}
