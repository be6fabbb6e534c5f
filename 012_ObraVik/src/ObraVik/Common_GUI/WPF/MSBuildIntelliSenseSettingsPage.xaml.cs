/*
 * Shows the include directories that a project's build reports for IntelliSense, and lets the user
 * download remote ones into a local cache. ImportSettings runs the
 * GetAnnotatedIntelliSenseDirectories design-time target and stores each item's RelativePath in
 * _RawIncludeDirs. It then calls UpdateDirectoryList, which rebuilds Directories by mapping each
 * path through the project context and giving it a relative, missing, cached or mapped state. The
 * download buttons pass reloadable entries to ReloadDirectories, which fetches them from the
 * remote host and rebuilds the list. SetProjectContext must run before any rebuild, because the
 * mapping reads _Context. LoadSettings and SaveSettings leave the settings untouched.
 */
namespace ObraVik.Common_GUI.WPF {
    using System;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Collections.ObjectModel;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Media;
    using ObraVik.Dialogs;
    using ObraVikExtensibility;

    /// <summary>
    /// Interaction logic for MSBuildIntelliSenseSettingsPage.xaml
    /// </summary>
    internal partial class MSBuildIntelliSenseSettingsPage : UserControl, INotifyPropertyChanged, IExtendedProjectPropertiesPage, IProjectPropertiesPage, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        /// <summary>
        /// Bound list shown to the user. Every rebuild clears and refills it, so entries are
        /// recreated rather than updated.
        /// </summary>
        public ObservableCollection<MSBuildIncludeDirectory> Directories { get; } = new ObservableCollection<MSBuildIncludeDirectory>();
        /// <summary>
        /// Long-lived cache used to tell cached absolute directories from mapped ones, and to look
        /// up the per-host cache folder.
        /// </summary>
        private DeviceIncludeCache _Cache = new DeviceIncludeCache();
        private ProjectContext _Context;
        /// <summary>
        /// Paths exactly as the design-time target returned them. They are kept so the list can be
        /// rebuilt after a download or a cache edit without running the build again.
        /// </summary>
        private List<string> _RawIncludeDirs = new List<string>();

        public MSBuildIntelliSenseSettingsPage()
        {
            this.InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Opens the mapped folder of the row whose button was clicked. Rows with no mapped
            // path, such as missing directories, or whose folder no longer exists do nothing.
            string path = (((sender as Button).DataContext as MSBuildIncludeDirectory)?.MappedPath);
            if(!string.IsNullOrEmpty(path) && Directory.Exists(path))
                System.Diagnostics.Process.Start(path);
        }

        public Visibility ReloadSelectedVisibility
        {
            get
            {
                // The reload-selected button is shown only if at least one selected row is
                // reloadable. ListBox_SelectionChanged refreshes it by raising PropertyChanged for
                // this property name.
                return lbDirs.SelectedItems.OfType<MSBuildIncludeDirectory>().Where((d) => d.CanReload).FirstOrDefault() != null ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public void LoadSettings(object settingsObject, object pendingChanges)
        {
        }

        public void SaveSettings(object settingsObject, PropertyPageEditContext ectx)
        {
        }

        public bool SetProjectContext(ProjectContext newProjectContext, ProjectPageContext ctx2)
        {
            _Context = newProjectContext;
            return true;
        }

        public UIElement WPFControl
        {
            get
            {
                return this;
            }
        }

        public System.Windows.Forms.Control Control
        {
            get
            {
                return null;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void ImportSettings(ProjectPageContext ctx)
        {
            try
            {
                // If the target fails, _RawIncludeDirs keeps its old contents, because it is only
                // cleared after the output has been obtained.
                var output = ctx.ProjectObject.BuildDesignTimeTargets(new string[] { "GetAnnotatedIntelliSenseDirectories" }).GetTargetOutput("GetAnnotatedIntelliSenseDirectories");

                _RawIncludeDirs.Clear();
                foreach (var i in output.Items)
                    _RawIncludeDirs.Add(i.RelativePath);
                UpdateDirectoryList();
            }
            catch (Exception ex)
            {
                SupportClass.ShowErrorMessage(ex);
            }
        }

        private void UpdateDirectoryList()
        {
            Directories.Clear();
            // Include directory data must be loaded before GDBSourcePathToLocalSourcePath can map
            // paths.
            _Context.EnsureIncludeDirectoriesIsLoaded();
            foreach(var dir in _RawIncludeDirs)
            {
                // A null or empty result means the path has no local counterpart.
                string mappedPath = _Context.IncludeDirectories.GDBSourcePathToLocalSourcePath(dir, _Context.BSP, true, false);

                // Paths not starting with '/' count as relative. When one is unmapped it is
                // resolved against the BSP folder and then normalized: with BSPPath C:\bsp, 'inc'
                // becomes C:\bsp\inc.
                if(!dir.StartsWith("/"))
                {
                    if (string.IsNullOrEmpty(mappedPath))
                        mappedPath = Path.Combine(_Context.BSPPath, dir);

                    Directories.Add(new MSBuildIncludeDirectory() { RawPath = dir, State = MSBuildDirectoryState.Relative, MappedPath = Path.GetFullPath(mappedPath) });
                    continue;
                }

                // For absolute paths, no mapping means missing. A mapping that starts with the
                // device include cache root (case-insensitive) means cached. Any other mapping is
                // an ordinary mapped folder.
                if(String.IsNullOrEmpty(mappedPath))
                    Directories.Add(new MSBuildIncludeDirectory() { RawPath = dir, State = MSBuildDirectoryState.AbsoluteMissing });
                else if (mappedPath.StartsWith(_Cache.DeviceIncludeDirs, StringComparison.InvariantCultureIgnoreCase))
                    Directories.Add(new MSBuildIncludeDirectory() { RawPath = dir, State = MSBuildDirectoryState.AbsoluteCached, MappedPath = mappedPath });
                else
                    Directories.Add(new MSBuildIncludeDirectory() { RawPath = dir, State = MSBuildDirectoryState.AbsoluteMapped, MappedPath = mappedPath });
            }           
        }

        /// <summary>
        /// Downloads the given directories from the project's remote machine into separate folders,
        /// then rebuilds the list so their new states show. The host name must be extracted and
        /// _Cache must return a cache folder for that host; otherwise an error is shown and nothing
        /// is downloaded.
        /// </summary>
        private void ReloadDirectories(MSBuildIncludeDirectory[] directories)
        {
            try
            {
                DeviceIncludeCache Cache = new DeviceIncludeCache();
                string host;
                if (!ZalmeZa.Commands.RemoteHostSettings.ExtractHostName(_Context.RemoteMachineName, out host))
                    throw new Exception("Could not determine remote host name");
                DeviceIncludeCache.DeviceCache DevCache = _Cache.GetDeviceCacheDirectory(host, true);

                if(DevCache == null)
                    throw new Exception("Failed to locate include directory cache for " + host);

                // The download uses the fresh Cache instance. It passes each directory's RawPath,
                // the remote path, together with the context's include directory data and BSP.
                Cache.DownloadMultipleDirectories(_Context.RemoteMachineName, directories.Select((dir) => dir.RawPath), DeviceIncludeCache.DownloadOptions.DownloadToSeparateFolders, _Context.IncludeDirectories, _Context.BSP);

                UpdateDirectoryList();
            }
            catch (Exception ex)
            {
                SupportClass.ShowErrorMessage(ex);
            }
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ReloadSelectedVisibility"));
        }

        public event SettingsChanged SettingsChanged;

        private void DownloadOne_Click(object sender, RoutedEventArgs e)
        {
            // Per-row download button; the row's data context is the directory to fetch.
            var answer = (sender as Button).DataContext as MSBuildIncludeDirectory;
            if (answer != null)
            ReloadDirectories(new MSBuildIncludeDirectory[] { answer });
        }

        private void DownloadAll_Click(object sender, RoutedEventArgs e)
        {
            // Only reloadable rows are sent, and nothing happens if none qualify.
            var toLoad = Directories.Where((d) => d.CanReload).ToArray();
            if (toLoad.Length > 0)
                ReloadDirectories(toLoad);
        }

        private void DownloadSelected_Click(object sender, RoutedEventArgs e)
        {
            var toLoad = lbDirs.SelectedItems.OfType<MSBuildIncludeDirectory>().Where((d) => d.CanReload).ToArray();
            if (toLoad.Length > 0)
                ReloadDirectories(toLoad);
        }

        public string IntroText
        {
            get
            {
                return string.Format("{0} has detected the following include directories used by the current project:", "ObraVik");
            }
        }

        public AutoSizeMode AutoSizeMode
        {
            get
            {
                return AutoSizeMode.GrowAndShrink;
            }
        }

        /// <summary>
        /// Opens the cache management dialog for the remote host's cache, then rebuilds the list,
        /// since the dialog may have changed what is cached.
        /// </summary>
        private void EditCache_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DeviceIncludeCache Cache = new DeviceIncludeCache();
                string host;

                if (!ZalmeZa.Commands.RemoteHostSettings.ExtractHostName(_Context.RemoteMachineName, out host))
                    throw new Exception("Could not determine remote host name");
                DeviceIncludeCache.DeviceCache DevCache = _Cache.GetDeviceCacheDirectory(host, true);

                if (DevCache == null)
                    throw new Exception("Failed to locate include directory cache for " + host);

                new DeviceCacheManagementForm(DevCache).ShowDialog();
                UpdateDirectoryList();
            }
            catch (Exception ex)
            {
                SupportClass.ShowErrorMessage(ex);
            }
        }

        /// <summary>
        /// Describes the page to the properties dialog and creates it already bound to the project
        /// context.
        /// </summary>
        public class Stub : ProjectPropertiesPageDescriptionStub, IProjectPropertiesPageDescription
        {
            public int SortOrder
            {
                get
                {
                    // Evaluates to 5,242,880, which is compared with the SortOrder of the other
                    // pages.
                    return 80 * 256 * 256;
                }
            }

            public System.Drawing.Image Icon
            {
                get
                {
                    return Properties.Resources.intellisense_dir;
                }
            }

            public string Title
            {
                get
                {
                    return "IntelliSense Directories";
                }
            }

            public IProjectPropertiesPage CreateSettingsPage(ProjectContext newProjectContext, ProjectPageContext ctx2)
            {
                MSBuildIntelliSenseSettingsPage answer = new MSBuildIntelliSenseSettingsPage();
                answer.SetProjectContext(newProjectContext, ctx2);
                return answer;
            }
        }
    }
}
