namespace ObraVikVersion
{
	/// <summary>
	/// Values in this class are compile-time constants, so assemblies referencing them must be
	/// rebuilt to see changes.
	/// </summary>
	internal class Constants
	{
		public const string Copyright = "Copyright (c) 2012-2016 Dravidor OU";
		public const string CompanyName = "Dravidor OU";
		public const string ProductName = "ObraVik";
		public const string UserFriendlyObraVikVersion = "5.1";
		public const string UserFriendlyVersion = "5.1";
		/// <summary>
		/// This is null rather than empty, so readers must check for null.
		/// </summary>
		public const string BetaInformation = null;
		public const string ObraVikFileVersion = "5.1.7.702";
		public const string FileVersion = "5.1.7.702";
		public const string AssemblyVersion = "5.1.7";
		public const string CodeSenseIdentificationMacro = "__DRAVIDOR_CODESENSE__";
	}
}
