/*
 * Describes the C and C++ standards a project can pick: each has a display name, the full GCC
 * flag, and the value an MSBuild project stores.
 */
namespace ObraVik.Wizard
{
    /// <summary>
    /// A C or C++ language standard: GCC's option for it and the value that MSBuild projects store (the GCC
    /// rule's CLanguageStandard, which the build passes as -std=).
    /// </summary>
    public class CLanguageStandard
    {
        /// <summary>
        /// ToString returns this text, so a list control that holds these objects shows it.
        /// </summary>
        public string Name;
        /// <summary>
        /// Always "-std=" followed by MSBuildOption, e.g. "-std=gnu++14" for GNU++14.
        /// </summary>
        public string CompilerOption;
        public string MSBuildOption;

        public override string ToString()
        {
            return Name;
        }
    }

    public static class CLanguageStandardList
    {
        /// <summary>
        /// Twelve entries in a fixed order: C89, C99 and C11, then GNU99 and GNU11, then the four
        /// C++ standards, then the three GNU++ ones.
        /// </summary>
        public static readonly CLanguageStandard[] AllLanguages =
        {
            new CLanguageStandard { Name = "C89", CompilerOption = "-std=c89", MSBuildOption = "c89" },
            new CLanguageStandard { Name = "C99", CompilerOption = "-std=c99", MSBuildOption = "c99" },
            new CLanguageStandard { Name = "C11", CompilerOption = "-std=c11", MSBuildOption = "c11" },
            new CLanguageStandard { Name = "GNU99", CompilerOption = "-std=gnu99", MSBuildOption = "gnu99" },
            new CLanguageStandard { Name = "GNU11", CompilerOption = "-std=gnu11", MSBuildOption = "gnu11" },
            new CLanguageStandard { Name = "C++98", CompilerOption = "-std=c++98", MSBuildOption = "c++98" },
            new CLanguageStandard { Name = "C++11", CompilerOption = "-std=c++11", MSBuildOption = "c++11" },
            new CLanguageStandard { Name = "C++14", CompilerOption = "-std=c++14", MSBuildOption = "c++14" },
            new CLanguageStandard { Name = "C++17", CompilerOption = "-std=c++17", MSBuildOption = "c++17" },
            new CLanguageStandard { Name = "GNU++11", CompilerOption = "-std=gnu++11", MSBuildOption = "gnu++11" },
            new CLanguageStandard { Name = "GNU++14", CompilerOption = "-std=gnu++14", MSBuildOption = "gnu++14" },
            new CLanguageStandard { Name = "GNU++17", CompilerOption = "-std=gnu++17", MSBuildOption = "gnu++17" },
        };
    }
}
