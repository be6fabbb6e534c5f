/*
 * Holds the fixed product, company and version strings as compile-time constants.
 */
using MakeProjectWrapper;
using Microsoft.VisualStudio.VCProjectEngine;

namespace ObraVikVersion
{
    class Constants
    {
        public const string Copyright = "Copyright (c) 2012 Dravidor UG (haftungsbeschraenkt)";
        public const string ProductName = "ObraVik";
        public const string CompanyName = "Dravidor UG (haftungsbeschraenkt)";
        public const string UserFriendlyVersion = "2.6";
        public const string AssemblyVersion = "2.6.0";
        public const string FileVersion = AssemblyVersion + ".1";
    }
}
