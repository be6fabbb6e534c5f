using System;
using System.Linq;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;

namespace ObraVik.VSPackage
{
    public sealed partial class ObraVikPackage
    {
        /// <summary>The package instance Visual Studio created; null until then</summary>
        public static ObraVikPackage Instance { get; private set; }

        /// <summary>
        /// Visual Studio runs the package: it has created it and handed it its automation object (the package's
        /// ServiceProvider). Only then do messages and questions go to its shell; a package made without Visual
        /// Studio writes them to the log and answers the default.
        /// </summary>
        public static bool IsHosted => Instance != null && ObraVikPackageCommon.ServiceProvider != null;

        /// <summary>The global settings, loaded from the registry when the package is created</summary>
        public readonly ObraVikSettings Config = new ObraVikSettings();

        /// <summary>The IDE's debugger as the backend drives it: the add-in's bridge (GetBackend); null until the add-in is created</summary>
        public IDebuggerBackend DebugApi => GetBackend();

        /// <summary>The global settings (Config), as PackageHost.SettingsManager hands them out</summary>
        public ObraVikSettings GetSettings()
        {
            return Config;
        }

        readonly PortSupplierSettings _PortSupplierSettings = new PortSupplierSettings();

        /// <summary>The saved SSH hosts and the connections to them, as the port supplier's ports share them</summary>
        public PortSupplierSettings GetPortSupplierSettings()
        {
            return _PortSupplierSettings;
        }

        /// <summary>What the package's windows open source locations with (s1().h2(file, line)): the package itself</summary>
        public ObraVikPackage s1()
        {
            return this;
        }

        /// <summary>Opens a source file in the editor with the caret on a line (1-based)</summary>
        public void h2(string file, int line)
        {
            VsShellUtilities.OpenDocument(ServiceProvider.GlobalProvider, file, Guid.Empty, out _, out _, out _, out IVsTextView view);
            view?.SetCaretPos(line - 1, 0);
            view?.CenterLines(line - 1, 1);
        }

        public void LogException(Exception ex)
        {
            DiagnosticsLog.ReportException(ex, "ObraVik");
        }

        /// <summary>The main thread's context (the package is created on the main thread)</summary>
        readonly System.Threading.SynchronizationContext _MainThread = System.Threading.SynchronizationContext.Current;

        public System.Threading.SynchronizationContext GetSynchronizationContext()
        {
            return _MainThread;
        }

        /// <summary>The major version of the Visual Studio that runs the package (0 when it is not known)</summary>
        public int GetVisualStudioVersion()
        {
            return ParseVSVersionToInt((GetService(typeof(EnvDTE.DTE)) as EnvDTE.DTE)?.Version);
        }

        /// <summary>How the debug engine issues gdb commands: its traffic is traced with the verbose output</summary>
        public CommandMarshallingContext GetCommandMarshaller()
        {
            return new CommandMarshallingContext(false, Config.Common.Output.EnableVerboseOutput);
        }

        /// <summary>No window of the package shows gdb's timeouts: the engine shows its own</summary>
        public UIHost GetUIHost()
        {
            return null;
        }

        /// <summary>Set while no licence data has been delivered, as the add-in's trial checks read it</summary>
        public bool IsLicenseExpired()
        {
            return !ChecksumHost.CheckState.IsActivated();
        }

        /// <summary>The product's update server is not part of this tree: ErrorReporter.CheckForUpdates only says so</summary>
        public bool ShouldCheckForUpdates()
        {
            return true;
        }

        /// <summary>Installed toolchains and BSPs that the package catalog kept on this computer does not list (they get no updates)</summary>
        public bool ShouldWarnAboutUnregisteredPackages()
        {
            return GetUnregisteredPackages().Length > 0;
        }

        internal static string[] GetUnregisteredPackages()
        {
            var catalog = ObraVik.Backend.DownloadablePackageCatalog.DownloadCatalog(false, false);
            if (catalog?.Packages == null)
                return new string[0];
            var registered = new System.Collections.Generic.HashSet<string>(catalog.Packages.Select(p => p.PackageID));
            var globals = ObraVikGlobals.Instance;
            return globals.BSPManager.LoadBSPs(globals.ToolchainManager).Select(b => b.BSP.PackageID)
                .Concat(globals.ToolchainManager.LoadToolchains().Select(t => t.Toolchain.ToolchainID))
                .Where(id => id != null && !registered.Contains(id)).ToArray();
        }
    }
}
