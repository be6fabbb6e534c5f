using System.IO;

namespace ObraVik
{
    public static class PathTools
    {
        /// <summary>
        /// Clears the read-only attribute of an existing file (e.g. one checked out read-only from
        /// source control) so that it can be overwritten.
        /// </summary>
        public static void DeleteReadOnlyFlag(string path)
        {
            if (!File.Exists(path))
                return;
            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        }
    }
}
