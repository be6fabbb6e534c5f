using System;
using System.Collections.ObjectModel;

namespace GalleRio
{
    /// <summary>
    ///   A category in the package category list.
    ///   Can contain a list of <see cref = "PackageFilterSubcategory" /> objects.
    /// </summary>
    public class PackageFilterCategory
    {
        public string Name { get; set; }
        public PackageSourceType Type { get; set; }
        /// <summary>
        /// Starts as an empty collection so subcategories can be added without a null check. The
        /// setter can still replace it with null.
        /// </summary>
        public ObservableCollection<PackageFilterSubcategory> Subcategories { get; set; } = new ObservableCollection<PackageFilterSubcategory>();
        public event EventHandler SelectedItemChanged;

        PackageFilterSubcategory _SelectedItem;
        public PackageFilterSubcategory SelectedItem
        {
            get { return _SelectedItem; }
            // Fires on every assignment, including re-assigning the same subcategory or null.
            set { _SelectedItem = value; SelectedItemChanged?.Invoke(this, EventArgs.Empty); }
        }
    }

    /// <summary>
    ///   A subcategory in the <see cref = "PackageFilterCategory">category subcategory list</see>.
    /// </summary>
    public class PackageFilterSubcategory
    {
        /// <summary>
        ///   User-defined name of the subcategory.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        ///   Package type. Pass PackageItemType.Any to allow all item types).
        /// </summary>
        public PackageItemType Type { get; set; }
    }

    /// <summary>
    ///   A collection of <see cref = "PackageFilterCategory">category</see> objects.
    /// </summary>
    public class PackageFilterCategoryCollection : ObservableCollection<PackageFilterCategory>
    {
    }
}
