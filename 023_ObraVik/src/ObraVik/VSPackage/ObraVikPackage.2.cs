using System;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;

namespace ObraVik.VSPackage
{
    public sealed partial class ObraVikPackage
    {
        /// <summary>The package instance Visual Studio created; null until then</summary>
        public static ObraVikPackage Instance { get; private set; }

        /// <summary>The global settings, loaded from the registry when the package is created</summary>
        public readonly ObraVikSettings Config = new ObraVikSettings();

        /// <summary>The IDE's debugger as the backend drives it (the add-in's ProgramHost); null until the add-in hands it over</summary>
        public IDebuggerBackend DebugApi;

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
    }
}
