namespace ObraVik.Backend.Subsystems.Debugging
{
    /// <summary>
    /// Debugging with a gdb on this machine (attaching to a local process).
    /// </summary>
    public class LocalDebugSubsystemSettings : DirectDebugSubsystemSettingsBase
    {
        /// <summary>The program is interrupted with Ctrl+Break rather than Ctrl+C</summary>
        public bool GenerateCtrlBreakInsteadOfCtrlC;
    }
}
