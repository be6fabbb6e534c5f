/*
 * Presents a list of the test frameworks that support the current toolchain type, followed by
 * downloadable framework packages that are not installed yet. Setting ProjectType rebuilds
 * AllItems from the installed framework map and the package catalog, and tries to keep the current
 * selection. The selection is tracked as an index into AllItems. Choosing a download entry
 * installs the package at once, rebuilds the list and selects the new framework by its package ID.
 * Every SelectedIndex assignment raises SelectedFrameworkChanged and PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using ObraVik.Common_GUI;
using ObraVik.TestEngine;

namespace ObraVik.Common_GUI.WPF
{
    /// <summary>
    /// Interaction logic for TestFrameworkSelectionControl.xaml
    /// </summary>
    public partial class TestFrameworkSelectionControl : UserControl, INotifyPropertyChanged
    {
        public ObservableCollection<object> AllItems { get; } = new ObservableCollection<object>();
        private BSPEngine.ToolchainType _ProjectType;
        private int _SelectedIndex = -1;

        public TestFrameworkSelectionControl()
        {
            InitializeComponent();
            // Makes this control the combo box's binding source.
            cbItems.DataContext = this;
        }

        public BSPEngine.ToolchainType ProjectType
        {
            get
            {
                return _ProjectType;
            }
            set
            {
                _ProjectType = value;
                UpdateItemList();
            }
        }

        /// <summary>
        /// List entry for an installed framework; its download image stays hidden.
        /// </summary>
        public class FrameworkItem
        {
            public Visibility DownloadImageVisibility { get { return Visibility.Collapsed; } }
            public TestFrameworkDefinition Framework;
            public string Text { get { return Framework?.Name; } }
        }

        /// <summary>
        /// List entry for a catalog package that is not installed; its download image is shown.
        /// </summary>
        public class DownloadItem
        {
            public Visibility DownloadImageVisibility { get { return Visibility.Visible; } }
            public ObraVik.Backend.DownloadablePackageCatalog.TFPSummary Summary;
            public string Text { get { return "Download " + Summary?.PackageDescription + "..."; } }
        }

        public string SelectedFrameworkID
        {
            get
            {
                return (SelectedItem as FrameworkItem)?.Framework?.ID;
            }
            set
            {
                // A null or unknown ID makes IndexOf(null) return -1, which clears the selection.
                // Download entries never match, because they are not FrameworkItems.
                var found = value == null ? null : AllItems.FirstOrDefault((i) => (i as FrameworkItem)?.Framework?.ID == value);
                SelectedIndex = AllItems.IndexOf(found);
            }
        }

        public TestFrameworkDefinition SelectedFrameworkObject
        {
            get
            {
                return (SelectedItem as FrameworkItem)?.Framework;
            }
        }

        public int SelectedIndex
        {
            get
            {
                return _SelectedIndex;
            }
            set
            {
                // The index is stored first, so SelectedItem reads the newly chosen entry.
                _SelectedIndex = value;
                var dl = SelectedItem as DownloadItem;
                if(dl != null)
                {
                    // The package ID is read before the rebuild replaces every item. It is later
                    // used as the framework ID to select, so the two IDs must match.
                    string newID = dl.Summary.PackageID;

                    // A count above zero counts as success. Otherwise an exception is thrown and
                    // the events below are not raised.
                    if (ObraVik.Wizard.Toolchains.Installation.PackageInstaller.InstallPackages(new List<ObraVik.Wizard.Toolchains.Installation.InstallationJob>() { dl.Summary.ToInstallationJob() }, ObraVikGlobals.Instance.Settings.Common.Other.DownloadThreads) > 0)
                    {
                        ObraVikGlobals.ResetDownloadablePackageCatalogTimestamp();
                        UpdateItemList();
                        // This assignment re-enters SelectedIndex and raises the change events for
                        // the new item, before the outer call raises them again.
                        SelectedFrameworkID = newID;
                    }
                    else
                        throw new Exception("Package download failed");
                }

                SelectedFrameworkChanged?.Invoke(this, EventArgs.Empty);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SelectedIndex"));
            }
        }

        private object SelectedItem
        {
            get
            {
                // Out-of-range indexes, including the initial -1, mean no selection.
                if (_SelectedIndex < 0 || _SelectedIndex >= AllItems.Count)
                    return null;
                else
                    return AllItems[_SelectedIndex];
            }
        }

        private void UpdateItemList()
        {
            // Saved before Clear, which empties what SelectedFrameworkID reads.
            string oldID = SelectedFrameworkID;

            AllItems.Clear();

            HashSet<string> existingIDs = new HashSet<string>();
            foreach (var fw in ObraVikGlobals.MakeTestFrameworkMapAndFlushCaches())
            {
                // Every installed framework's ID is recorded, even one not listed for this
                // toolchain, so its package is not offered for download.
                existingIDs.Add(fw.Key.ID);
                if (fw.Key.GetProjectData(_ProjectType) != null)
                    AllItems.Add(new FrameworkItem() { Framework = fw.Key });
            }
            // A catalog failure only adds a warning; the installed frameworks stay listed.
            try
            {
                var catalog = ObraVik.Backend.DownloadablePackageCatalog.DownloadCatalog(false, false);
                if (catalog != null)
                    foreach (var p in catalog.Packages.Where((p) => p is ObraVik.Backend.DownloadablePackageCatalog.TFPSummary))
                        if (!existingIDs.Contains(p.PackageID))
                            AllItems.Add(new DownloadItem() { Summary = p as ObraVik.Backend.DownloadablePackageCatalog.TFPSummary });
            }
            catch (Exception ex) { VSTasks.Default.AddExceptionAsWarning(ex, "Failed to build a list of downloadable test framework packages"); }

            // With no previous selection, the first entry is picked if it is an installed
            // framework. Otherwise the old ID is selected again, and if that ID is gone the index
            // becomes -1.
            if (oldID == null && AllItems.Count > 0 && AllItems[0] is FrameworkItem)
                SelectedIndex = 0;
            else
                SelectedFrameworkID = oldID;
        }

        public event EventHandler SelectedFrameworkChanged;
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
