using System.Collections.Generic;
using ObraVikProjectHelpers;

namespace ObraVik.Backend.Subsystems.Settings
{
    /// <summary>Custom actions run before and after building and cleaning</summary>
    public class BuildCustomizationSettings
    {
        public CustomActionList PreBuildActions;
        public CustomActionList PostBuildActions;
        public CustomActionList PreCleanActions;
        public CustomActionList PostCleanActions;
    }

    /// <summary>Custom actions run before debugging starts and after it ends</summary>
    public class DebugCustomizationSettings
    {
        public CustomActionList PreDebugActions;
        public CustomActionList PostDebugActions;
    }

    /// <summary>Named action lists that the user runs from the custom shortcuts menu</summary>
    public class CustomShortcutSettings
    {
        public List<NamedCustomActionList> Shortcuts = new List<NamedCustomActionList>();
    }
}
