using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace BSPEngine
{
    /// <summary>
    /// A board support package as its BSP.xml describes it: the devices it supports, their flags, its debug
    /// methods, samples and frameworks, and the toolchain (GNU target) it is built with.
    /// </summary>
    public class BoardSupportPackage
    {
        public string PackageID;
        public string PackageDescription;
        public string PackageVersion;
        public string GNUTargetID;
        /// <summary>
        /// The makefile fragment the BSP generates for a project (its profile is the same name with .xml).
        /// </summary>
        public string GeneratedMakFileName;
        public string VendorSampleDirectoryPath;
        public ToolFlags Flags;
        public MCU[] SupportedMCUs;
        public DebugMethod[] DebugMethods;
        public EmbeddedProjectSample[] Samples;
        public EmbeddedFramework[] Frameworks;
        public ConditionalToolFlags[] ConditionalFlags;
    }

    /// <summary>
    /// Flags that a project gets when the condition holds.
    /// </summary>
    public class ConditionalToolFlags
    {
        public Condition FlagCondition;
        public ToolFlags Flags;
    }

    /// <summary>
    /// A condition on a project's variables, framework parameters and referenced frameworks.
    /// </summary>
    [XmlInclude(typeof(Equal)), XmlInclude(typeof(ReferencesFramework)), XmlInclude(typeof(And)), XmlInclude(typeof(Not))]
    public abstract class Condition
    {
        public abstract bool IsTrue(Dictionary<string, string> variables, Dictionary<string, string> frameworkParameters, Dictionary<string, EmbeddedFramework> frameworks);

        /// <summary>
        /// The variable or framework parameter (parameters first) has the value.
        /// </summary>
        public class Equal : Condition
        {
            public string Expression;
            public string ExpectedValue;

            public override bool IsTrue(Dictionary<string, string> variables, Dictionary<string, string> frameworkParameters, Dictionary<string, EmbeddedFramework> frameworks)
            {
                string value = null;
                if (frameworkParameters == null || !frameworkParameters.TryGetValue(Expression, out value))
                    variables?.TryGetValue(Expression, out value);
                return value == ExpectedValue;
            }
        }

        public class ReferencesFramework : Condition
        {
            public string FrameworkID;

            public override bool IsTrue(Dictionary<string, string> variables, Dictionary<string, string> frameworkParameters, Dictionary<string, EmbeddedFramework> frameworks)
            {
                return frameworks != null && frameworks.ContainsKey(FrameworkID);
            }
        }

        public class And : Condition
        {
            public Condition[] Arguments;

            public override bool IsTrue(Dictionary<string, string> variables, Dictionary<string, string> frameworkParameters, Dictionary<string, EmbeddedFramework> frameworks)
            {
                return (Arguments ?? new Condition[0]).All(c => c.IsTrue(variables, frameworkParameters, frameworks));
            }
        }

        public class Not : Condition
        {
            public Condition Argument;

            public override bool IsTrue(Dictionary<string, string> variables, Dictionary<string, string> frameworkParameters, Dictionary<string, EmbeddedFramework> frameworks)
            {
                return !Argument.IsTrue(variables, frameworkParameters, frameworks);
            }
        }
    }

    /// <summary>
    /// A folder of a project's files as a template or sample names them: its files and subfolders.
    /// </summary>
    public class VirtualSourceDir
    {
        public string Name;
        public string[] Files;
        public VirtualSourceDir[] Subdirs;
    }

    /// <summary>
    /// A file that a sample copies into the project (TargetFileName: its name there, by default the source's).
    /// </summary>
    public class AdditionalSourceFile
    {
        public string SourcePath;
        public string TargetFileName;
        public bool DoNotAddToSolutionExplorer;
    }

    /// <summary>
    /// The installed embedded packages: BSPs (EmbeddedBSPs), embedded framework packages (EmbeddedEFPs), each in
    /// a folder of its own under BaseDirectory with its BSP.xml or EFP.xml.
    /// </summary>
    public partial class BSPManager
    {
        public List<LoadedBSP> LoadBSPs(ToolchainManager toolchains)
        {
            var result = new List<LoadedBSP>();
            string root = Path.Combine(BaseDirectory, "EmbeddedBSPs");
            if (!Directory.Exists(root))
                return result;
            foreach (var file in Directory.GetFiles(root, "BSP.xml", SearchOption.AllDirectories))
                result.Add(LoadedBSP.Load(file, toolchains));
            return result;
        }

        /// <summary>
        /// The frameworks of the installed framework packages whose GNU target pattern matches the toolchain's.
        /// </summary>
        public IEnumerable<EmbeddedFramework> LoadCompatibleExternalFrameworks(LoadedToolchain toolchain)
        {
            foreach (var package in ExternalFrameworkPackages)
            {
                if (package.GNUTargetRegex != null && !Regex.IsMatch(toolchain?.Toolchain?.GNUTargetID ?? "", package.GNUTargetRegex))
                    continue;
                foreach (var framework in package.Frameworks ?? new EmbeddedFramework[0])
                    yield return framework;
            }
        }

        List<EmbeddedFrameworkPackage> _ExternalFrameworkPackages;

        /// <summary>
        /// The installed framework packages, read once until ReloadExternalFrameworks.
        /// </summary>
        List<EmbeddedFrameworkPackage> ExternalFrameworkPackages
        {
            get
            {
                if (_ExternalFrameworkPackages == null)
                {
                    var packages = new List<EmbeddedFrameworkPackage>();
                    string root = Path.Combine(BaseDirectory, "EmbeddedEFPs");
                    if (Directory.Exists(root))
                        foreach (var file in Directory.GetFiles(root, "EFP.xml", SearchOption.AllDirectories))
                        {
                            var package = XmlTools.LoadObject<EmbeddedFrameworkPackage>(file, PropertyEntry.EntryTypes);
                            package.Directory = Path.GetDirectoryName(file);
                            foreach (var framework in package.Frameworks ?? new EmbeddedFramework[0])
                                framework.RelatedEFP = package;
                            packages.Add(package);
                        }
                    _ExternalFrameworkPackages = packages;
                }
                return _ExternalFrameworkPackages;
            }
        }

        /// <summary>
        /// Makes the next look at the framework packages read them again (after packages were installed).
        /// </summary>
        public void ReloadExternalFrameworks()
        {
            _ExternalFrameworkPackages = null;
        }
    }

    /// <summary>
    /// The installed toolchains (EmbeddedToolchains), each in a folder of its own with its toolchain.xml.
    /// </summary>
    public class ToolchainManager
    {
        public List<LoadedToolchain> LoadToolchains()
        {
            var result = new List<LoadedToolchain>();
            string root = Path.Combine(BSPManager.BaseDirectory, "EmbeddedToolchains");
            if (Directory.Exists(root))
                foreach (var file in Directory.GetFiles(root, "toolchain.xml", SearchOption.AllDirectories))
                    result.Add(new LoadedToolchain { Toolchain = XmlTools.LoadObject<Toolchain>(file), Directory = Path.GetDirectoryName(file) });
            return result;
        }

        /// <summary>
        /// An installed toolchain for the GNU target; null when there is none.
        /// </summary>
        public LoadedToolchain FindToolchain(string gnuTargetID)
        {
            return LoadToolchains().FirstOrDefault(t => t.Toolchain.GNUTargetID == gnuTargetID);
        }
    }
}
