using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace BSPEngine
{
    /// <summary>
    /// A way to debug a device (a GDB server and its settings), as a BSP describes it in XML.
    /// The parameters are edited as GDBServerArguments.Properties followed by AdditionalProperties.
    /// </summary>
    public class DebugMethod
    {
        public string ID;
        public string UserFriendlyName;
        public GDBServerArgumentList GDBServerArguments;
        public PropertyList AdditionalProperties;

        /// <summary>
        /// Shown to the user whenever the method is selected; null for none.
        /// </summary>
        public string DeprecatedWarning;

        /// <summary>
        /// The method with the highest score above 0 is selected automatically.
        /// </summary>
        public int AutoSelectScore;
    }

    public class GDBServerArgumentList
    {
        public PropertyList Properties;
    }

    /// <summary>
    /// A debug method chosen for a project with its parameter values (keys = group UniqueID + entry UniqueID).
    /// </summary>
    public class ConfiguredDebugMethod
    {
        public DebugMethod Method;
        public Dictionary<string, string> Parameters;

        public ConfiguredDebugMethod(LoadedBSP.LoadedDebugMethod method, Dictionary<string, string> parameters)
        {
            Method = method.Method;
            Parameters = parameters;
        }
    }

    /// <summary>
    /// A sample project of a BSP as described in its XML.
    /// </summary>
    public class EmbeddedProjectSample
    {
        public string Name;
        public string Description;
        public PropertyList ConfigurableProperties;
        public string[] RequiredFrameworks;
        /// <summary>
        /// GCC's -std= values of the sample's C and C++ sources (e.g. "gnu99"), null for the compiler's default.
        /// </summary>
        public string CLanguageStandard, CPPLanguageStandard;
        public string[] AdditionalIncludeDirectories;
        public string[] PreprocessorMacros;
        public string[] IgnoredFiles;
        public string[] BinaryFiles;
        public bool DoNotUpgradeCToCpp;
        public VirtualSourceDir AdditionalSourcesFromBSP;
        public AdditionalSourceFile[] AdditionalSourcesToCopy;
    }

    /// <summary>
    /// A sample chosen for a project with the values of its configurable properties; its frameworks (resolved
    /// for the project's device) with their parameters.
    /// </summary>
    public class ConfiguredSample
    {
        public LoadedBSP.LoadedSample Sample;
        public Dictionary<string, string> Parameters;
        public EmbeddedFramework[] Frameworks;
        public Dictionary<string, string> FrameworkParameters;
    }

    /// <summary>
    /// Implemented by a BSP's plug-in that edits a debug method's settings in its own control instead of the
    /// property list editor. The control is created hidden; Configuration holds the settings it edits.
    /// </summary>
    public interface ICustomBSPConfigurator
    {
        Control Control { get; }
        Dictionary<string, string> Configuration { get; set; }
    }

    /// <summary>
    /// A configurator that reports changes of its settings.
    /// </summary>
    public interface ICustomBSPConfigurator2 : ICustomBSPConfigurator
    {
        event EventHandler SettingsChanged;
    }

    /// <summary>
    /// The plug-in side of a debug method: makes the configurator for a device, or null to use the property list
    /// editor.
    /// </summary>
    public interface ICustomBSPConfiguratorProvider
    {
        ICustomBSPConfigurator CreateConfigurator(LoadedBSP.ConfiguredMCU mcu, DebugMethod method);
    }
}
