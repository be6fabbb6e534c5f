/*
 * Data a header discovery bar reads: status text, a current state, and observable lists of missing
 * header entries and discovered directory entries.
 */
using System.Collections.ObjectModel;
using System.Reflection;

namespace GalleRio.IntelliSense
{
    [Obfuscation(Exclude = true)]
    public enum HeaderDiscoveryState
    {
        /// <summary>
        /// Inactive comes first, so it is the default value of the enum.
        /// </summary>
        Inactive,
        DoneWithNoMissing,
        DoneWithMissing,
        Searching,
    }

    [Obfuscation(Exclude = true)]
    public interface IHeaderDiscoveryBarDataProvider
    {
        string StatusText { get; }
        ObservableCollection<MissingHeaderFileEntry> MissingFileEntries { get; }
        ObservableCollection<DiscoveredDirEntry> DiscoveredDirEntries { get; }
        HeaderDiscoveryState CurrentState { get; }
        int DirectoryAddMode { get; set; }
        bool CanModifyBuildSettings { get; }
    }
}
