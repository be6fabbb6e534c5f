namespace ObraVik.Wizard
{
    /// <summary>
    /// A C or C++ language standard: GCC's option for it and the value that MSBuild projects store.
    /// </summary>
    public class CLanguageStandard
    {
        public string Name;
        public string CompilerOption;
        public string MSBuildOption;

        public override string ToString()
        {
            return Name;
        }
    }

    public static class CLanguageStandardList
    {
        public static readonly CLanguageStandard[] AllLanguages =
        {
            new CLanguageStandard { Name = "C89", CompilerOption = "-std=c89", MSBuildOption = "C89" },
            new CLanguageStandard { Name = "C99", CompilerOption = "-std=c99", MSBuildOption = "C99" },
            new CLanguageStandard { Name = "C11", CompilerOption = "-std=c11", MSBuildOption = "C11" },
            new CLanguageStandard { Name = "GNU99", CompilerOption = "-std=gnu99", MSBuildOption = "GNU99" },
            new CLanguageStandard { Name = "GNU11", CompilerOption = "-std=gnu11", MSBuildOption = "GNU11" },
            new CLanguageStandard { Name = "C++98", CompilerOption = "-std=c++98", MSBuildOption = "CPP98" },
            new CLanguageStandard { Name = "C++11", CompilerOption = "-std=c++11", MSBuildOption = "CPP11" },
            new CLanguageStandard { Name = "C++14", CompilerOption = "-std=c++14", MSBuildOption = "CPP14" },
            new CLanguageStandard { Name = "C++17", CompilerOption = "-std=c++17", MSBuildOption = "CPP17" },
            new CLanguageStandard { Name = "GNU++11", CompilerOption = "-std=gnu++11", MSBuildOption = "GNUPP11" },
            new CLanguageStandard { Name = "GNU++14", CompilerOption = "-std=gnu++14", MSBuildOption = "GNUPP14" },
            new CLanguageStandard { Name = "GNU++17", CompilerOption = "-std=gnu++17", MSBuildOption = "GNUPP17" },
        };
    }
}
