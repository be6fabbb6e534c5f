using System;
using System.IO;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using FenteRel;

namespace Dravidor.Build.Tasks
{
	public class InitializeFastUpToDateCheckFile : Microsoft.Build.Utilities.Task
	{
		/// <summary>
		/// Required. Specifies path to the fast dependency database file.
		/// </summary>
		[Required]
		public string FastUpToDateCheckDatabaseFile
		{
			get;
			set;
		}

		/// <summary>
		/// Optional. Specifies an extra dependecy that must first be checked besides the ones from the dependency database (e.g. if spec files are used).
		/// </summary>
		public string[] ExtraDependencies
		{
			get;
			set;
		}

		public override bool Execute()
		{
			try
			{
				// Deleting first means Save starts from an empty file rather than appending.
				Directory.CreateDirectory(Path.GetDirectoryName(FastUpToDateCheckDatabaseFile));
				if (File.Exists(FastUpToDateCheckDatabaseFile))
					File.Delete(FastUpToDateCheckDatabaseFile);
				var database = new FastDependencyDatabase(FastDependencyDatabase.DependencyRecordSource.None);
				if (ExtraDependencies != null)
				{
					foreach(var dep in ExtraDependencies)
					{
						// Missing or empty paths are skipped silently rather than failing the
						// task.
						if (!string.IsNullOrEmpty(dep) && File.Exists(dep))
							database.AddRecord(Path.GetFullPath(dep), File.GetLastWriteTime(dep));
					}
				}
				// The database is saved with source None, so it holds only the extra dependencies
				// until later steps append to it.
				database.Save(FastUpToDateCheckDatabaseFile, false, true);
				return true;
			}
			catch(Exception ex)
			{
				SmartSwitchTask.LogErrorFromExceptionEx(Log, ex);
				return false;
			}
		}
	}
}
