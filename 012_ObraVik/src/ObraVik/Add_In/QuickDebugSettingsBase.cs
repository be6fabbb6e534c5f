using System.Xml.Serialization;

namespace ObraVik.Add_In
{
    /// <summary>
    /// What a Quick Debug preset debugs; the preset file stores it through this base class.
    /// </summary>
    [XmlInclude(typeof(ProgramQuickDebugSettings)), XmlInclude(typeof(EmbeddedQuickDebugSettings))]
    public abstract class QuickDebugSettingsBase
    {
    }

    /// <summary>
    /// Python debugging options of a Quick Debug session.
    /// </summary>
    public class PythonScriptingSettings
    {
    }
}
