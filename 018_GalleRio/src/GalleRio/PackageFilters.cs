using System.Xml.Serialization;

namespace GalleRio
{
	/// <summary>
	/// Selects a package control category by its name
	/// </summary>
    public enum FixedPackageFilter
    {
        /// <summary>
        /// None is zero, so a default-initialised value selects no category.
        /// </summary>
        None = 0,
        Updates,
        Toolchains,
        BSPs,
        EDPs,
        EFPs,
		TFPs,
	}

	/// <summary>
	/// Package category
	/// </summary>
    public enum PackageItemType
    {
        /// <summary>
        /// Any is zero, so a default-initialised subcategory Type allows all item types.
        /// </summary>
        Any = 0,
        Toolchain,
        BSP,
        DebugPackage,
        FrameworkPackage,
        TestPackage,
    }

	/// <summary>
	/// Applicable platform for the package item
	/// </summary>
    public enum PackageItemSubtype
    {
        None = 0,
        Linux,
        Windows,
        Embedded
    }

    public enum PackageCommand
    {
        Delete,
        Open,
        Relocate,
        ReloadOrUpdate,
        Invalid,
    }


}
