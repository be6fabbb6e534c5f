/// <summary>
/// Which features the licence covers. Features come with the edition of an activated licence;
/// no key or edition is known to this tree and none is registered on this machine, so no
/// feature is supported.
/// </summary>
public static class LicensingUtils
{
	public enum SupportedFeature
	{
		Android,
		Profiling,
		CustomShortcuts,
		CommercialToolchains,
		EMProjects,
		UseVBoardsOrEMProjects,
	}

	public static bool IsFeatureSupported(SupportedFeature feature)
	{
		return false;
	}
}

/// <summary>
/// Carries out what the licence server asks of an installation.
/// </summary>
public static class LicenseManager
{
	/// <summary>
	/// True when the licence server has asked for the program's binaries to be removed. The
	/// licence server is not part of this tree and never answers, so it has asked nothing.
	/// </summary>
	public static bool ShouldDeleteBinaries()
	{
		return false;
	}

	/// <summary>Only a request of the licence server leads here, and none is ever received</summary>
	public static void DeleteBinaries()
	{
		throw new System.InvalidOperationException("The licence server has not asked for the binaries to be removed.");
	}
}
