using System.Xml.Serialization;

namespace BSPEngine
{
    /// <summary>
    /// A framework that embedded projects can reference (a library of a BSP or of an embedded framework package):
    /// its sources' include directories and macros, its configurable properties and the variables it defines.
    /// </summary>
    public class EmbeddedFramework
    {
        public string ID;
        public string UserFriendlyName;
        public string ProjectFolderName;
        public string[] AdditionalIncludeDirs;
        public string[] AdditionalPreprocessorMacros;
        /// <summary>
        /// The framework's sources that a project referencing it builds ($$variables$$ allowed).
        /// </summary>
        public string[] AdditionalSourceFiles;
        public PropertyList ConfigurableProperties;
        public SysVarEntry[] AdditionalSystemVars;

        /// <summary>
        /// The package the framework was installed from, when it came from one.
        /// </summary>
        [XmlIgnore]
        public EmbeddedFrameworkPackage RelatedEFP;

        public override string ToString()
        {
            return UserFriendlyName ?? ID;
        }
    }

    public class SysVarEntry
    {
        public string Key;
        public string Value;
    }

    /// <summary>
    /// An installed package of embedded frameworks (EFP): its catalog entry and its folder.
    /// </summary>
    public class EmbeddedFrameworkPackage
    {
        public DownloadablePackage Package;
        /// <summary>
        /// The GNU targets the frameworks build for (a regular expression); null for any.
        /// </summary>
        public string GNUTargetRegex;
        public EmbeddedFramework[] Frameworks;

        [XmlIgnore]
        public string Directory;
    }

    /// <summary>
    /// Where the embedded packages are installed: a folder per kind (EmbeddedBSPs, EmbeddedEFPs, ...) in the
    /// local application data's ObraVik folder.
    /// </summary>
    public partial class BSPManager
    {
        public static string BaseDirectory => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "ObraVik");
    }
}
