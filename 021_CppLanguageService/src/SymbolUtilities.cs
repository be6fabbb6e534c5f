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
	private global::SourceFile _ActiveUnit;

	private class Unit
	{
		public global::SourceFile Handle;
		public string[] Arguments;
		public bool Parsed;
		// Counts the parses of the unit; a FileTracker holds the count it was made at.
		public int Generation;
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

	public string[] GetFileArguments(global::SourceFile unit)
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
	private Unit FindUnit(global::SourceFile handle)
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
	public TranslationUnitRequest RequestTranslationUnit(string file, bool parse, bool cachedOnly, bool reparse, global::SourceFile lastUnit, bool wait)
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
					return new TranslationUnitRequest(default(global::SourceFile), false);
				Unit context = _SourceFiles.ContainsKey(file) ? null : FindUnit(lastUnit);
				unit = new Unit
				{
					Handle = new global::SourceFile(file, _ProjectName, ++_LastUnitId),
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
		{
			unit.Parsed = FrontEnd.ParseTranslationUnit(file, _Compiler, unit.Arguments, ignoredHeaders, unsavedFiles);
			unit.Generation++;
		}
		return new TranslationUnitRequest(unit.Handle, true);
	}

	/// <summary>
	/// A unit whose file changed (open true) is parsed again on its next request; the unit of a
	/// closed file (open false) is dropped.
	/// </summary>
	public void UpdateFileState(global::SourceFile unit, string path, bool open)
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

	public void OnFileOpened(global::SourceFile unit, string path)
	{
		UpdateFileState(unit, path, true);
	}

	public void ActivateTranslationUnit(global::SourceFile unit)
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

	public global::SourceFile FindTranslationUnit(string file)
	{
		lock (_Lock)
		{
			Unit unit;
			return _Units.TryGetValue(file, out unit) ? unit.Handle : default(global::SourceFile);
		}
	}

	public bool HasTranslationUnit(global::SourceFile unit)
	{
		lock (_Lock)
			return FindUnit(unit) != null;
	}

	/// <summary>
	/// Drops the unit of a file (or, with a file of null, the given unit) and gives its handle.
	/// </summary>
	public global::SourceFile RemoveTranslationUnit(string file, global::SourceFile unit)
	{
		lock (_Lock)
		{
			Unit found;
			if (file != null ? _Units.TryGetValue(file, out found) : (found = FindUnit(unit)) != null)
			{
				_Units.Remove(found.Handle.ToString());
				return found.Handle;
			}
			return default(global::SourceFile);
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

	#region Queries about a unit
	/// <summary>
	/// The unit a handle stands for together with the text the front end is to read: the editor's
	/// text of open files and, when the caller gives one, a patched text of the unit's own file.
	/// Null when the handle is not (or no longer) one of this engine's units.
	/// </summary>
	private Unit PrepareQuery(global::SourceFile tu, string file, string text, out KeyValuePair<string, string>[] unsavedFiles)
	{
		lock (_Lock)
		{
			unsavedFiles = null;
			Unit unit = FindUnit(tu);
			if (unit == null)
				return null;
			Dictionary<string, string> files = new Dictionary<string, string>(_UnsavedFiles, StringComparer.InvariantCultureIgnoreCase);
			if (text != null && file != null)
				files[file] = text;
			unsavedFiles = files.ToArray();
			return unit;
		}
	}

	/// <summary>
	/// Parses a unit again when its file changed since it was parsed.
	/// </summary>
	private void Refresh(Unit unit, string file)
	{
		string[] ignoredHeaders;
		KeyValuePair<string, string>[] unsavedFiles;
		lock (_Lock)
		{
			if (!unit.Dirty)
				return;
			unit.Dirty = false;
			ignoredHeaders = _IgnoredHeaders;
			unsavedFiles = _UnsavedFiles.ToArray();
		}
		unit.Parsed = FrontEnd.ParseTranslationUnit(file, _Compiler, unit.Arguments, ignoredHeaders, unsavedFiles);
		unit.Generation++;
	}

	internal bool IsCurrent(global::SourceFile tu, int generation)
	{
		lock (_Lock)
		{
			Unit unit = FindUnit(tu);
			return unit != null && !unit.Dirty && unit.Generation == generation;
		}
	}

	public RawCompletionList ExecuteCompletion(global::SourceFile tu, string file, int line, int column, int flags, string text)
	{
		KeyValuePair<string, string>[] unsavedFiles;
		if (PrepareQuery(tu, file, text, out unsavedFiles) == null)
			return null;
		byte[] data = FrontEnd.CodeComplete(tu.ToString(), file, line, column, flags, unsavedFiles);
		RawCompletionList list = BinarySerializer.Deserialize<RawCompletionList>(data);
		if (list != null)
			list.RawData = data;
		return list;
	}

	public ArgumentHintInfo GetArgumentHints(global::SourceFile tu, string file, int line, int column, bool resolveTemplates, bool qualifyTypedefs, string text)
	{
		KeyValuePair<string, string>[] unsavedFiles;
		if (PrepareQuery(tu, file, text, out unsavedFiles) == null)
			return default(ArgumentHintInfo);
		return BinarySerializer.Deserialize<ArgumentHintInfo>(FrontEnd.GetArgumentHints(tu.ToString(), file, line, column, resolveTemplates, qualifyTypedefs, unsavedFiles));
	}

	/// <summary>
	/// The symbols at a position. offset is the position in the text the tracker's parse was made
	/// from, fileOffset the same position in the file's current text: the first counts while the
	/// unit is still the one the tracker saw, the second once the unit was parsed again.
	/// </summary>
	public MethodSignature[] FindSymbols(global::SourceFile tu, string file, int offset, string prefix, int mode, FileTracker tracker, int fileOffset)
	{
		KeyValuePair<string, string>[] unsavedFiles;
		if (PrepareQuery(tu, file, null, out unsavedFiles) == null)
			return null;
		int at = tracker != null && tracker.IsUpToDate() ? offset : fileOffset;
		return BinarySerializer.Deserialize<MethodSignature[]>(FrontEnd.FindSymbols(tu.ToString(), file, at, prefix, mode));
	}

	public MethodSignature GetSymbolInfo(global::SourceFile tu, string path, uint token)
	{
		if (!HasTranslationUnit(tu))
			return null;
		return BinarySerializer.Deserialize<MethodSignature>(FrontEnd.DescribeSymbol(tu.ToString(), path, (int)token, false));
	}

	public byte[] GetSymbolDetails(global::SourceFile tu, string path, int offset)
	{
		if (!HasTranslationUnit(tu))
			return null;
		return FrontEnd.DescribeSymbol(tu.ToString(), path, offset, true);
	}

	/// <summary>
	/// Follows the unit's parse results from here on (null when the handle is no unit of this
	/// engine); with reparse set a unit whose file changed is parsed again first.
	/// </summary>
	public FileTracker ParseFile(global::SourceFile tu, string path, bool reparse, RdbKind kind)
	{
		Unit unit;
		lock (_Lock)
			unit = FindUnit(tu);
		if (unit == null)
			return null;
		if (reparse)
			Refresh(unit, tu.ToString());
		return new FileTracker(this, tu, path, kind, unit.Generation);
	}

	/// <summary>
	/// The symbol database of a file of the unit (path null: of the unit's own file), packed;
	/// force parses a unit whose file changed again first.
	/// </summary>
	public byte[] FetchRdbData(global::SourceFile tu, string path, RdbKind kind, bool force)
	{
		Unit unit;
		lock (_Lock)
			unit = FindUnit(tu);
		if (unit == null)
			return null;
		if (force)
			Refresh(unit, tu.ToString());
		FileTracker.Diagnostics results = BinarySerializer.Deserialize<FileTracker.Diagnostics>(FrontEnd.GetParseResults(tu.ToString(), path ?? tu.ToString(), (int)kind));
		return results == null ? null : results.RdbData;
	}

	internal FileTracker.Diagnostics GetParseResults(global::SourceFile tu, string path, RdbKind kind)
	{
		if (!HasTranslationUnit(tu))
			return new FileTracker.Diagnostics();
		return BinarySerializer.Deserialize<FileTracker.Diagnostics>(FrontEnd.GetParseResults(tu.ToString(), path, (int)kind)) ?? new FileTracker.Diagnostics();
	}

	public byte[] BuildFunctionStub(global::SourceFile tu, string path, int line, int column, int start, int end)
	{
		return BuildStub(tu, path, 0, line, column, start, end, -1);
	}

	public byte[] BuildMethodStub(global::SourceFile tu, string path, int offset)
	{
		return BuildStub(tu, path, 1, -1, -1, -1, -1, offset);
	}

	public byte[] BuildStubTemplate(global::SourceFile tu, string path, int line, int column, int start, int end, int offset)
	{
		return BuildStub(tu, path, 2, line, column, start, end, offset);
	}

	/// <summary>
	/// The preprocessed text of a byte range of a file of the unit, or of the given text read as if
	/// at a line of a file of the unit; null when the front end gives none.
	/// </summary>
	internal string Preprocess(global::SourceFile tu, string path, string text, int start, int end, string locationFile, int locationLine, bool expression)
	{
		Unit unit;
		lock (_Lock)
			unit = FindUnit(tu);
		if (unit == null)
			return null;
		return FrontEnd.Preprocess(tu.ToString(), path, text, start, end, locationFile, locationLine, expression);
	}

	/// <summary>
	/// Stubs are built from the editor's current text: a unit whose file changed is parsed again
	/// first.
	/// </summary>
	private byte[] BuildStub(global::SourceFile tu, string path, int kind, int line, int column, int start, int end, int offset)
	{
		Unit unit;
		lock (_Lock)
			unit = FindUnit(tu);
		if (unit == null)
			return null;
		Refresh(unit, tu.ToString());
		return FrontEnd.BuildStub(tu.ToString(), path, kind, line, column, start, end, offset);
	}

	/// <summary>
	/// Details of a completion entry: the entry of the list (rawData as ExecuteCompletion gave it)
	/// with the given text and kind; a declaration the caller found itself replaces the one of
	/// the entry.
	/// </summary>
	public CompletionEntryDetails FormatCompletionEntry(byte[] rawData, string file, int line, int column, int flags, string text, int kind, string completionText, string declaration)
	{
		RawCompletionList list = BinarySerializer.Deserialize<RawCompletionList>(rawData);
		if (list == null || list.Symbols == null)
			return null;
		foreach (RawCompletionList.Entry entry in list.Symbols)
		{
			if (entry.Text != text || (int)entry.Kind != kind)
				continue;
			CompletionEntryDetails details = new CompletionEntryDetails();
			details.Declaration = declaration ?? entry.Declaration;
			details.Comment = entry.Comment;
			details.Text = entry.Text;
			return details;
		}
		return null;
	}

	/// <summary>
	/// What is declared under the name at a position: the completion entries there that carry the
	/// name, with their declarations.
	/// </summary>
	public DeclarationInfo GetDeclarationInfo(global::SourceFile tu, string file, int line, int column, int flags, string prefix, string text)
	{
		DeclarationInfo info = new DeclarationInfo();
		RawCompletionList list = ExecuteCompletion(tu, file, line, column, flags, text);
		if (list == null || list.Symbols == null)
			return info;
		List<RawCompletionList.Entry> found = new List<RawCompletionList.Entry>();
		foreach (RawCompletionList.Entry entry in list.Symbols)
		{
			if (prefix == null || entry.Text == prefix)
				found.Add(entry);
		}
		info.Declarations = found.Select(entry => entry.Declaration).ToArray();
		info.Comments = found.Select(entry => entry.Comment).ToArray();
		return info;
	}
	#endregion

	#region Index searches
	public SymbolSearchOperation FindGlobal(SearchOptions options, LanguageKind language)
	{
		return new SymbolSearchOperation(this, new[] { new SearchQuery { Id = options.Id, Scope = options.Scope, Name = options.Name, Kind = (int)language } });
	}

	/// <summary>
	/// Searches the relations each source asks for (SourceFile.a) of the symbol it names.
	/// </summary>
	public SymbolSearchOperation FindInSources(SourceFile[] sources)
	{
		List<SearchQuery> queries = new List<SearchQuery>();
		foreach (SourceFile source in sources ?? new SourceFile[0])
		{
			foreach (FileIdentifier relation in new[] { FileIdentifier.Calls, FileIdentifier.Overrides, FileIdentifier.DataReferences, FileIdentifier.BaseTypes })
			{
				if ((source.a & relation) != 0)
					queries.Add(new SearchQuery { Id = source.c, Kind = (int)relation });
			}
		}
		return new SymbolSearchOperation(this, queries.ToArray());
	}

	internal SymbolResult[] SearchIndex(SearchOptions options, LanguageKind language)
	{
		return SearchIndex(options.Id, options.Scope, options.Name, (int)language);
	}

	private SymbolResult[] SearchIndex(string id, string scope, string name, int kind)
	{
		return BinarySerializer.Deserialize<SymbolResult[]>(FrontEnd.SearchIndex(_ProjectName, id, scope, name, kind));
	}

	internal struct SearchQuery
	{
		public string Id;
		public string Scope;
		public string Name;
		public int Kind;
	}

	/// <summary>
	/// A search of the project's symbol index, running on its own thread in the engine process:
	/// the project's source files are brought up to date (parsed where they changed), then the
	/// index is asked. The client polls it (g, c, j) and may cancel it (d).
	/// </summary>
	public class SymbolSearchOperation : MarshalByRefObject, IDisposable
	{
		private readonly SymbolUtilities _Owner;
		private readonly SearchQuery[] _Queries;
		private readonly ManualResetEvent _Done = new ManualResetEvent(false);
		private readonly object _Lock = new object();
		private readonly List<SymbolResult> _Found = new List<SymbolResult>();
		private readonly List<SymbolResult> _All = new List<SymbolResult>();
		private SearchStatus _Status;
		private volatile bool _Cancelled;

		[Serializable]
		public struct SearchStatus
		{
			/// <summary>Files done.</summary>
			public int a;
			public CppEngine.SymbolSearchPhase b;
			/// <summary>The file being worked on.</summary>
			public string c;
			/// <summary>Files in all.</summary>
			public int d;
		}

		internal SymbolSearchOperation(SymbolUtilities owner, SearchQuery[] queries)
		{
			_Owner = owner;
			_Queries = queries;
			Thread thread = new Thread(Run);
			thread.IsBackground = true;
			thread.Name = "Symbol search";
			thread.Start();
		}

		private void SetStatus(CppEngine.SymbolSearchPhase phase, string file, int done, int total)
		{
			lock (_Lock)
				_Status = new SearchStatus { a = done, b = phase, c = file, d = total };
		}

		private void Run()
		{
			try
			{
				SetStatus(CppEngine.SymbolSearchPhase.sspCreatingFileList, null, 0, 0);
				string[] files;
				lock (_Owner._Lock)
					files = _Owner._SourceFiles.Keys.ToArray();
				for (int i = 0; i < files.Length && !_Cancelled; i++)
				{
					SetStatus(CppEngine.SymbolSearchPhase.sspBuildingFiles, files[i], i, files.Length);
					Unit unit;
					lock (_Owner._Lock)
						_Owner._Units.TryGetValue(files[i], out unit);
					if (unit != null)
						_Owner.Refresh(unit, files[i]);
				}
				foreach (SearchQuery query in _Queries)
				{
					if (_Cancelled)
						break;
					SetStatus(CppEngine.SymbolSearchPhase.sspAccessingCache, null, files.Length, files.Length);
					SymbolResult[] found = _Owner.SearchIndex(query.Id, query.Scope, query.Name, query.Kind);
					if (found != null)
						lock (_Lock)
						{
							_Found.AddRange(found);
							_All.AddRange(found);
						}
				}
				SetStatus(CppEngine.SymbolSearchPhase.sspDone, null, files.Length, files.Length);
			}
			finally
			{
				_Done.Set();
			}
		}

		/// <summary>
		/// Waits up to timeout milliseconds; true once the search has ended.
		/// </summary>
		public bool g(int timeout)
		{
			return _Done.WaitOne(timeout);
		}

		public SearchStatus c()
		{
			lock (_Lock)
				return _Status;
		}

		/// <summary>
		/// Takes the results found since the last call (null when there are none).
		/// </summary>
		public SymbolResult[] j()
		{
			lock (_Lock)
			{
				if (_Found.Count == 0)
					return null;
				SymbolResult[] found = _Found.ToArray();
				_Found.Clear();
				return found;
			}
		}

		/// <summary>
		/// The keys of all the results found so far, packed as records of three Int32 values (file
		/// id, line, column).
		/// </summary>
		public byte[] a()
		{
			List<byte> keys = new List<byte>();
			lock (_Lock)
			{
				foreach (SymbolResult result in _All)
				{
					keys.AddRange(BitConverter.GetBytes(result.FileId));
					keys.AddRange(BitConverter.GetBytes(result.Line));
					keys.AddRange(BitConverter.GetBytes(result.Column));
				}
			}
			return keys.ToArray();
		}

		/// <summary>
		/// Cancels the search; it stops before the next file or index query.
		/// </summary>
		public void d()
		{
			_Cancelled = true;
		}

		public void Dispose()
		{
			_Cancelled = true;
			_Done.WaitOne();
			_Done.Close();
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}

	/// <summary>
	/// What a search looks for: the symbol's unique id (as EntityInfo.Entity.Id), its scope, name and
	/// signature.
	/// </summary>
	[Serializable]
	public struct SearchOptions
	{
		public string Id;
		public string Scope;
		public string Name;
		public string Signature;
		public bool IsDefinition;
		/// <summary>The cursor kind the engine gives the symbol.</summary>
		public string CursorKind;
		/// <summary>The id used for location searches.</summary>
		public string c;

		/// <summary>
		/// The symbol's qualified name with its signature: ids that name the same declaration share it.
		/// </summary>
		public string GetKey()
		{
			return GetQualifiedName() + Signature;
		}

		public string GetName()
		{
			return EntityInfo.Entity.FormatName(GetQualifiedName(), null);
		}

		private string GetQualifiedName()
		{
			if (string.IsNullOrEmpty(Scope))
				return Name;
			return Scope + "::" + Name;
		}
	}

	/// <summary>
	/// A place the symbol is declared or defined at: a, its flags (4: a definition); b, the file;
	/// d, the byte offset in it.
	/// </summary>
	[Serializable]
	public struct SeedSymbol
	{
		public int a;
		public string b;
		public int d;
	}

	/// <summary>
	/// A symbol a search found: the symbol (as SearchOptions names one) and where (FileName, b the
	/// byte offset, and its key: file id, line and column).
	/// </summary>
	[Serializable]
	public struct SymbolResult
	{
		public string Id;
		public string Scope;
		public string Name;
		public string Signature;
		public bool IsDefinition;
		public string FileName;
		public int b;
		public int FileId;
		public int Line;
		public int Column;

		public SearchOptions ToSearchOptions()
		{
			return new SearchOptions { Id = Id, Scope = Scope, Name = Name, Signature = Signature, IsDefinition = IsDefinition };
		}

		public SeedSymbol ToSeed()
		{
			return new SeedSymbol { a = IsDefinition ? 4 : 0, b = FileName, d = b };
		}
	}

	/// <summary>
	/// The places a symbol is found at (FileTracker.LookupSymbol).
	/// </summary>
	[Serializable]
	public class SymbolLookup
	{
		public SeedSymbol[] Symbols;

		public SeedSymbol[] GetSymbols()
		{
			return Symbols;
		}
	}

	/// <summary>
	/// A code-map node a search starts from: a, the relations to search; b, whether it is found by
	/// its id; c, the id.
	/// </summary>
	[Serializable]
	public struct SourceFile
	{
		public FileIdentifier a;
		public bool b;
		public string c;
	}

	/// <summary>
	/// A diagnostic with the fix-its the engine offers for it: a, the diagnostic; b, its fix-its,
	/// packed.
	/// </summary>
	[Serializable]
	public struct s1
	{
		public t01 a;
		public byte[] b;
	}

	/// <summary>
	/// The declarations (with the comments around each) found under a name.
	/// </summary>
	[Serializable]
	public struct DeclarationInfo
	{
		public string[] Declarations;
		public CommentSource[] Comments;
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
