/*
 * Reads the package catalog from an XML file in BSPManager.BaseDirectory and keeps one
 * deserialized copy in static fields, reloading it when the file's last-write time changes. The
 * nested PackageSummary subclasses are the catalog entries, and their XmlType names let one
 * Packages array hold toolchains, BSPs and the EDP, EFP and TFP kinds. Each of the BSP, EDP, TFP
 * and EFP summaries turns into an InstallationJob whose InstallTo folder depends on the kind.
 * Toolchains convert to a DownloadableToolchain instead.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using ObraVik.Wizard.Toolchains.Installation;

namespace ObraVik.Backend
{
    public class DownloadablePackageCatalog
    {
        public PackageSummary[] Packages;

        /// <summary>
        /// The catalog file kept in the packages folder. The package server that it comes from is not part of this
        /// tree: the kept file is the catalog.
        /// </summary>
        public static string CatalogFile => Path.Combine(BSPEngine.BSPManager.BaseDirectory, "PackageCatalog.xml");

        /// <summary>
        /// Both cache fields are read and written only inside a lock on the
        /// DownloadablePackageCatalog type object.
        /// </summary>
        static DownloadablePackageCatalog _Cached;
        static DateTime _CachedTimestamp;

        /// <summary>
        /// The package catalog, read again when forceRefresh is set, when the file changed or after
        /// ObraVikGlobals.ResetDownloadablePackageCatalogTimestamp; null when there is none. A catalog that does not
        /// load throws when throwOnError is set and is otherwise null.
        /// </summary>
        public static DownloadablePackageCatalog DownloadCatalog(bool forceRefresh, bool throwOnError)
        {
            try
            {
                // The existence check and the timestamp read happen before the lock. A missing
                // file returns null and leaves the cache as it was.
                if (!File.Exists(CatalogFile))
                    return null;
                var timestamp = File.GetLastWriteTimeUtc(CatalogFile);
                lock (typeof(DownloadablePackageCatalog))
                {
                    if (forceRefresh || _Cached == null || timestamp != _CachedTimestamp)
                    {
                        // If LoadObject throws, neither field changes, so the old catalog stays
                        // cached and the next call with the newer timestamp tries the load again.
                        _Cached = BSPEngine.XmlTools.LoadObject<DownloadablePackageCatalog>(CatalogFile);
                        _CachedTimestamp = timestamp;
                    }
                    return _Cached;
                }
            }
            catch (Exception)
            {
                // A bare throw rethrows the original exception with its stack trace. Otherwise any
                // failure, including an error reading the file time, becomes null.
                if (throwOnError)
                    throw;
                return null;
            }
        }

        /// <summary>
        /// Only _Cached is cleared. The old _CachedTimestamp does not matter, because a null
        /// _Cached makes the next DownloadCatalog call reload.
        /// </summary>
        internal static void ResetTimestamp()
        {
            lock (typeof(DownloadablePackageCatalog))
                _Cached = null;
        }

        [XmlInclude(typeof(ToolchainSummary))]
        [XmlInclude(typeof(BSPSummary))]
        [XmlInclude(typeof(EDPSummary))]
        [XmlInclude(typeof(EFPSummary))]
        [XmlInclude(typeof(TFPSummary))]
        public abstract class PackageSummary : BSPEngine.DownloadablePackage
        {
            /// <summary>
            /// Directory and InstalledVersion are not read from or written to the catalog XML,
            /// unlike IsOldVersion.
            /// </summary>
            [XmlIgnore]
            public string Directory;

            [XmlIgnore]
            public string InstalledVersion;
            public bool IsOldVersion;

            [XmlIgnore]
            public abstract string UserFriendlyType { get; }

            /// <summary>
            /// The base returns null. ToolchainSummary keeps that default, while the BSP, EDP, TFP
            /// and EFP summaries override it.
            /// </summary>
            internal virtual ObraVik.Wizard.Toolchains.Installation.InstallationJob ToInstallationJob()
            {
                return null;
            }
        }

        /// <summary>
        /// The XmlType name is the element type the catalog uses for this entry kind.
        /// </summary>
        [XmlType("com.dravidor.package.toolchain")]
        public class ToolchainSummary : PackageSummary
        {
            public int SmartInstallVersion;
            public string BinutilsVersion;
            public string GCCVersion;
            public string GDBVersion;
            public string LIBCVersion;
            public string Comments;
            public BSPEngine.ToolchainType Type;
            public string Target;

            [XmlIgnore]
            public override string UserFriendlyType
            {
                get { return "Toolchain"; }
            }

            /// <summary>
            /// Carries over the GCC, GDB, LIBC and SmartInstall versions and maps PackageURL,
            /// PackageSize and PackageHash to URL, FileSize and FileHash. BinutilsVersion,
            /// Comments, Type and Target are not copied.
            /// </summary>
            internal BSPEngine.DownloadableToolchain ToDownloadableToolchain()
            {
                return new BSPEngine.DownloadableToolchain()
                {
                    SmartInstallVersion = SmartInstallVersion,
                    GCCVersion = GCCVersion,
                    GDBVersion = GDBVersion,
                    LIBCVersion = LIBCVersion,
                    URL = PackageURL,
                    FileSize = PackageSize,
                    FileHash = PackageHash,
                };
            }
        }

        [XmlType("com.dravidor.package.bsp")]
        public class BSPSummary : PackageSummary
        {
            public string Target;
            public BSPEngine.MCU[] MCUs;

            [XmlIgnore]
            public override string UserFriendlyType { get { return "BSP"; } }

            internal override ObraVik.Wizard.Toolchains.Installation.InstallationJob ToInstallationJob()
            {
                // InstallTo nests PackageID under InstallSubdirectory. With a base of C:\B,
                // subdirectory sub and ID pkg, it is C:\B\EmbeddedBSPs\sub\pkg.
                return new InstallationJob()
                {
                    URL = PackageURL,
                    Description = PackageDescription,
                    IsFile = true,
                    FileSize = PackageSize,
                    FileHash = PackageHash,
                    InstallTo = string.Format(@"{0}\EmbeddedBSPs\{1}\{2}", BSPEngine.BSPManager.BaseDirectory, InstallSubdirectory, PackageID),
                };
            }
        }

        [XmlType("com.dravidor.package.edp")]
        public class EDPSummary : PackageSummary
        {
            [XmlIgnore]
            public override string UserFriendlyType { get { return "EDP"; } }

            internal override ObraVik.Wizard.Toolchains.Installation.InstallationJob ToInstallationJob()
            {
                // Installs to EmbeddedDebugPackages under the base directory, in a folder named by
                // PackageID alone.
                return new InstallationJob()
                {
                    URL = PackageURL,
                    Description = PackageDescription,
                    IsFile = true,
                    FileSize = PackageSize,
                    FileHash = PackageHash,
                    InstallTo = string.Format(@"{0}\EmbeddedDebugPackages\{1}", BSPEngine.BSPManager.BaseDirectory, PackageID),
                };
            }
        }

        [XmlType("com.dravidor.package.tfp")]
        public class TFPSummary : PackageSummary
        {
            [XmlIgnore]
            public override string UserFriendlyType { get { return "TFP"; } }

            internal override ObraVik.Wizard.Toolchains.Installation.InstallationJob ToInstallationJob()
            {
                // Unlike the other kinds, the target lies under ResourceUtils.ToolPackageDirectory
                // rather than BSPManager.BaseDirectory.
                return new InstallationJob()
                {
                    URL = PackageURL,
                    Description = PackageDescription,
                    IsFile = true,
                    FileSize = PackageSize,
                    FileHash = PackageHash,
                    InstallTo = string.Format(@"{0}\{1}", ResourceUtils.ToolPackageDirectory, PackageID),
                };
            }
        }

        [XmlType("com.dravidor.package.efp")]
        public class EFPSummary : PackageSummary
        {
            public string GNUTargetRegex;
            public BSPEngine.EmbeddedFramework[] Frameworks;

            [XmlIgnore]
            public override string UserFriendlyType { get { return "EFP"; } }

            internal override ObraVik.Wizard.Toolchains.Installation.InstallationJob ToInstallationJob()
            {
                // The folder under EmbeddedEFPs is named by InstallSubdirectory, not by PackageID.
                return new InstallationJob()
                {
                    URL = PackageURL,
                    Description = PackageDescription,
                    IsFile = true,
                    FileSize = PackageSize,
                    FileHash = PackageHash,
                    InstallTo = string.Format(@"{0}\EmbeddedEFPs\{1}", BSPEngine.BSPManager.BaseDirectory, InstallSubdirectory),
                };
            }
        }
    }
}
