using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ClangFrontEnd;

/// <summary>
/// The engine of one project, made by MemoryMonitor.CreateBackend and living in the engine process:
/// the project's source files with their compiler arguments, the header-discovery directories with
/// the ignored headers and directories, and the translation units made from them. Parsing itself is
/// the C/C++ front end's work.
/// </summary>
public class SymbolUtilities : MarshalByRefObject, IDisposable
{
	private readonly MemoryMonitor _Owner;
	private readonly string _ProjectName;
	private readonly string _Compiler;
	private string[] _CArguments, _CppArguments;
	private readonly object _Lock = new object();

	// Per-file arguments; a null value means the file uses the default arguments of its language.
	private readonly Dictionary<string, string[]> _SourceFiles = new Dictionary<string, string[]>(StringComparer.InvariantCultureIgnoreCase);
	private readonly Dictionary<string, Unit> _Units = new Dictionary<string, Unit>(StringComparer.InvariantCultureIgnoreCase);
	private int _LastUnitId;

	private string[] _DiscoveryDirectories;
	private bool _SearchInSourceDirs, _SearchInIncludeSubdirs;
	private readonly List<KeyValuePair<string, bool>> _AddedIncludeDirectories = new List<KeyValuePair<string, bool>>();
	private string[] _IgnoredHeaders = new string[0];
	private string[] _IgnoredDirectories = new string[0];
	private string[] _IncludeDirectories = new string[0];
	private volatile bool _DiscoveryCancelled;

	// Text of open documents as the editor holds it, parsed in place of the files on disk.
	private readonly Dictionary<string, string> _UnsavedFiles = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
	private ParserConfiguration _Configuration;
	private bool _HeaderFileOptimization, _DiagnoseLookups;
	private SourceFile _ActiveUnit;

	private class Unit
	{
		public SourceFile Handle;
		public string[] Arguments;
		public bool Parsed;
		// Set when the file changed since the unit was parsed; the next request parses it again.
		public bool Dirty;
	}

	internal SymbolUtilities(MemoryMonitor owner, string compiler, string[] cArguments, string[] cppArguments, string projectName)
	{
		_Owner = owner;
		_Compiler = compiler;
		_CArguments = cArguments;
		_CppArguments = cppArguments;
		_ProjectName = projectName;
	}

	internal string ProjectName
	{
		get { return _ProjectName; }
	}

	internal int SourceFileCount
	{
		get { lock (_Lock) return _SourceFiles.Count; }
	}

	public static bool PathsEqual(string left, string right)
	{
		if (left == null || right == null)
			return left == right;
		return string.Equals(Normalize(left), Normalize(right), StringComparison.InvariantCultureIgnoreCase);
	}

	private static string Normalize(string path)
	{
		return path.Replace('/', '\\').TrimEnd('\\');
	}

	private static bool IsCFile(string path)
	{
		return path.EndsWith(".c", StringComparison.CurrentCultureIgnoreCase);
	}

	#region Source files and arguments
	public void AddSourceFile(string path, string[] arguments)
	{
		lock (_Lock)
			_SourceFiles[path] = arguments;
	}

	public void RemoveFile(string path)
	{
		lock (_Lock)
		{
			_SourceFiles.Remove(path);
			_Units.Remove(path);
		}
	}

	/// <summary>
	/// False when the file is not one of the project's source files; nothing is stored then.
	/// </summary>
	public bool UpdateFileArguments(string path, string[] arguments)
	{
		lock (_Lock)
		{
			if (!_SourceFiles.ContainsKey(path))
				return false;
			_SourceFiles[path] = arguments;
			return true;
		}
	}

	public void ReportNewArguments(string[] cArguments, string[] cppArguments)
	{
		lock (_Lock)
		{
			_CArguments = cArguments;
			_CppArguments = cppArguments;
		}
	}

	/// <summary>
	/// The arguments a file is parsed with: its own when the project gives it some, else the
	/// defaults of its language (C for ".c", C++ otherwise); then one -I per header-discovery
	/// directory.
	/// </summary>
	private string[] ComputeArguments(string path)
	{
		string[] own;
		_SourceFiles.TryGetValue(path, out own);
		string[] baseArguments = own ?? (IsCFile(path) ? _CArguments : _CppArguments) ?? new string[0];
		return baseArguments.Concat(_IncludeDirectories.Select(dir => "-I" + dir)).ToArray();
	}

	public string[] GetFileArguments(SourceFile unit)
	{
		lock (_Lock)
		{
			Unit found = FindUnit(unit);
			return found == null ? null : found.Arguments;
		}
	}

	/// <summary>
	/// Parses every source file of the project and reports how many the front end could parse.
	/// </summary>
	public void Compile()
	{
		KeyValuePair<string, string[]>[] files;
		string[] ignoredHeaders;
		KeyValuePair<string, string>[] unsavedFiles;
		lock (_Lock)
		{
			files = _SourceFiles.Keys.Select(path => new KeyValuePair<string, string[]>(path, ComputeArguments(path))).ToArray();
			ignoredHeaders = _IgnoredHeaders;
			unsavedFiles = _UnsavedFiles.ToArray();
		}
		int parsed = files.Count(file => FrontEnd.ParseTranslationUnit(file.Key, _Compiler, file.Value, ignoredHeaders, unsavedFiles));
		_Owner.Report(new i41.b(string.Format("{0}: {1} of {2} source files parsed", _ProjectName, parsed, files.Length), parsed == files.Length ? i41.Level.Info : i41.Level.Warning));
	}
	#endregion

	#region Translation units
	private Unit FindUnit(SourceFile handle)
	{
		if (!handle.IsValid())
			return null;
		Unit unit;
		if (_Units.TryGetValue(handle.ToString(), out unit) && unit.Handle.Equals(handle))
			return unit;
		return null;
	}

	/// <summary>
	/// Gives the unit of a file, making it unless cachedOnly is set, and parsing it when it is new,
	/// changed since it was parsed, or reparse asks for it (dirty then tells the caller so). A file
	/// that is not one of the project's source files (a header) is parsed with the arguments of the
	/// unit the user was last in, when there is one.
	/// </summary>
	public TranslationUnitRequest RequestTranslationUnit(string file, bool parse, bool cachedOnly, bool reparse, SourceFile lastUnit, bool wait)
	{
		Unit unit;
		string[] ignoredHeaders;
		KeyValuePair<string, string>[] unsavedFiles;
		lock (_Lock)
		{
			if (_Units.TryGetValue(file, out unit))
			{
				if (!reparse && !unit.Dirty)
					return new TranslationUnitRequest(unit.Handle, false);
			}
			else
			{
				if (cachedOnly)
					return new TranslationUnitRequest(default(SourceFile), false);
				Unit context = _SourceFiles.ContainsKey(file) ? null : FindUnit(lastUnit);
				unit = new Unit
				{
					Handle = new SourceFile(file, _ProjectName, ++_LastUnitId),
					Arguments = context != null ? context.Arguments : ComputeArguments(file),
				};
				_Units[file] = unit;
				if (_DiagnoseLookups)
					_Owner.Report(new i41.b(string.Format("{0}: new unit for {1} with {2}", _ProjectName, file, context != null ? "the arguments of " + context.Handle : "its own arguments"), i41.Level.Info));
			}
			unit.Dirty = false;
			ignoredHeaders = _IgnoredHeaders;
			unsavedFiles = _UnsavedFiles.ToArray();
		}
		if (parse)
			unit.Parsed = FrontEnd.ParseTranslationUnit(file, _Compiler, unit.Arguments, ignoredHeaders, unsavedFiles);
		return new TranslationUnitRequest(unit.Handle, true);
	}

	/// <summary>
	/// A unit whose file changed (open true) is parsed again on its next request; the unit of a
	/// closed file (open false) is dropped.
	/// </summary>
	public void UpdateFileState(SourceFile unit, string path, bool open)
	{
		lock (_Lock)
		{
			Unit found = FindUnit(unit);
			if (found == null)
				return;
			if (open)
				found.Dirty = true;
			else
				_Units.Remove(found.Handle.ToString());
		}
	}

	public void OnFileOpened(SourceFile unit, string path)
	{
		UpdateFileState(unit, path, true);
	}

	public void ActivateTranslationUnit(SourceFile unit)
	{
		lock (_Lock)
			_ActiveUnit = unit;
	}

	/// <summary>
	/// Keeps the editor's text of an open file; units are parsed from it rather than from disk.
	/// </summary>
	public void StoreFileContents(string path, string text)
	{
		lock (_Lock)
			_UnsavedFiles[path] = text;
	}

	/// <summary>
	/// The file's buffer is gone: its text on disk counts again.
	/// </summary>
	public void DiscardParsedStructure(string path)
	{
		lock (_Lock)
			_UnsavedFiles.Remove(path);
	}

	public void ApplyConfiguration(ParserConfiguration configuration, bool headerFileOptimization, bool diagnoseLookups)
	{
		lock (_Lock)
		{
			_Configuration = configuration;
			_HeaderFileOptimization = headerFileOptimization;
			_DiagnoseLookups = diagnoseLookups;
		}
	}

	public SourceFile FindTranslationUnit(string file)
	{
		lock (_Lock)
		{
			Unit unit;
			return _Units.TryGetValue(file, out unit) ? unit.Handle : default(SourceFile);
		}
	}

	public bool HasTranslationUnit(SourceFile unit)
	{
		lock (_Lock)
			return FindUnit(unit) != null;
	}

	/// <summary>
	/// Drops the unit of a file (or, with a file of null, the given unit) and gives its handle.
	/// </summary>
	public SourceFile RemoveTranslationUnit(string file, SourceFile unit)
	{
		lock (_Lock)
		{
			Unit found;
			if (file != null ? _Units.TryGetValue(file, out found) : (found = FindUnit(unit)) != null)
			{
				_Units.Remove(found.Handle.ToString());
				return found.Handle;
			}
			return default(SourceFile);
		}
	}
	#endregion

	#region Header discovery
	/// <summary>
	/// Sets the directories searched for headers the project's include paths miss (enable false
	/// clears them), whether the source files' own directories are searched too, and whether
	/// subdirectories are.
	/// </summary>
	public void SetExtraIncludeDirectories(bool enable, string[] directories, bool searchInSourceDirs, bool searchInIncludeSubdirs)
	{
		lock (_Lock)
		{
			_DiscoveryDirectories = enable ? directories : null;
			_SearchInSourceDirs = enable && searchInSourceDirs;
			_SearchInIncludeSubdirs = enable && searchInIncludeSubdirs;
			if (!enable)
				_AddedIncludeDirectories.Clear();
		}
		RestartDiscovery();
	}

	public void AddIncludeDirectories(string directory, bool recursive)
	{
		lock (_Lock)
			_AddedIncludeDirectories.Add(new KeyValuePair<string, bool>(directory, recursive));
		RestartDiscovery();
	}

	/// <summary>
	/// Replaces (or, with merge, extends) the ignored header names (headers true) or the ignored
	/// directories (headers false).
	/// </summary>
	public void SetIgnoredHeadersAndDirs(bool headers, string[] items, bool merge)
	{
		items = items ?? new string[0];
		lock (_Lock)
		{
			if (headers)
				_IgnoredHeaders = merge ? _IgnoredHeaders.Union(items, StringComparer.InvariantCultureIgnoreCase).ToArray() : items;
			else
				_IgnoredDirectories = merge ? _IgnoredDirectories.Union(items, StringComparer.InvariantCultureIgnoreCase).ToArray() : items;
		}
		if (!headers)
			RestartDiscovery();
	}

	private bool IsIgnoredDirectory(string directory)
	{
		return _IgnoredDirectories.Any(ignored => PathsEqual(ignored, directory) || Normalize(directory).StartsWith(Normalize(ignored) + "\\", StringComparison.InvariantCultureIgnoreCase));
	}

	/// <summary>
	/// Works out the header-discovery directories again: the extra directories (with their
	/// subdirectories when asked), the directories added one by one, and the source files' own
	/// directories when asked; ignored directories and everything below them are left out.
	/// CancelDiscovery stops a walk under way, keeping what was found so far.
	/// </summary>
	internal void RestartDiscovery()
	{
		List<KeyValuePair<string, bool>> roots = new List<KeyValuePair<string, bool>>();
		lock (_Lock)
		{
			_DiscoveryCancelled = false;
			foreach (string dir in _DiscoveryDirectories ?? new string[0])
				roots.Add(new KeyValuePair<string, bool>(dir, _SearchInIncludeSubdirs));
			roots.AddRange(_AddedIncludeDirectories);
			if (_SearchInSourceDirs)
				foreach (string dir in _SourceFiles.Keys.Select(Path.GetDirectoryName).Distinct(StringComparer.InvariantCultureIgnoreCase))
					roots.Add(new KeyValuePair<string, bool>(dir, false));
		}

		List<string> found = new List<string>();
		foreach (KeyValuePair<string, bool> root in roots)
			Walk(root.Key, root.Value, found);

		lock (_Lock)
			_IncludeDirectories = found.Distinct(StringComparer.InvariantCultureIgnoreCase).ToArray();
	}

	private void Walk(string directory, bool recursive, List<string> found)
	{
		if (_DiscoveryCancelled || string.IsNullOrEmpty(directory) || !Directory.Exists(directory) || IsIgnoredDirectory(directory))
			return;
		found.Add(directory);
		if (recursive)
			foreach (string subdirectory in Directory.GetDirectories(directory))
				Walk(subdirectory, true, found);
	}

	internal void CancelDiscovery()
	{
		_DiscoveryCancelled = true;
	}
	#endregion

	public void Dispose()
	{
		_Owner.RemoveBackend(this);
	}

	public override object InitializeLifetimeService()
	{
		return null;
	}
}
