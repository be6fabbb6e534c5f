/*
 * Holds compiler-derived IntelliSense data for a toolchain (macros and include directories) and
 * writes it as an MSBuild project file. DiscoveredSettings pairs the two lists, offers set
 * operations to combine or compare them, and writes itself as a ClCompile item group, optionally
 * under a Condition. Condition subclasses build MSBuild condition strings from properties and
 * language checks, with And/Or nesting. GenerateIntelliSenseFile writes the base settings plus
 * C-only, C++-only and per-condition extras into one target that runs before the project's other
 * targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BSPEngine;
using System.IO;

namespace ObraVik.Backend.Subsystems.Build.MSBuild
{
    /// <summary>
    /// Stores additional MSBuild intellisense settings that should be applied after selecting a specific toolchain
    /// </summary>
    public class MSBuildToolchainProfile
    {
        public struct DiscoveredSettings
        {
            /// <summary>
            /// Macros that we discovered through compiler command-line. Stored with a '-D' prefix.
            /// </summary>
            public PreprocessorMacro[] PreprocessorMacros;

            /// <summary>
            /// Dependency directories that we discovered through compiler command-line. Stored as GCC passed them to the compiler - relative or absolute.
            /// </summary>
            public string[] RawIncludeDirectories;

            /// <summary>
            /// Both arrays must be non-null, as they are in Empty; a default-constructed struct has
            /// null arrays and would throw here.
            /// </summary>
            public bool IsEmpty {get {return PreprocessorMacros.Length == 0 && RawIncludeDirectories.Length == 0;}}

            public static DiscoveredSettings Empty = new DiscoveredSettings() { PreprocessorMacros = new PreprocessorMacro[0], RawIncludeDirectories = new string[0]};

           
            /// <summary>
            /// The three set operations go through LINQ, so results hold no duplicates and keep the
            /// order of this instance's lists, with Union appending the other's new items after
            /// them; macro equality is whatever PreprocessorMacro defines.
            /// </summary>
            public DiscoveredSettings Intersect(DiscoveredSettings another)
            {
                return new DiscoveredSettings()
                {
                    PreprocessorMacros = PreprocessorMacros.Intersect(another.PreprocessorMacros).ToArray(), 
                    RawIncludeDirectories = RawIncludeDirectories.Intersect(another.RawIncludeDirectories).ToArray()
                };
            }

            public DiscoveredSettings Union(DiscoveredSettings another)
            {
                return new DiscoveredSettings()
                {
                    PreprocessorMacros = PreprocessorMacros.Union(another.PreprocessorMacros).ToArray(), 
                    RawIncludeDirectories = RawIncludeDirectories.Union(another.RawIncludeDirectories).ToArray()
                };
            }

            public DiscoveredSettings Except(DiscoveredSettings another)
            {
                return new DiscoveredSettings()
                {
                    PreprocessorMacros = PreprocessorMacros.Except(another.PreprocessorMacros).ToArray(), 
                    RawIncludeDirectories = RawIncludeDirectories.Except(another.RawIncludeDirectories).ToArray()
                };
            }

            /// <summary>
            /// Turns a local include path into one relative to $(Toolchain) when it lies under
            /// toolchainDir; remote paths and empty values pass through untouched. E.g. with
            /// toolchainDir C:\tc, the dir C:\tc\arm\include becomes $(Toolchain)/arm/include,
            /// compared without regard to case.
            /// </summary>
            private static string SubstituteToolchainRoot(string dir, string toolchainDir, bool isRemote)
            {
                if (isRemote) 
                    return dir;
                if (String.IsNullOrEmpty(dir))
                    return dir;

                try
                {
                    // Relative paths are resolved against the process's current directory; a path
                    // that GetFullPath rejects is kept as given.
                    dir = Path.GetFullPath(dir);
                }
                catch { }

                // Both sides use forward slashes so the prefix test matches no matter which
                // separator each path was stored with.
                dir = dir.Replace('\\', '/');
                toolchainDir = toolchainDir.Replace('\\', '/');

                if (dir.StartsWith(toolchainDir, StringComparison.InvariantCultureIgnoreCase))
                    dir = "$(Toolchain)" + dir.Substring(toolchainDir.Length);

                return dir;
            }

            /// <summary>
            /// Emits one ItemGroup whose ClCompile update applies to every compile item, or only to
            /// those matching condition when it is non-null. Each list is written after the item's
            /// existing metadata, so the values add to what the project already sets rather than
            /// replacing it. An empty list emits no element, but the ClCompile block is still
            /// written.
            /// </summary>
            public void Write(StreamWriter sw, string indent, Condition condition, string toolchainDir, bool isRemote)
            {
                string cs = "";

                if (condition != null)
                    cs = String.Format(" Condition=\"{0}\"", condition.StringForm);

                const string separator = ";";

                sw.WriteLine(String.Format("{0}<ItemGroup>", indent));
                sw.WriteLine(String.Format("{0}\t<ClCompile{1}>", indent, cs));

                if (PreprocessorMacros.Length != 0)
                    sw.WriteLine(String.Format("{0}\t\t<PreprocessorDefinitions>%(ClCompile.PreprocessorDefinitions);{1}</PreprocessorDefinitions>", indent,
                        String.Join(separator, PreprocessorMacros.Select(m => m.ToString()).ToArray())));

                if (RawIncludeDirectories.Length != 0)
                    sw.WriteLine(String.Format("{0}\t\t<AdditionalIncludeDirectories>%(ClCompile.AdditionalIncludeDirectories);{1}</AdditionalIncludeDirectories>", indent,
                        String.Join(separator, RawIncludeDirectories.Select(d => SubstituteToolchainRoot(d, toolchainDir, isRemote)).ToArray())));

                sw.WriteLine(String.Format("{0}\t</ClCompile>", indent));
                sw.WriteLine(String.Format("{0}</ItemGroup>", indent));
                sw.WriteLine();
            }
        }

        [XmlInclude(typeof(Condition.Property))]
        [XmlInclude(typeof(Condition.Or))]
        [XmlInclude(typeof(Condition.And))]
        [XmlInclude(typeof(Condition.LanguageType))]
        public abstract class Condition
        {
            public abstract string StringForm { get; }

            public Condition MaybeScopeToLanguage(bool actuallyScope, bool isCpp)
            {
                if (!actuallyScope)
                    return this;

                // Returns a new And of this condition and a language check; the original condition
                // is not changed.
                return new And() { Conditions = new Condition[] { this, new LanguageType() { IsCpp = isCpp } } };
            }

            public class Property : Condition
            {
                public string PropertyName;
                public string Value;
                public PropertyScope Scope;

                public override string StringForm
                {
                    get
                    {
                        // Example for PropertyName opt and Value variant1: Toolchain scope gives
                        // '@(ToolchainSettingsContainer->Metadata('opt'))' == 'variant1', Compiler
                        // gives '%(ClCompile.opt)' == 'variant1', and Global or any other value
                        // gives '$(opt)' == 'variant1'.
                        switch (Scope)
                        {
                            case PropertyScope.Toolchain:
                                return String.Format("'@(ToolchainSettingsContainer->Metadata('{0}'))' == '{1}'", PropertyName, Value);

                            case PropertyScope.Compiler:
                                return String.Format("'%(ClCompile.{0})' == '{1}'", PropertyName, Value);

                            default:
                                return String.Format("'$({0})' == '{1}'", PropertyName, Value);
                        }

                    }
                }
            }

            public class Or : Condition
            {
                public Condition[] Conditions;
                /// <summary>
                /// Each child is parenthesized before joining, so nested And/Or keep their
                /// grouping: an Or of A and B gives (A) or (B).
                /// </summary>
                public override string StringForm { get { return String.Join(" or ", Conditions.Select(c => String.Format("({0})", c.StringForm)).ToArray()); } }
            }

            public class And : Condition
            {
                public Condition[] Conditions;
                public override string StringForm { get { return String.Join(" and ", Conditions.Select(c => String.Format("({0})", c.StringForm)).ToArray()); } }
            }

            public class LanguageType : Condition
            {
                public bool IsCpp;

                public override string StringForm
                {
                    // A file counts as C++ when InputLanguage is Cpp, or when InputLanguage is
                    // unset and the extension is not .c. The C form is the exact complement, so a
                    // .cpp file with no InputLanguage matches only the C++ check.
                    get { return (IsCpp) ? ("'%(ClCompile.InputLanguage)' == 'Cpp' or ('%(ClCompile.InputLanguage)' == '' and '%(ClCompile.Extension)' != '.c')") : ("'%(ClCompile.InputLanguage)' == 'C' or ('%(ClCompile.InputLanguage)' == '' and '%(ClCompile.Extension)' == '.c')"); }
                }
            }

            public enum PropertyScope
            {
                /// <summary>
                /// Enabled when a global property is set to the specific value.
                /// </summary>
                Global,

                /// <summary>
                /// Enabled when an MSBuild compiler setting is set to the specific value.
                /// </summary>
                Compiler,

                /// <summary>
                /// Enabled when a toolchain file's setting is set to the specific values.
                /// </summary>
                Toolchain,
            }
        }

        public struct OptionContext
        {
            /// <summary>
            /// If not null, instructs to only apply AddedSettings if the condition is satisfied, e.g.:
            /// toolchain:opt=variant1
            /// </summary>
            public Condition Condition;

            /// <summary>
            /// Settings that should be added when the condition is satisifed.
            /// </summary>
            public DiscoveredSettings AddedSettings;
        }

        public DiscoveredSettings BaseSettings;
        public DiscoveredSettings ExtraPlainCSettings;
        public DiscoveredSettings ExtraCPPSettings;
        public string RelativeSysrootPath;
        public string[] ExtraClangFlags;

        /// <summary>
        /// Optional subsets of BaseSettings that only apply to subsets of generated translation units
        /// </summary>
        public List<OptionContext> OptionContexts = new List<OptionContext>();

        /// <remarks>
        /// See https://msdn.microsoft.com/en-us/library/microsoft.build.xml.aspx. 
        /// Note that environment variables are NOT inherited here, so they all have to be instantiated from MSBuild properties!
        /// </remarks>
        public void GenerateIntelliSenseFile(string toolchainDir, string propertiesFileName, bool isRemote)
        {
            // File.CreateText overwrites any existing properties file of that name in the
            // toolchain directory. InitialTargets makes FillIntelliSenseFromToolchain run before
            // the project's other targets.
            using (StreamWriter sw = File.CreateText(Path.Combine(toolchainDir, propertiesFileName)))
            {
                sw.WriteLine("<Project ToolsVersion=\"4.0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\" InitialTargets=\"FillIntelliSenseFromToolchain\">");
                sw.WriteLine("\t<Target Name=\"FillIntelliSenseFromToolchain\">");
                
                // Extras go out first and BaseSettings last. Because every group appends to
                // earlier values, the unconditional base macros and directories end up after the
                // language- and option-specific ones. Empty extras are skipped, while BaseSettings
                // is always written.
                if (!ExtraPlainCSettings.IsEmpty)
                    ExtraPlainCSettings.Write(sw, "\t\t\t", new Condition.LanguageType() { IsCpp = false }, toolchainDir, isRemote);

                if (!ExtraCPPSettings.IsEmpty)
                    ExtraCPPSettings.Write(sw, "\t\t\t", new Condition.LanguageType() { IsCpp = true }, toolchainDir, isRemote);

                if (OptionContexts != null)
                {
                    foreach (var pair in OptionContexts)
                    {
                        var settings = pair.AddedSettings;
                        if (!settings.IsEmpty)
                            settings.Write(sw, "\t\t\t", pair.Condition, toolchainDir, isRemote);
                    }
                }

                // Null means no ExtraClangSenseOptions property at all; an empty array writes the
                // property with an empty value.
                if (ExtraClangFlags != null)
                {
                    const string separator = ";";
                    sw.WriteLine("\t\t\t<PropertyGroup>");
                    sw.WriteLine(String.Format("\t\t\t\t<ExtraClangSenseOptions>{0}</ExtraClangSenseOptions>", String.Join(separator, ExtraClangFlags)));
                    sw.WriteLine("\t\t\t</PropertyGroup>");
                    sw.WriteLine();
                }

                BaseSettings.Write(sw, "\t\t\t", null, toolchainDir, isRemote);

                sw.WriteLine("\t</Target>");
                sw.WriteLine("</Project>");
            }
        }

    }
}
