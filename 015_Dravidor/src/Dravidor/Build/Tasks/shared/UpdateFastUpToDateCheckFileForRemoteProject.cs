/*
 * Rebuilds the fast up-to-date database from the source transfer cache read through BuildHelper.
 * Each cached file that still exists on disk is recorded with its cached timestamp under the
 * FileTransfer record source, and the database is then saved. A missing or empty cache leaves the
 * database file untouched. Errors are logged only as warnings and the task still returns true, so
 * this step never fails the build.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Dravidor.Build.Tasks;
using FenteRel;
using System;
using System.IO;
using System.Linq;
using ObraVik.MSBuild;

namespace Dravidor.build.tasks.shared
{
    public class UpdateFastUpToDateCheckFileForRemoteProject : Task
    {
        public UpdateFastUpToDateCheckFileForRemoteProject()
        {
            // Runs the same assembly locator set-up as ObraVikTask, since this task does not
            // derive from it.
            ObraVikAssemblyLocator.Initialize();
        }

        [Required]
        public string ObraVikSettingsFile
        {
            get;
            set;
        }
        [Required]
        public string FastUpToDateCheckDatabaseFile
        {
            get;
            set;
        }

        public override bool Execute()
        {
            try
            {
                using (BuildHelper h = new BuildHelper(ObraVikSettingsFile))
                {
                    var cache = h.ReadSourceTransferCache();
                    if (cache == null)
                        return true;
                    BuildHelper.FileInfo[] files = cache.ToArray();
                    if (files.Length > 0)
                    {
                        FastDependencyDatabase db = new FastDependencyDatabase(FastDependencyDatabase.DependencyRecordSource.FileTransfer);
                        foreach (BuildHelper.FileInfo fi in files)
                        {
                            // Files no longer present locally are skipped rather than recorded.
                            if (File.Exists(fi.Path))
                                db.AddRecord(fi.Path, fi.Timestamp);
                        }
                        db.Save(FastUpToDateCheckDatabaseFile, true, true);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.LogWarningFromException(ex);
                return true;
            }
        }
    }
}
