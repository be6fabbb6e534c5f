using System;

namespace ObraVik.VSPackage
{
    public sealed partial class ObraVikPackage
    {
        /// <summary>The package instance Visual Studio created; null until then</summary>
        public static ObraVikPackage Instance { get; private set; }

        /// <summary>The global settings, loaded from the registry when the package is created</summary>
        public readonly ObraVikSettings Config = new ObraVikSettings();

        /// <summary>The global settings (Config), as PackageHost.SettingsManager hands them out</summary>
        public ObraVikSettings GetSettings()
        {
            return Config;
        }

        public void LogException(Exception ex)
        {
            DiagnosticsLog.ReportException(ex, "ObraVik");
        }
    }
}
