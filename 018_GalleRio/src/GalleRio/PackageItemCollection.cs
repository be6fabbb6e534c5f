using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace GalleRio
{
    /// <summary>
    ///   Determines the state of the package list.
    /// </summary>
    public enum PackageListState
    {
        Normal,
        Empty,
        Loading,
    }

    /// <summary>
    ///   A collection of <see cref="PackageItem" /> objects.
    /// </summary>
    public class PackageItemCollection : ObservableCollection<IPackageItem>
    {
        /// <summary>
        /// Gets the list state.
        /// </summary>
        public PackageListState State
        {
            // Loading wins over Empty, so a list that is empty during a load reports Loading.
            get
            {
                if (_LoadInProgress)
                    return PackageListState.Loading;
                if (Count == 0)
                    return PackageListState.Empty;
                return PackageListState.Normal;
            }
        }

        /// <summary>
        /// Indicates whether the package list is being loaded.
        /// </summary>
        public bool LoadInProgress
        {
            get { return this._LoadInProgress; }
            // State is derived from this flag, so State is raised here. LoadInProgress itself
            // raises no notification.
            set { this._LoadInProgress = value; OnPropertyChanged(new PropertyChangedEventArgs("State")); }
        }

        private bool _LoadInProgress;

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // Base runs first so Count already reflects the change. Any add, remove or reset can
            // move Count to or from zero, so State is re-announced.
            base.OnCollectionChanged(e);
            OnPropertyChanged(new PropertyChangedEventArgs("State"));
        }
    }

    /// <summary>
    ///   Defines the type of a package source.
    /// </summary>
    public enum PackageSourceType
    {
        Installed,
        Available,
        Update,
    }
}
