// Stand-in for the clang C/C++ front end that the C/C++ engine drives (MemoryMonitor and
// SymbolUtilities in ObraVik.exe, run inside CppEngineHost.exe): parsing translation units,
// semantic completion, the keyword table and the symbol databases (RDBs). That is a whole compiler
// engine and is not rebuilt. This stand-in PARSES NOTHING: no translation unit is ever parsed, the
// keyword table is empty and no symbol database is ever loaded.
using System.Collections.Generic;

namespace ClangFrontEnd
{
    public static class FrontEnd
    {
        /// <summary>The front end's keyword and directive table: none.</summary>
        public static string KeywordTable
        {
            get { return string.Empty; }
        }

        /// <summary>Symbol databases held in memory: none.</summary>
        public static int LoadedDatabaseCount
        {
            get { return 0; }
        }

        /// <summary>Parses nothing; always reports the unit as not parsed.</summary>
        public static bool ParseTranslationUnit(string file, string compiler, string[] arguments, string[] ignoredHeaders, KeyValuePair<string, string>[] unsavedFiles)
        {
            return false;
        }
    }
}
