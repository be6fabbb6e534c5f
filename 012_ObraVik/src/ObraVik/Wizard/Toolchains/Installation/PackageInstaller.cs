using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using BSPEngine;

namespace ObraVik.Wizard.Toolchains.Installation
{
    /// <summary>
    /// A package to install: the archive at URL (IsFile) or the single file there, installed into InstallTo.
    /// </summary>
    public class InstallationJob
    {
        public string URL;
        public string Description;
        public bool IsFile;
        public long FileSize;
        public string FileHash;
        public string InstallTo;

        public override string ToString()
        {
            return Description ?? URL;
        }
    }

    /// <summary>
    /// An Android tool package (SDK, NDK, JDK, Ant ...) as the package catalog lists it.
    /// </summary>
    public class AndroidFrameworkPackage : DownloadablePackage
    {
    }

    /// <summary>
    /// Downloads and installs packages: an archive is unpacked into its folder, a single file copied into it.
    /// </summary>
    public static class PackageInstaller
    {
        /// <summary>
        /// Installs the jobs, downloading up to downloadThreads of them at once; returns how many were installed.
        /// A job that fails is reported to the diagnostics log and not counted.
        /// </summary>
        public static int InstallPackages(IEnumerable<InstallationJob> jobs, int downloadThreads)
        {
            int installed = 0;
            Parallel.ForEach(jobs, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, downloadThreads) }, job =>
            {
                try
                {
                    Install(job);
                    Interlocked.Increment(ref installed);
                }
                catch (Exception ex)
                {
                    DiagnosticsLog.ReportException(ex, "Failed to install " + job);
                }
            });
            return installed;
        }

        static void Install(InstallationJob job)
        {
            string temp = Path.GetTempFileName();
            try
            {
                using (var client = new WebClient())
                    client.DownloadFile(job.URL, temp);
                Directory.CreateDirectory(job.InstallTo);
                if (job.IsFile)
                    ZipFile.ExtractToDirectory(temp, job.InstallTo);
                else
                    File.Copy(temp, Path.Combine(job.InstallTo, Path.GetFileName(new Uri(job.URL).LocalPath)), true);
            }
            finally
            {
                File.Delete(temp);
            }
        }
    }
}
