using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BSPEngine
{
    /// <summary>
    /// A board support package as the program holds it: its devices, debug methods and samples.
    /// </summary>
    public class LoadedBSP
    {
        public LoadedMCU[] MCUs = new LoadedMCU[0];
        public BoardSupportPackage BSP;
        /// <summary>
        /// The folder the BSP is installed in.
        /// </summary>
        public string Directory;
        /// <summary>
        /// The installed toolchain of the BSP's GNU target; null when none is installed.
        /// </summary>
        public LoadedToolchain Toolchain;
        public LoadedDebugMethod[] KnownDebugMethods = new LoadedDebugMethod[0];
        public LoadedSample[] Samples = new LoadedSample[0];

        /// <summary>
        /// Loads the BSP.xml file with its devices, debug methods and samples (each sample in a folder of the BSP's
        /// Samples folder, named as the sample).
        /// </summary>
        public static LoadedBSP Load(string file, ToolchainManager toolchains)
        {
            var bsp = new LoadedBSP { BSP = XmlTools.LoadObject<BoardSupportPackage>(file, PropertyEntry.EntryTypes), Directory = Path.GetDirectoryName(file) };
            bsp.Toolchain = toolchains?.FindToolchain(bsp.BSP.GNUTargetID);
            bsp.MCUs = (bsp.BSP.SupportedMCUs ?? new MCU[0]).Select(m => new LoadedMCU { BSP = bsp, ExpandedMCU = m }).ToArray();
            bsp.KnownDebugMethods = (bsp.BSP.DebugMethods ?? new DebugMethod[0]).Select(m => new LoadedDebugMethod { Method = m }).ToArray();
            bsp.Samples = (bsp.BSP.Samples ?? new EmbeddedProjectSample[0]).Select(s => new LoadedSample { Sample = s, Directory = Path.Combine(bsp.Directory, "Samples", s.Name) }).ToArray();
            return bsp;
        }

        /// <summary>
        /// The two arrays one after the other; null when both are null, the other one when one is null.
        /// </summary>
        public static T[] Combine<T>(T[] first, T[] second)
        {
            if (first == null)
                return second;
            if (second == null)
                return first;
            T[] result = new T[first.Length + second.Length];
            first.CopyTo(result, 0);
            second.CopyTo(result, first.Length);
            return result;
        }

        /// <summary>
        /// The two strings joined by the separator; the other one when one is null or empty.
        /// </summary>
        public static string Combine(string first, string second, string separator)
        {
            if (string.IsNullOrEmpty(first))
                return second;
            if (string.IsNullOrEmpty(second))
                return first;
            return first + separator + second;
        }

        /// <summary>
        /// A device of the BSP. ExpandedMCU is its description with everything it inherits filled in.
        /// </summary>
        public class LoadedMCU
        {
            public LoadedBSP BSP;
            public MCU ExpandedMCU;

            /// <summary>
            /// The variables that a project's generated files and flags may use ($$SYS:BSP_ROOT$$ ...): the BSP's
            /// folder, the device, and the toolchain's folder.
            /// </summary>
            public Dictionary<string, string> BuildSystemDictionary(BSPManager bspManager, ToolchainManager toolchainManager)
            {
                var result = new Dictionary<string, string>
                {
                    { "SYS:BSP_ROOT", BSP?.Directory?.Replace('\\', '/') },
                    { "SYS:BSP_ID", BSP?.BSP?.PackageID },
                    { "SYS:MCU_ID", ExpandedMCU?.ID },
                };
                var toolchain = BSP?.Toolchain ?? toolchainManager?.FindToolchain(BSP?.BSP?.GNUTargetID);
                if (toolchain != null)
                    result["SYS:TOOLCHAIN_ROOT"] = toolchain.Directory.Replace('\\', '/');
                return result;
            }

            public override string ToString()
            {
                return ExpandedMCU?.UserFriendlyName ?? ExpandedMCU?.ID ?? base.ToString();
            }
        }

        /// <summary>
        /// A device chosen for a project; a BSP's configurator is made for it.
        /// </summary>
        public class ConfiguredMCU : LoadedMCU
        {
            public ConfiguredMCU()
            {
            }

            public ConfiguredMCU(LoadedMCU mcu)
            {
                BSP = mcu.BSP;
                ExpandedMCU = mcu.ExpandedMCU;
            }
        }

        /// <summary>
        /// A debug method the BSP offers. Extension is set when a plug-in of the BSP supplies its own settings
        /// control for it.
        /// </summary>
        public class LoadedDebugMethod
        {
            public DebugMethod Method;
            public ICustomBSPConfiguratorProvider Extension;
            /// <summary>What reads the target's memory while it runs (live variables, real-time watch); null when the method cannot</summary>
            public GalleRio.IBackgroundMemoryAccessor LiveMemoryEngine;

            public override string ToString()
            {
                return Method == null ? base.ToString() : (Method.UserFriendlyName ?? Method.ID);
            }
        }

        /// <summary>
        /// A sample project and the folder of its files. AllFilesCopiedAsIs copies them without expanding the
        /// variables in them; NoImplicitCopy copies only the files the sample lists; RelatedTestSample is the test
        /// framework's sample that comes with it.
        /// </summary>
        public class LoadedSample
        {
            public EmbeddedProjectSample Sample;
            public string Directory;
            public bool AllFilesCopiedAsIs;
            public bool NoImplicitCopy;
            public object RelatedTestSample;

            public override string ToString()
            {
                return Sample == null ? base.ToString() : Sample.Name;
            }
        }
    }
}
