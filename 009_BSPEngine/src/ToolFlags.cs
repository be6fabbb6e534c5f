using System;

namespace BSPEngine
{
    /// <summary>
    /// Compiler and linker settings of a device, a template or a configuration.
    /// </summary>
    public class ToolFlags
    {
        public string[] IncludeDirectories;
        public string[] PreprocessorMacros;
        public string[] AdditionalLibraries;
        public string[] AdditionalLinkerInputs;
        public string CFLAGS, CXXFLAGS, LDFLAGS;

        /// <summary>
        /// A new set holding these flags followed by the other set's: lists are appended, flag strings joined with a
        /// space. A null set adds nothing.
        /// </summary>
        public ToolFlags Merge(ToolFlags other)
        {
            ToolFlags result = (ToolFlags)MemberwiseClone();
            if (other == null)
                return result;
            result.IncludeDirectories = LoadedBSP.Combine(IncludeDirectories, other.IncludeDirectories);
            result.PreprocessorMacros = LoadedBSP.Combine(PreprocessorMacros, other.PreprocessorMacros);
            result.AdditionalLibraries = LoadedBSP.Combine(AdditionalLibraries, other.AdditionalLibraries);
            result.AdditionalLinkerInputs = LoadedBSP.Combine(AdditionalLinkerInputs, other.AdditionalLinkerInputs);
            result.CFLAGS = LoadedBSP.Combine(CFLAGS, other.CFLAGS, " ");
            result.CXXFLAGS = LoadedBSP.Combine(CXXFLAGS, other.CXXFLAGS, " ");
            result.LDFLAGS = LoadedBSP.Combine(LDFLAGS, other.LDFLAGS, " ");
            return result;
        }
    }

    /// <summary>
    /// A macro definition: NAME or NAME=VALUE. Two macros are equal when name and value are.
    /// </summary>
    public class PreprocessorMacro
    {
        public string Name;
        public string Value;

        public override string ToString()
        {
            return Value == null ? Name : Name + "=" + Value;
        }

        public override bool Equals(object obj)
        {
            PreprocessorMacro other = obj as PreprocessorMacro;
            return other != null && other.Name == Name && other.Value == Value;
        }

        public override int GetHashCode()
        {
            return ToString() == null ? 0 : ToString().GetHashCode();
        }
    }

    /// <summary>
    /// Expands $(Variable) references in a string.
    /// </summary>
    public interface IVarStringExpander
    {
        string ExpandString(string str);
    }
}
