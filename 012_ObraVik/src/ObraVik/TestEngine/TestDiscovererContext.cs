using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace ObraVik.TestEngine
{
    /// <summary>
    /// A symbol of the test program, as its symbol table gives it.
    /// </summary>
    public class RemoteSymbol
    {
        /// <summary>
        /// The ELF symbol types (STT_NOTYPE, STT_OBJECT, STT_FUNC); a discoverer's ExpectedSymbolType holds one
        /// of them, None matching any symbol.
        /// </summary>
        public enum ESymbolType
        {
            None = 0,
            Object = 1,
            Function = 2,
        }

        public string Name;
        public ulong Address;
        public ESymbolType Type;
    }

    /// <summary>
    /// The symbols of a program with the source line each one starts at, read with the toolchain's nm
    /// from the program's symbol table and debug information.
    /// </summary>
    public class RemoteSymbolLookup
    {
        public class ModuleRecord
        {
            internal readonly Dictionary<ulong, string> FilesByAddress = new Dictionary<ulong, string>();

            /// <summary>
            /// Returns the source file holding the given address, or null when the debug information
            /// does not cover it.
            /// </summary>
            public string ResolveAddress(ulong address)
            {
                FilesByAddress.TryGetValue(address, out string file);
                return file;
            }
        }

        public class LineRecord
        {
            public ulong AbsoluteAddress;
            public int LineNumber;
        }

        public struct StoredSymbol
        {
            public ModuleRecord ModuleRecord;
            public LineRecord Record;
        }

        public readonly List<RemoteSymbol> Symbols = new List<RemoteSymbol>();
        readonly ModuleRecord _Module = new ModuleRecord();
        readonly Dictionary<ulong, LineRecord> _Lines = new Dictionary<ulong, LineRecord>();

        /// <summary>
        /// Lines of "nm -l --defined-only" read "address type name[\tfile:line]". Lower-case types are
        /// local symbols; T/W/I are code, the other section letters data.
        /// </summary>
        public static RemoteSymbolLookup Load(string program)
        {
            var lookup = new RemoteSymbolLookup();
            foreach (var line in ProcessRunner.RunAndReadLines("nm", $"-l --defined-only \"{program}\"", null, 60000) ?? throw new Exception("Failed to read the symbols of " + program))
            {
                string[] columns = line.Split(new[] { '\t' }, 2);
                string[] parts = columns[0].Split(new[] { ' ' }, 3);
                if (parts.Length < 3 || !ulong.TryParse(parts[0], System.Globalization.NumberStyles.HexNumber, null, out ulong address))
                    continue;

                RemoteSymbol.ESymbolType type;
                switch (char.ToUpperInvariant(parts[1][0]))
                {
                    case 'T':
                    case 'W':
                    case 'I':
                        type = RemoteSymbol.ESymbolType.Function;
                        break;
                    case 'D':
                    case 'B':
                    case 'R':
                    case 'G':
                    case 'S':
                    case 'V':
                        type = RemoteSymbol.ESymbolType.Object;
                        break;
                    default:
                        type = RemoteSymbol.ESymbolType.None;
                        break;
                }

                lookup.Symbols.Add(new RemoteSymbol { Name = parts[2], Address = address, Type = type });

                if (columns.Length > 1)
                {
                    int colon = columns[1].LastIndexOf(':');
                    if (colon > 0 && int.TryParse(columns[1].Substring(colon + 1), out int lineNumber))
                    {
                        lookup._Module.FilesByAddress[address] = columns[1].Substring(0, colon);
                        lookup._Lines[address] = new LineRecord { AbsoluteAddress = address, LineNumber = lineNumber };
                    }
                }
            }
            return lookup;
        }

        public bool TryGetStoredSymbol(ulong address, out StoredSymbol symbol)
        {
            symbol = new StoredSymbol { ModuleRecord = _Module };
            return _Lines.TryGetValue(address, out symbol.Record);
        }
    }

    public struct TestCaseDescriptor
    {
        public ulong runtimeCode;
        public string uniqueID;
        public string displayedName;
        public string filePath;
        public int lineNumber;
    }

    /// <summary>
    /// What a TestDiscoverer of the test framework works on: the test program's symbols (by address and
    /// by name, raw and demangled) and the program itself, which output-based discoverers run.
    /// </summary>
    public class TestDiscovererContext
    {
        public readonly Dictionary<ulong, RemoteSymbol> symbolsByAddress = new Dictionary<ulong, RemoteSymbol>();
        public readonly Dictionary<string, ulong> nameLookup = new Dictionary<string, ulong>();
        public readonly Dictionary<string, ulong> mappedSymbolNameLookup = new Dictionary<string, ulong>();
        public readonly List<DiscoveredTest> Tests = new List<DiscoveredTest>();

        readonly TestContainer _Container;
        readonly RemoteSymbolLookup _Symbols;
        readonly Dictionary<string, string> _DemangledNames = new Dictionary<string, string>();

        public TestDiscovererContext(TestContainer container)
        {
            _Container = container;
            _Symbols = RemoteSymbolLookup.Load(container.ProgramPath);

            var names = _Symbols.Symbols.Select(s => s.Name).Distinct().ToArray();
            var demangled = ProcessRunner.RunAndReadLines("c++filt", "", names, 60000);
            for (int i = 0; i < names.Length; i++)
                _DemangledNames[names[i]] = (demangled != null && i < demangled.Length) ? demangled[i] : names[i];

            foreach (var sym in _Symbols.Symbols)
            {
                symbolsByAddress[sym.Address] = sym;
                nameLookup[sym.Name] = sym.Address;
                mappedSymbolNameLookup[DemangleName(sym.Name)] = sym.Address;
            }
        }

        public string DemangleName(string name)
        {
            return _DemangledNames.TryGetValue(name, out string result) ? result : name;
        }

        /// <summary>
        /// Gives the source file and line the symbol starts at; false when the debug information does
        /// not cover it.
        /// </summary>
        public bool DemangleAndSplitSymbol(RemoteSymbol symbol, out RemoteSymbolLookup.StoredSymbol storedSymbol)
        {
            return _Symbols.TryGetStoredSymbol(symbol.Address, out storedSymbol);
        }

        /// <summary>
        /// Debug information may hold paths relative to the program's directory or with ".." parts;
        /// the test platform gets full paths.
        /// </summary>
        public string UnditherFilePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(_Container.ProgramPath), path));
        }

        public void AddTestCase(TestCaseDescriptor descriptor)
        {
            Tests.Add(new DiscoveredTest
            {
                Identifier = descriptor.uniqueID,
                Name = descriptor.displayedName,
                FilePath = descriptor.filePath,
                Line = descriptor.lineNumber,
                NumericID = descriptor.runtimeCode,
            });
        }

        /// <summary>
        /// Runs the test program with the given arguments (no report channel) and returns its output
        /// lines; null if it could not be run or did not finish in time.
        /// </summary>
        public string[] RunUnitTestExecutable(string arguments)
        {
            return ProcessRunner.RunAndReadLines(_Container.ProgramPath, arguments ?? "", null, TestContainer.DiscoveryTimeout, _Container.WorkingDirectory);
        }
    }

    static class ProcessRunner
    {
        /// <summary>
        /// Runs a program, feeding it the given input lines, and returns its output lines; null when it
        /// cannot be started or is still running after the timeout (it is then killed).
        /// </summary>
        public static string[] RunAndReadLines(string program, string arguments, string[] input, int timeout, string workingDirectory = null)
        {
            var startInfo = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = input != null,
                WorkingDirectory = workingDirectory ?? "",
            };

            Process process;
            try
            {
                process = Process.Start(startInfo);
            }
            catch
            {
                return null;
            }

            using (process)
            {
                var lines = new List<string>();
                process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
                process.BeginOutputReadLine();
                if (input != null)
                {
                    foreach (var line in input)
                        process.StandardInput.WriteLine(line);
                    process.StandardInput.Close();
                }

                if (!process.WaitForExit(timeout))
                {
                    try
                    {
                        process.Kill();
                    }
                    catch
                    {
                    }
                    return null;
                }
                // Waits for the asynchronous output to be read to its end.
                process.WaitForExit();
                lock (lines)
                    return lines.ToArray();
            }
        }
    }
}
