using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ObraVikProjectHelpers;
using ZalmeZa.Commands;

namespace ObraVik
{
    /// <summary>
    /// Local copies of include directories of remote machines, a folder per machine under DeviceIncludeDirs. A
    /// downloaded directory is mapped in the project's path mapping, so that the paths the remote compiler reports
    /// lead to the copies.
    /// </summary>
    public class DeviceIncludeCache
    {
        public enum DownloadOptions
        {
            /// <summary>Each directory goes into a numbered folder of its own.</summary>
            DownloadToSeparateFolders,
            /// <summary>Each directory keeps its remote path under the machine's folder.</summary>
            KeepRemotePaths,
        }

        /// <summary>
        /// The cache of one machine: its folder and the remote directories downloaded into it, each with its copy.
        /// </summary>
        public class DeviceCache
        {
            public readonly string Host;
            public readonly string Directory;

            public DeviceCache(string host, string directory)
            {
                Host = host;
                Directory = directory;
            }

            string IndexFile => Path.Combine(Directory, "cache.txt");

            /// <summary>
            /// Remote directory and local copy, as "remote => local" lines of the cache's index.
            /// </summary>
            public List<KeyValuePair<string, string>> Entries
            {
                get
                {
                    if (!File.Exists(IndexFile))
                        return new List<KeyValuePair<string, string>>();
                    return File.ReadAllLines(IndexFile).Select(l => l.Split(new[] { " => " }, 2, StringSplitOptions.None)).Where(p => p.Length == 2)
                        .Select(p => new KeyValuePair<string, string>(p[0], p[1])).ToList();
                }
            }

            internal void SaveEntries(IEnumerable<KeyValuePair<string, string>> entries)
            {
                File.WriteAllLines(IndexFile, entries.Select(e => e.Key + " => " + e.Value));
            }

            /// <summary>
            /// Deletes the copy of a remote directory.
            /// </summary>
            public void Remove(string remoteDirectory)
            {
                var entries = Entries;
                foreach (var entry in entries.Where(e => e.Key == remoteDirectory))
                    if (System.IO.Directory.Exists(entry.Value))
                        System.IO.Directory.Delete(entry.Value, true);
                SaveEntries(entries.Where(e => e.Key != remoteDirectory));
            }

            public override string ToString()
            {
                return Host;
            }
        }

        public string DeviceIncludeDirs => Path.Combine(BSPEngine.BSPManager.BaseDirectory, "RemoteSourceCache");

        /// <summary>
        /// The cache of a machine; null when it has none and create is not set.
        /// </summary>
        public DeviceCache GetDeviceCacheDirectory(string host, bool create)
        {
            string dir = Path.Combine(DeviceIncludeDirs, host);
            if (!Directory.Exists(dir))
            {
                if (!create)
                    return null;
                Directory.CreateDirectory(dir);
            }
            return new DeviceCache(host, dir);
        }

        /// <summary>
        /// Copies the remote directories into the machine's cache with scp and maps each in the mapping (replacing an
        /// earlier mapping of the same directory).
        /// </summary>
        public void DownloadMultipleDirectories(RemoteHostSettings host, IEnumerable<string> remoteDirectories, DownloadOptions options, SourceDirMapping mapping, BSPEngine.IVarStringExpander variables)
        {
            if (host == null || host.Transport != TransportType.SSH)
                throw new NotSupportedException("Include directories can only be downloaded from machines reached over SSH");
            var cache = GetDeviceCacheDirectory(host.HostName, true);
            var entries = cache.Entries;
            foreach (var remote in remoteDirectories)
            {
                string local = options == DownloadOptions.DownloadToSeparateFolders
                    ? Path.Combine(cache.Directory, (entries.Count + 1).ToString())
                    : Path.Combine(cache.Directory, remote.TrimStart('/'));
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                string source = string.IsNullOrEmpty(host.UserName) ? host.HostName : host.UserName + "@" + host.HostName;
                RunScp(string.Format("-r -q \"{0}:{1}\" \"{2}\"", source, remote, local));
                entries.RemoveAll(e => e.Key == remote);
                entries.Add(new KeyValuePair<string, string>(remote, local));
                mapping.Directories.RemoveAll(d => d.RemoteDir == remote);
                mapping.Directories.Add(new SourceDirMappingEntry { RemoteDir = remote, LocalDir = local, Source = SourceDirMappingEntry.MappingSource.SourceCache });
            }
            cache.SaveEntries(entries);
        }

        static void RunScp(string arguments)
        {
            var startInfo = new ProcessStartInfo("scp", "-o BatchMode=yes " + arguments) { UseShellExecute = false, RedirectStandardError = true, CreateNoWindow = true };
            using (var process = Process.Start(startInfo))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new Exception("scp " + arguments + " failed: " + error);
            }
        }
    }
}

namespace ObraVik.Dialogs
{
    /// <summary>
    /// Lists the directories cached for a machine and deletes those the user selects.
    /// </summary>
    public class DeviceCacheManagementForm : Form
    {
        readonly DeviceIncludeCache.DeviceCache _Cache;
        readonly ListBox _Entries = new ListBox { Dock = DockStyle.Fill, SelectionMode = SelectionMode.MultiExtended };

        public DeviceCacheManagementForm(DeviceIncludeCache.DeviceCache cache)
        {
            _Cache = cache;
            Text = "Include directory cache of " + cache.Host;
            Size = new System.Drawing.Size(600, 400);
            var delete = new Button { Text = "Delete", Dock = DockStyle.Bottom };
            delete.Click += (s, e) =>
            {
                foreach (KeyValuePair<string, string> entry in _Entries.SelectedItems.Cast<object>().ToList())
                    _Cache.Remove(entry.Key);
                Reload();
            };
            Controls.Add(_Entries);
            Controls.Add(delete);
            Reload();
        }

        void Reload()
        {
            _Entries.Items.Clear();
            _Entries.Items.AddRange(_Cache.Entries.Cast<object>().ToArray());
        }
    }
}
