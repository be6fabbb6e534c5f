using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using ObraVik.TestEngine;
using ObraVikProjectHelpers;

namespace ObraVik.Wizard.Embedded
{
    /// <summary>
    /// The CMake options of an imported CMake project.
    /// </summary>
    public class CMakeImportSettings
    {
        public string CMakeExecutable = "cmake";
        public string AdditionalArguments;
        /// <summary>
        /// Where CMake builds, relative to the project's folder.
        /// </summary>
        public string BuildDirectory = "build/$(ConfigurationName)";
    }

    /// <summary>
    /// A sample that the device's vendor ships with the BSP (in its VendorSampleDirectoryPath).
    /// </summary>
    public class VendorSample
    {
        public string Name;
        public string Directory;

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// What finishing the embedded wizard worked out: the variables of the new project's files, the include
    /// directories and macros of its frameworks, and the test platform of its test framework.
    /// </summary>
    public class EmbeddedCompletionEntry
    {
        /// <summary>
        /// A framework's include directory as the build files refer to it (SourcePath, under $(BSP_ROOT) when it is
        /// in the BSP) and as IntelliSense finds it (GeneratedIncludeDir, the full path).
        /// </summary>
        public class IncludeDir
        {
            public string SourcePath;
            public string GeneratedIncludeDir;
        }

        public Dictionary<string, string> Variables = new Dictionary<string, string>();
        public List<string> Macros = new List<string>();
        public List<IncludeDir> IncludeDirs = new List<IncludeDir>();
        public TestFrameworkDefinition.TestPlatform TestPlatform;

        /// <summary>
        /// Adds include directories and macros with their $$variables$$ expanded (framework parameters first),
        /// each once.
        /// </summary>
        public void AddFlags(string[] includeDirs, string[] macros, Dictionary<string, string> variables, Dictionary<string, string> frameworkParameters)
        {
            variables.TryGetValue("SYS:BSP_ROOT", out string bspRoot);
            foreach (var dir in includeDirs ?? new string[0])
            {
                string expanded = VariableHelper.ExpandVariables(dir, frameworkParameters, variables).Replace('\\', '/');
                string source = bspRoot != null && expanded.StartsWith(bspRoot + "/") ? "$(BSP_ROOT)" + expanded.Substring(bspRoot.Length) : expanded;
                if (!IncludeDirs.Any(d => d.GeneratedIncludeDir == expanded))
                    IncludeDirs.Add(new IncludeDir { SourcePath = source, GeneratedIncludeDir = expanded });
            }
            foreach (var macro in macros ?? new string[0])
            {
                string expanded = VariableHelper.ExpandVariables(macro, frameworkParameters, variables);
                if (!Macros.Contains(expanded))
                    Macros.Add(expanded);
            }
        }
    }

    /// <summary>
    /// The board profile of a new embedded project (the MCU .xml beside it).
    /// </summary>
    public static class EmbeddedProfileHelper
    {
        public static EmbeddedProfile Create(LoadedBSP.ConfiguredMCU mcu, string[] referencedFrameworks, Dictionary<string, string> frameworkParameters, TestFrameworkSettings testFramework)
        {
            return new EmbeddedProfile
            {
                ToolchainID = mcu?.BSP?.Toolchain?.Toolchain?.ToolchainID,
                BspID = mcu?.BSP?.BSP?.PackageID,
                BspVersion = mcu?.BSP?.BSP?.PackageVersion,
                MCUID = mcu?.ExpandedMCU?.ID,
                ReferencedFrameworks = referencedFrameworks?.Distinct().ToArray(),
                FrameworkProperties = frameworkParameters == null ? null : PropertyDictionary.MakePropertyDictionary(frameworkParameters),
                TestFrameworkID = testFramework?.FrameworkID,
                TestFrameworkProperties = testFramework?.Properties == null ? null : PropertyDictionary.MakePropertyDictionary(testFramework.Properties),
            };
        }

        public static Dictionary<string, EmbeddedFramework> MakeFrameworkDictionary(IEnumerable<EmbeddedFramework> frameworks)
        {
            var result = new Dictionary<string, EmbeddedFramework>();
            foreach (var framework in frameworks ?? new EmbeddedFramework[0])
                result[framework.ID] = framework;
            return result;
        }
    }

    /// <summary>
    /// Keeps a BSP that lies inside the project's folder (an in-place BSP) movable with it: its include
    /// directories are made relative to the project.
    /// </summary>
    public static class BSPSubstitutionHelper
    {
        public static void ReplaceSourceDirectorySubstitution(ProjectFlagsFile.FlagSet flags, LoadedBSP bsp, string projectDirectory, List<string> intelliSenseDirectories)
        {
            if (flags == null || bsp?.Directory == null || projectDirectory == null)
                return;
            string bspDir = Path.GetFullPath(bsp.Directory).TrimEnd('/', '\\');
            if (!bspDir.StartsWith(Path.GetFullPath(projectDirectory).TrimEnd('/', '\\') + Path.DirectorySeparatorChar))
                return;
            string relative = FileInfoHelper.CreatePseudoRelativeName(projectDirectory, bspDir, false).Replace('\\', '/');
            for (int i = 0; i < flags.RawIncludeDirs.Count; i++)
                flags.RawIncludeDirs[i] = flags.RawIncludeDirs[i].Replace("$(BSP_ROOT)", relative).Replace(bspDir.Replace('\\', '/'), relative);
        }
    }

    /// <summary>
    /// The test framework of a new project and the values of its properties.
    /// </summary>
    public class TestFrameworkSettings
    {
        public string FrameworkID;
        public Dictionary<string, string> Properties;
    }

    /// <summary>
    /// A test framework's data for a kind of project: its common part merged with the kind's own.
    /// </summary>
    public static class TestPlatformSelector
    {
        public static TestFrameworkDefinition.TestPlatform Select(TestFrameworkDefinition framework, ToolchainType projectType)
        {
            var specific = framework?.GetProjectData(projectType);
            if (specific == null)
                return null;
            var merged = new TestFrameworkDefinition.TestPlatform();
            ((TestFrameworkDefinition.TestPlatformBuild)merged).MergeWith(framework.Common);
            merged.MergeWith(specific);
            return merged;
        }
    }
}

namespace ObraVik
{
    /// <summary>
    /// Expands $$NAME$$ variables of the files and flags of templates, samples and frameworks.
    /// </summary>
    public static class VariableHelper
    {
        /// <summary>
        /// Replaces each $$NAME$$ that one of the dictionaries (in their order) defines; others stay.
        /// </summary>
        public static string ExpandVariables(string text, params Dictionary<string, string>[] variables)
        {
            if (text == null)
                return null;
            return System.Text.RegularExpressions.Regex.Replace(text, @"\$\$([^$]+)\$\$", m =>
            {
                foreach (var dict in variables)
                    if (dict != null && dict.TryGetValue(m.Groups[1].Value, out string value))
                        return value;
                return m.Value;
            });
        }

        public static string[] ExpandVariables(string[] texts, params Dictionary<string, string>[] variables)
        {
            return texts?.Select(t => ExpandVariables(t, variables)).ToArray();
        }
    }

    public static class CollectionHelper
    {
        /// <summary>
        /// The items of the sequences that are not null, one after the other.
        /// </summary>
        public static IEnumerable<T> ConcatNonNull<T>(IEnumerable<IEnumerable<T>> sequences)
        {
            return sequences.Where(s => s != null).SelectMany(s => s);
        }
    }

    /// <summary>
    /// Compares version numbers part by part ("1.10" is newer than "1.9"); a missing version is the oldest.
    /// </summary>
    public static class VersionComparer
    {
        public static int Compare(string first, string second)
        {
            if (first == null || second == null)
                return first == second ? 0 : (first == null ? -1 : 1);
            var a = first.Split('.', '-');
            var b = second.Split('.', '-');
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                string x = i < a.Length ? a[i] : "0", y = i < b.Length ? b[i] : "0";
                int result = int.TryParse(x, out int nx) && int.TryParse(y, out int ny) ? nx.CompareTo(ny) : string.CompareOrdinal(x, y);
                if (result != 0)
                    return result;
            }
            return 0;
        }
    }
}
