/*
 * Compile-time string constants for product identity, displayed and file/assembly version strings,
 * and a preprocessor macro name. BetaInformation is the only member set to null.
 */
using System;

namespace ObraVikVersion
{
	internal class Constants
	{
		public const String Copyright = "Copyright (c) 2012-2016 Dravidor OU";
		public const String CompanyName = "Dravidor OU";
		public const String ProductName = "ObraVik";
		
		public const String UserFriendlyObraVikVersion = "5.1";
		public const String UserFriendlyVersion = "5.1";

		public const String BetaInformation = null;

		public const String ObraVikFileVersion = "5.1.7.702";
		public const String FileVersion = "5.1.7.702";
		public const String AssemblyVersion = "5.1.7";
		public const String CodeSenseIdentificationMacro = "__DRAVIDOR_CODESENSE__";
	}
}
