using ZalmeZa.Commands;

namespace ObraVik
{
    /// <summary>
    /// Settings kept for one remote host (edited in PerHostSettingsEditor): where temporary files
    /// and sources go on it, the environment its commands get, and whether X11 is forwarded.
    /// </summary>
    public struct HostSettings
    {
        public string HostName;
        public string TemporaryDirectory;
        public string DefaultSourceDirectory;
        public ModifiedEnvirionment Environment;
        public bool DisableX11;
    }
}
