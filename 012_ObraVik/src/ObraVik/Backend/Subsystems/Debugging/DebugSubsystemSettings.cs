using System.Xml.Serialization;
using ObraVikProjectHelpers;

namespace ObraVik.Backend.Subsystems.Debugging
{
    [XmlType("com.obravik.debug.remote")]
    public class RemoteDebugSubsystemSettings : DirectDebugSubsystemSettingsBase
    {
        public bool RunGDBUnderSudo;
        public string DeploymentTargetPath;
    }

    [XmlType("com.obravik.debug.embedded")]
    public class EmbeddedDebugSubsystemSettings : DebugSubsystemSettingsBase
    {
        public string DebugMethodID;
        public PropertyDictionary DebugMethodProperties;
        /// <summary>What the Dynamic Analysis page sets: stack checks, real-time watch, instrumented functions, RTOS features</summary>
        public LanlaLix.Logic.EmbeddedDynamicAnalysisSettings DynamicAnalysisSettings;
    }

    [XmlType("com.obravik.debug.android")]
    public class AndroidDebugSubsystemSettings : DebugSubsystemSettingsBase
    {
        /// <summary>The session shows the device's log (LogCat)</summary>
        public bool ShowLogCat = true;

        /// <summary>
        /// Whether to work around the breakpoint that the Android dynamic linker hits when it
        /// loads libraries.
        /// </summary>
        public enum LinkerWorkaroundMode
        {
            Disabled,
            Enabled,
        }
    }
}
