namespace ObraVik.Backend.TeamSettings
{
    /// <summary>
    /// The settings a team shares between its machines, as the host provides them to the package.
    /// </summary>
    public class TeamSettingsEngine
    {
        readonly bool _TestMode;

        /// <summary>
        /// testMode: the engine serves a test host.
        /// </summary>
        public TeamSettingsEngine(bool testMode)
        {
            _TestMode = testMode;
        }
    }
}
