namespace BSPEngine
{
    /// <summary>
    /// A package that can be downloaded and installed (a catalog entry's common part, stored in the catalog XML).
    /// </summary>
    public class DownloadablePackage
    {
        public string PackageID;
        public string PackageVersion;
        public string PackageDescription;
        public string PackageURL;
        public long PackageSize;
        public string PackageHash;

        /// <summary>
        /// The folder under the package kind's folder that the package is installed to.
        /// </summary>
        public string InstallSubdirectory;
    }

    /// <summary>
    /// A toolchain that can be downloaded: its versions and the file to fetch.
    /// </summary>
    public class DownloadableToolchain
    {
        public int SmartInstallVersion;
        public string GCCVersion;
        public string GDBVersion;
        public string LIBCVersion;
        public string URL;
        public long FileSize;
        public string FileHash;
    }
}
