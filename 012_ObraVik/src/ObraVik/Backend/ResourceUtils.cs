using System.IO;

namespace ObraVik.Backend
{
    /// <summary>
    /// Locates the data files that ship with the plugin.
    /// </summary>
    public static class ResourceUtils
    {
        /// <summary>
        /// Data files such as RegularExpressions.xml lie in the plugin folder, beside ObraVik.exe.
        /// </summary>
        public static string GetPluginFile(string fileName)
        {
            return Path.Combine(Path.GetDirectoryName(typeof(ResourceUtils).Assembly.Location), fileName);
        }

        /// <summary>
        /// The folder that tool packages (test frameworks ...) are installed in, a folder per package.
        /// </summary>
        public static string ToolPackageDirectory => Path.Combine(BSPEngine.BSPManager.BaseDirectory, "ToolPackages");
    }
}
