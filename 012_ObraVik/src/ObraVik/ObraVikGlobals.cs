using System.Collections.Generic;
using System.IO;
using BSPEngine;
using ObraVik.Backend;
using ObraVik.TestEngine;

namespace ObraVik
{
    /// <summary>
    /// What the wizards and pages share outside Visual Studio's package: the global settings (the package's when
    /// it is loaded, else those saved in the registry), the installed test frameworks and the package catalog.
    /// </summary>
    public class ObraVikGlobals
    {
        static ObraVikGlobals _Instance;

        public static ObraVikGlobals Instance => _Instance ?? (_Instance = new ObraVikGlobals());

        public ObraVikSettings Settings => ObraVik.VSPackage.ObraVikPackage.Instance?.Config ?? (_Settings ?? (_Settings = new ObraVikSettings(true)));
        ObraVikSettings _Settings;

        public readonly BSPManager BSPManager = new BSPManager();
        public readonly ToolchainManager ToolchainManager = new ToolchainManager();

        /// <summary>
        /// Makes the next look at the embedded framework packages read them again (after installing some).
        /// </summary>
        public void ReloadExternalFrameworks()
        {
            BSPManager.ReloadExternalFrameworks();
        }

        /// <summary>
        /// Makes the next look at the package catalog read it again (after packages were installed).
        /// </summary>
        public static void ResetDownloadablePackageCatalogTimestamp()
        {
            DownloadablePackageCatalog.ResetTimestamp();
        }

        /// <summary>
        /// The test frameworks installed in the tool packages folder (a TestFramework.xml per package folder), each
        /// with its folder. Frameworks are read again on every call.
        /// </summary>
        public static Dictionary<TestFrameworkDefinition, string> MakeTestFrameworkMapAndFlushCaches()
        {
            var result = new Dictionary<TestFrameworkDefinition, string>();
            if (!Directory.Exists(ResourceUtils.ToolPackageDirectory))
                return result;
            foreach (var dir in Directory.GetDirectories(ResourceUtils.ToolPackageDirectory))
            {
                string file = Path.Combine(dir, TestFrameworkDefinition.FrameworkDefinitionFileName);
                if (File.Exists(file))
                    result[XmlTools.LoadObject<TestFrameworkDefinition>(file)] = dir;
            }
            return result;
        }
    }

    /// <summary>
    /// The product's usage statistics (which wizards are completed or cancelled). The service that collects them
    /// is not part of this tree: the codes go to the diagnostics trace only.
    /// </summary>
    public static class ProductUsageCollection
    {
        public static void LogUsage(string code)
        {
            System.Diagnostics.Trace.TraceInformation("ObraVik usage: {0}", code);
        }
    }

    /// <summary>
    /// Problems that the user should see without being stopped (Visual Studio's task list); they are written to
    /// the diagnostics log.
    /// </summary>
    public class VSTasks
    {
        public static readonly VSTasks Default = new VSTasks();

        public void AddExceptionAsWarning(System.Exception ex, string message)
        {
            DiagnosticsLog.ReportException(ex, message);
        }
    }

    /// <summary>
    /// Copies folders for the wizards and the templates of frameworks.
    /// </summary>
    public static class DirectoryReader
    {
        /// <summary>
        /// Copies the folder's files and subfolders into the target folder, replacing files there; with a filter,
        /// only the files whose full path it accepts.
        /// </summary>
        public static void CopyDirectory(string source, string target, System.Func<string, bool> filter)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
                if (filter == null || filter(file))
                    File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            foreach (var dir in Directory.GetDirectories(source))
                CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)), filter);
        }
    }
}
