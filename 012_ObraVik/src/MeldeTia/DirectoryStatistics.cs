
/*
 * Holds counts of files, directories and symlinks, plus a total byte size.
 */
namespace MeldeTia
{
	public class DirectoryStatistics
	{
		public int TotalFiles, TotalDirectories, TotalSymlinks;
		public long TotalBytes;
	}
}
