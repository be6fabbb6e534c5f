// Stand-in for the clang C/C++ front end that the C/C++ engine drives (MemoryMonitor and
// SymbolUtilities in ObraVik.exe, run inside CppEngineHost.exe): parsing translation units,
// semantic completion, the keyword table and the symbol databases (RDBs). That is a whole compiler
// engine and is not rebuilt. This stand-in PARSES NOTHING: no translation unit is ever parsed, the
// keyword table is empty, no symbol database is ever loaded, and every query about a unit
// (completion, argument hints, symbols, diagnostics, stubs, index searches) has no answer (null).
// Answers, where there are any, come packed as the engine's serialized result types.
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

        /// <summary>Completion entries at a position (in file, a file of the unit): none.</summary>
        public static byte[] CodeComplete(string unit, string file, int line, int column, int flags, KeyValuePair<string, string>[] unsavedFiles)
        {
            return null;
        }

        /// <summary>The argument hints of the call around a position: none.</summary>
        public static byte[] GetArgumentHints(string unit, string file, int line, int column, bool resolveTemplates, bool qualifyTypedefs, KeyValuePair<string, string>[] unsavedFiles)
        {
            return null;
        }

        /// <summary>The symbols at a byte offset of a file of a unit: none.</summary>
        public static byte[] FindSymbols(string unit, string file, int offset, string prefix, int mode)
        {
            return null;
        }

        /// <summary>A symbol of a unit by its index, or what is known at an offset: nothing.</summary>
        public static byte[] DescribeSymbol(string file, string path, int indexOrOffset, bool byOffset)
        {
            return null;
        }

        /// <summary>The diagnostics, structure and symbol database of a unit: none.</summary>
        public static byte[] GetParseResults(string file, string path, int rdbKind)
        {
            return null;
        }

        /// <summary>
        /// The text of a range of a file (or of the given text, read as if at a line of the file)
        /// once preprocessed in the unit: none.
        /// </summary>
        public static string Preprocess(string file, string path, string text, int start, int end, string locationFile, int locationLine, bool expression)
        {
            return null;
        }

        /// <summary>What a stub at a position would need (kind 0 function, 1 method, 2 template): nothing.</summary>
        public static byte[] BuildStub(string file, string path, int kind, int line, int column, int start, int end, int offset)
        {
            return null;
        }

        /// <summary>The symbols of the project's index that match a search: none.</summary>
        public static byte[] SearchIndex(string project, string id, string scope, string name, int kind)
        {
            return null;
        }
    }
}
