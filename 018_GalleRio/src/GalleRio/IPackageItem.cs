using System;
using System.Windows.Input;
using System.Xml.Serialization;

namespace GalleRio
{
	/// <summary>
	/// A read-only view of one package for the list. Only Checked is writable, so selection state
	/// lives on the item itself.
	/// </summary>
	public interface IPackageItem
    {
        string Title { get; }
        string Details { get; }
        string Version { get; }
        string UpdateVersion { get; }
        string Location { get; }
        PackageItemType ItemType { get; }
        PackageItemSubtype ItemSubType { get; }
        ICommand Command { get; }
        string UniqueID { get;  }
        bool Checked { get; set; }

        /// <summary>
        ///   Indicates whether the item represents an item that has new versions available for download (i.e. it's ready to install the newer ones).
        /// </summary>
        bool IsOldVersion { get; }
    }
}
