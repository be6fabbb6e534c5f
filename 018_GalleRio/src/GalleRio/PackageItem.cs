using System;
using System.Xml.Serialization;

namespace GalleRio
{
    /// <summary>
    ///   A package item, stored in <see cref = "PackageItemCollection" />.
    /// </summary>
    public class PackageItem : IPackageItem
    {
        /// <summary>
        /// Every property has a public setter so the item can be filled in after construction.
        /// IPackageItem exposes all but Checked as read-only.
        /// </summary>
        public string Title { get; set; }
        public string Details { get; set; }
        public string Version { get; set; }
        public string Location { get; set; }
        public PackageItemType ItemType { get; set; }
        public string UpdateVersion { get; set; }
        public System.Windows.Input.ICommand Command { get; set; }

        public string UniqueID { get; set; }
        public PackageItemSubtype ItemSubType { get; set; }
        /// <summary>
        /// Checked is the only member that consumers can also write through IPackageItem.
        /// </summary>
        public bool Checked { get; set; }

        /// <summary>
        ///   Indicates whether the item represents an item that has new versions available for download (i.e. it's ready to install the newer ones).
        /// </summary>
        public bool IsOldVersion { get; set; }
    }
}
