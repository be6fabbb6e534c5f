using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using ObraVik.Wizard.Toolchains;

namespace ObraVik.Wizard
{
    /// <summary>
    /// The include directories and macros that Visual Studio's IntelliSense sees in a generated project: those the
    /// compiler has built in and those the project adds.
    /// </summary>
    public class RawGCCSpecs
    {
        public List<string> IncludeDirectories = new List<string>();
        public List<PreprocessorMacro> PreprocessorMacros = new List<PreprocessorMacro>();

        public RawGCCSpecs()
        {
        }

        /// <summary>
        /// The compiler's own directories and macros, as testing the toolchain found them (none when null).
        /// </summary>
        public RawGCCSpecs(GCCSpecs symbols)
        {
            if (symbols?.RelativeIncludeDirs != null)
                IncludeDirectories.AddRange(symbols.RelativeIncludeDirs);
            if (symbols?.PreprocessorMacros != null)
                PreprocessorMacros.AddRange(symbols.PreprocessorMacros);
        }

        /// <summary>
        /// Adds the include directories and macros of the flags. Directories starting with '=' are relative to
        /// the sysroot, which is prepended when it is known.
        /// </summary>
        public void ImportExplicitIncludesAndDefines(ToolFlags flags, string sysroot)
        {
            if (flags?.IncludeDirectories != null)
                foreach (var dir in flags.IncludeDirectories)
                    IncludeDirectories.Add(dir.StartsWith("=") ? (sysroot == null ? dir.Substring(1) : sysroot.TrimEnd('/', '\\') + dir.Substring(1)) : dir);
            if (flags?.PreprocessorMacros != null)
                foreach (var macro in flags.PreprocessorMacros)
                {
                    int eq = macro.IndexOf('=');
                    PreprocessorMacros.Add(eq < 0 ? new PreprocessorMacro { Name = macro } : new PreprocessorMacro { Name = macro.Substring(0, eq), Value = macro.Substring(eq + 1) });
                }
        }
    }

    /// <summary>
    /// What a generated project's configurations tell IntelliSense: the mapped include directories, the forced
    /// includes and the compiler's specs.
    /// </summary>
    public class ToolchainIntelliSenseSetup
    {
        public List<string> IncludeDirectories = new List<string>();
        public List<string> ForcedIncludes = new List<string>();
        public RawGCCSpecs Specs = new RawGCCSpecs();

        public ToolchainIntelliSenseSetup()
        {
        }

        public ToolchainIntelliSenseSetup(List<string> mappedIncludeDirs, List<string> forcedIncludes, RawGCCSpecs specs)
        {
            if (mappedIncludeDirs != null)
                IncludeDirectories.AddRange(mappedIncludeDirs);
            if (forcedIncludes != null)
                ForcedIncludes.AddRange(forcedIncludes);
            Specs = specs ?? new RawGCCSpecs();
        }

        /// <summary>
        /// The specs of a toolchain package from its compiler's output; its include directories are made local
        /// (relative to the toolchain's folder when the compiler reported them relative).
        /// </summary>
        public ToolchainIntelliSenseSetup(LoadedToolchain toolchain, string compilerOutput, string projectDir)
        {
            var specs = new RawGCCSpecs(compilerOutput == null ? null : ToolchainTestResults.Parse(compilerOutput).Symbols);
            if (toolchain?.Directory != null)
                specs.IncludeDirectories = specs.IncludeDirectories.Select(d => Path.IsPathRooted(d) ? d : Path.Combine(toolchain.Directory, d)).ToList();
            Specs = specs;
        }

        /// <summary>
        /// The include path of a configuration (mapped directories, then the compiler's), separated by ';'.
        /// </summary>
        public string IncludePath(IEnumerable<string> projectIncludeDirs)
        {
            return string.Join(";", (projectIncludeDirs ?? new string[0]).Concat(IncludeDirectories).Concat(Specs.IncludeDirectories).Distinct());
        }

        /// <summary>
        /// The macros of a configuration (the project's, then the compiler's), separated by ';'.
        /// </summary>
        public string PreprocessorDefinitions(IEnumerable<string> projectMacros)
        {
            return string.Join(";", (projectMacros ?? new string[0]).Concat(Specs.PreprocessorMacros.Select(m => m.ToString())).Distinct());
        }
    }
}
