/*
 * Adapts one project to a C/C++ parsing engine. It holds the project's compiler arguments, file
 * list and open editor buffers, and forwards editor requests (completion, signature help, symbol
 * lookup, diagnostics, stubs, preprocessing) to a SymbolUtilities object reached through
 * _CodeSenseManager. The constructor normalizes the argument overrides and registers
 * CreateManagementData as the factory that builds that object from the project files and any
 * external file lists. Editor text reaches the engine through AddTextBuffer and
 * SnapshotTextBuffers, which also fill _FileContentCache, so GetFileContent and the offset helpers
 * see unsaved edits. Offsets passed to or returned by the engine are treated as UTF-8 byte
 * offsets, and the nested SourceBuffer converts between them and character positions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using GalleRio.CppEngine;

internal partial class SourceFileManager : CodeSenseBackEnd, IDisposable
{
	#region Configuration handling
	/// <summary>
	/// Compiler path handed to CreateBackend when the engine object is built.
	/// </summary>
	string _CompilerExecutableOverride;
	/// <summary>
	/// Default argument lists: CreateManagementData pairs the first with .c files and the second
	/// with other sources. Both are run through CorrectArgumentsFromConfiguration, and
	/// ReplaceArguments or an args= line in an external list can replace them.
	/// </summary>
	string[] _PreprocessorKeywordsOverride, _PreprocessorArgumentsOverride;
	/// <summary>
	/// Per-file argument lists keyed by path. Entries are corrected only when the engine object is
	/// built, while UpdateFileArguments stores lists that it has already corrected.
	/// </summary>
	Dictionary<string, string[]> _AllPerFileArguments;
	readonly CppEngine2 _ManagerConfiguration;
	ManagedInstance<SymbolUtilities> _CodeSenseManager;
	/// <summary>
	/// Project file map. Only entries whose flag is true are added as sources or returned by
	/// GetProjectFileNames, but IsFileManagedInternallyAndOpenBecauseOfThisManagerInstance accepts
	/// any key.
	/// </summary>
	CaseInsensitiveFlagMap _ProjectFiles;
	/// <summary>
	/// Paths named in external file lists. It stays null until CreateManagementData reads a list,
	/// and it keeps those paths from being added a second time with project arguments.
	/// </summary>
	CaseInsensitiveFlagMap _AllPerFileArgumentsFromVCX;
	private readonly string _ProjectFile;
	public readonly Logger.ILogContext ProjectBackendComponent;
	public readonly Logger.ILogContext HeaderDiscoveryComponent;
	public readonly Logger.ILogContext CodeGenerationComponent;
	public readonly Logger.ILogContext PreprocessorComponent;
	private readonly HintFormatter _HintFormatter;
	/// <summary>
	/// Absolute paths of the external file lists, or null when none were given. Relative entries
	/// are resolved against the project file's directory.
	/// </summary>
	private readonly List<string> _ExternalFilesLists;
	public HeaderDiscoveryMode DiscoveryMode;
	/// <summary>
	/// Runs SchedulePreprocessing jobs away from the caller. Dispose disposes it.
	/// </summary>
	private readonly BackgroundWorkQueue _PreprocessingQueue = new BackgroundWorkQueue();
	/// <summary>
	/// Files this instance claims because they were opened through it even though they are not
	/// project files. Only the keys matter, and they are compared without regard to case.
	/// </summary>
	Dictionary<string, bool> _AllOpenManagedFiles = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
	/// <summary>
	/// Editor buffers waiting for SnapshotTextBuffers to read them. Every access locks the
	/// dictionary.
	/// </summary>
	Dictionary<string, IVsTextLines> _OpenFiles = new Dictionary<string, IVsTextLines>(StringComparer.InvariantCultureIgnoreCase);
	/// <summary>
	/// The last text read from each editor buffer. GetFileContent prefers it to the file on disk,
	/// and every access locks the dictionary.
	/// </summary>
	Dictionary<string, string> _FileContentCache = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
	/// <summary>
	/// Filters built for the last settings key. GetRelevantCFLAGSFilters reuses them while the key
	/// stays the same.
	/// </summary>
	CFLAGSFilters _ParsedCFLAGSFilters;
	/// <summary>
	/// Id of the newest preprocessing request. Older queued jobs compare themselves against it and
	/// drop out.
	/// </summary>
	int _ActivePreprocessorJob;
	PerProjectCodeSenseSettings _CodeSenseSettings;
	/// <summary>
	/// Directory prefixes that IsIgnoredPath matches against. Each ends in exactly one backslash.
	/// </summary>
	string[] _IncorrectMonitoringDirectories;

	public CppEngine2 Backend
	{
		get { return _ManagerConfiguration; }
	}
	/// <summary>
	/// Order matters here: the overrides are corrected before CreateManagementData can read them,
	/// and the header discovery setup is queued on _CodeSenseManager only after the wrapper exists.
	/// </summary>
	public SourceFileManager(CppEngine2 manager, string projectFile, string compilerExecutable,
		string[] preprocessorKeywords, string[] preprocessorArguments, CaseInsensitiveFlagMap projectFiles,
		Dictionary<string, string[]> perFileArguments,
		string[] externalFiles,
		PerProjectCodeSenseSettings codeSenseSettings, string[] incorrectMonitoringDirectories)
	{
		// The hint length and comment-line limits are read once, so later changes to these
		// settings do not reach this instance's formatter.
		_HintFormatter = new HintFormatter(manager.Settings.CodeCompletion.MaxHintLineLength, manager.Settings.CodeCompletion.MaxPrecedingCommentLines, manager.Settings.CodeCompletion.MaxFollowingCommentLines, manager.Settings.CodeCompletion.MaxDeclarationLines);
		// Trailing backslashes are trimmed and one is added back. C:\out and C:\out\ both become
		// C:\out\, so a prefix test for it no longer matches C:\output\a.cpp.
		if (incorrectMonitoringDirectories == null)
			_IncorrectMonitoringDirectories = incorrectMonitoringDirectories;
		else
			_IncorrectMonitoringDirectories = incorrectMonitoringDirectories.Select(x => x.TrimEnd('\\') + "\\").ToArray();

		ProjectBackendComponent = manager.logger.CreateContext(Logger.Component.ProjectBackend, null, false);
		HeaderDiscoveryComponent = manager.logger.CreateContext(Logger.Component.HeaderDiscovery, null, false);
		CodeGenerationComponent = manager.logger.CreateContext(Logger.Component.CodeGeneration, null, false);
		PreprocessorComponent = manager.logger.CreateContext(Logger.Component.Preprocessor, null, false);

		_ManagerConfiguration = manager;
		_CodeSenseSettings = codeSenseSettings;
		_CompilerExecutableOverride = compilerExecutable;
		_PreprocessorKeywordsOverride = preprocessorKeywords;
		_PreprocessorArgumentsOverride = preprocessorArguments;

		// Blank entries are skipped. A relative entry such as lists\files.txt next to
		// C:\p\app.vcxproj becomes C:\p\lists\files.txt.
		if (externalFiles != null)
			foreach (var entry in externalFiles)
			{
				if (string.IsNullOrEmpty(entry))
					continue;

				string fixedPath;
				if (Path.IsPathRooted(entry))
					fixedPath = entry;
				else
					fixedPath = Path.Combine(Path.GetDirectoryName(projectFile), entry);

				if (_ExternalFilesLists == null)
					_ExternalFilesLists = new List<string>();

				_ExternalFilesLists.Add(fixedPath);
			}

		// The keyword list is corrected with the C flag set and the argument list with it cleared.
		// That flag picks which default language standard each list receives.
		CorrectArgumentsFromConfiguration(ref _PreprocessorKeywordsOverride, true);
		CorrectArgumentsFromConfiguration(ref _PreprocessorArgumentsOverride, false);

		_AllPerFileArguments = perFileArguments;
		_ProjectFiles = projectFiles;
		_ProjectFile = projectFile;

		// The factory builds the engine object on the engine host by running CreateManagementData.
		// Every later engine call in this class goes through this wrapper's Run or Apply.
		_CodeSenseManager = new ManagedInstance<SymbolUtilities>(manager.engineHost.Manager, () => manager.engineHost.Run(x => CreateManagementData(x), false), true);

		// Missing discovery settings fall back to a new HeaderDiscoverySettings object, and its
		// Mode is copied to DiscoveryMode.
		HeaderDiscoverySettings discoverySettings = codeSenseSettings.DiscoverySettings ?? new HeaderDiscoverySettings();
		DiscoveryMode = discoverySettings.Mode;

		// Header discovery is configured only when the global setting allows it and the project's
		// mode is not the value 2. The project directory comes first in the search list when
		// enabled, followed by any extra directories.
		if (discoverySettings.Mode != (HeaderDiscoveryMode)2 && manager.Settings.Other.EnableHeaderDiscovery)
		{
			List<string> extraDirs = new List<string>();
			if (discoverySettings.SearchInProjectDir)
				extraDirs.Add(Path.GetDirectoryName(projectFile));
			if (discoverySettings.ExtraSearchDirs != null)
				extraDirs.AddRange(discoverySettings.ExtraSearchDirs);

			// The extra include directories, the ignored headers and the ignored directories are
			// pushed to the engine in a single Apply call.
			_CodeSenseManager.Apply(
				(s) => { s.SetExtraIncludeDirectories(true, extraDirs.ToArray(),
					discoverySettings.SearchInSourceDirs,
					discoverySettings.SearchInIncludeSubdirs);
					s.SetIgnoredHeadersAndDirs(true, discoverySettings.IgnoredHeaders, false);
					s.SetIgnoredHeadersAndDirs(false, discoverySettings.IgnoredDirs, false);
				}, false);
		}
	}
	public bool IsTranslationUnitTracked(SourceFile tu)
	{
		return _CodeSenseManager.Run((s) => s.HasTranslationUnit(tu), false);
	}

	/// <summary>
	/// Checks if the file extension belongs to the source files handled by the parser
	/// </summary>
	/// <param name="file">file name to check</param>
	private bool IsClangCppManagedFile(string file)
	{
		return _ManagerConfiguration.IsSourceExtension(Path.GetExtension(file));
	}
	/// <summary>
	/// Builds the engine object. It reads the external lists, creates the backend with the current
	/// overrides, adds flagged project files that no list names, adds the listed files, applies the
	/// indexing configuration and compiles. Each list line has one of four forms:
	/// args=&lt;flags&gt;, &lt;path&gt;, &lt;path&gt;|&lt;flags&gt; or &lt;path&gt;|+&lt;flags&gt;.
	/// In the flags, $(ProjectDir) becomes the list's own directory.
	/// </summary>
	private SymbolUtilities CreateManagementData(MemoryMonitor monitor)
	{
		List<KeyValuePair<string, string[]>> extraSourceFileEntries = null;
		if (_ExternalFilesLists != null)
		{
			extraSourceFileEntries = new List<KeyValuePair<string, string[]>>();
			_AllPerFileArgumentsFromVCX = new CaseInsensitiveFlagMap();
			foreach (string listFile in _ExternalFilesLists)
			{
				foreach (string line in File.ReadAllLines(listFile))
				{
					string dir = Path.GetDirectoryName(listFile);
					// An args= line replaces both default lists with the same tokens. Only |+
					// lines read after it copy the new lists, while CreateBackend below sees
					// whichever args= line came last.
					if (line.StartsWith("args="))
						_PreprocessorKeywordsOverride = _PreprocessorArgumentsOverride = line.Substring(5).Replace("$(ProjectDir)", dir).Split(' ');
					else
					{
						int idx = line.IndexOf('|');
						KeyValuePair<string, string[]> entry;
						// Worked example for a list in C:\p: "a.cpp" gives C:\p\a.cpp with null
						// arguments. "a.cpp|-DX -I$(ProjectDir)\inc" gives [-DX, -IC:\p\inc].
						// "a.c|+-DX" gives the C default list followed by -DX.
						if (idx == -1)
							entry = new KeyValuePair<string, string[]>(Path.Combine(dir, line), null);
						else if (line.Length > idx + 1 && line[idx + 1] == '+')
						{
							string path = Path.Combine(dir, line.Substring(0, idx));
							List<string> args = new List<string>(path.EndsWith(".c", StringComparison.CurrentCultureIgnoreCase) ? _PreprocessorKeywordsOverride : _PreprocessorArgumentsOverride);
							entry = new KeyValuePair<string, string[]>(path, args.Concat(line.Substring(idx + 2).Replace("$(ProjectDir)", dir).Split(' ')).ToArray());
						}
						else
							entry = new KeyValuePair<string, string[]>(Path.Combine(dir, line.Substring(0, idx)), line.Substring(idx + 1).Replace("$(ProjectDir)", dir).Split(' '));

						// Tokens from a list are not run through
						// CorrectArgumentsFromConfiguration. Only the copied default part of a |+
						// entry has been corrected.
						extraSourceFileEntries.Add(entry);
						_AllPerFileArgumentsFromVCX[entry.Key] = true;
					}
				}
			}
		}

		// The overrides read here already include any args= replacement made above. The backend
		// also receives the project file's base name, such as app for C:\p\app.vcxproj.
		SymbolUtilities ret = monitor.CreateBackend(_CompilerExecutableOverride, _PreprocessorKeywordsOverride, _PreprocessorArgumentsOverride, Path.GetFileNameWithoutExtension(_ProjectFile), _ManagerConfiguration.UseWorkerThread);
		if (_ProjectFiles != null)
		{
			foreach (var file in _ProjectFiles)
			{
				// Entries with a false flag are skipped, and so are paths an external list already
				// supplies, so list arguments win over project arguments for the same path.
				if (!file.Value)
					continue;
				if (extraSourceFileEntries != null && _AllPerFileArgumentsFromVCX != null && _AllPerFileArgumentsFromVCX.ContainsKey(file.Key))
					continue;

				string[] args = null;
				if (_AllPerFileArguments != null)
					_AllPerFileArguments.TryGetValue(file.Key, out args);
				// Per-file lists are corrected as the engine object is built, with the C standard
				// chosen when the path ends in .c. Files without an entry get null arguments.
				if (args != null)
					CorrectArgumentsFromConfiguration(ref args, file.Key.EndsWith(".c", StringComparison.CurrentCultureIgnoreCase));
				// Only paths with a source extension reach the engine.
				if (IsClangCppManagedFile(file.Key))
					ret.AddSourceFile(file.Key, args);
			}
		}

		if (extraSourceFileEntries != null)
		{
			ProjectBackendComponent.InfoFormat("Adding {0} external source files from {1} external files", new object[] { extraSourceFileEntries.Count, _ExternalFilesLists == null ? 0 : _ExternalFilesLists.Count });

			foreach (var extrafile in extraSourceFileEntries)
			{
				ret.AddSourceFile(extrafile.Key, extrafile.Value);
			}
		}
		// Indexing settings are applied after every file has been added and before Compile runs.
		AssignPerFileArguments(ret);
		ret.Compile();
		return ret;
	}
	public void RetryHeaderDiscovery()
	{
		try
		{
			_ManagerConfiguration.engineHost.Apply(x => x.RestartDiscovery(), false);
		}
		catch (Exception exc)
		{
			HeaderDiscoveryComponent.LogException(exc, "while trying to retry header discovery");
		}
	}
	/// <summary>
	/// Discovery is cancelled on the engine host in every case. With cancelHeaderSearch, the extra
	/// include directories set by the constructor are also cleared. Failures are logged, not
	/// thrown.
	/// </summary>
	public void CancelHeaderDiscovery(bool cancelHeaderSearch)
	{
		try
		{
			_ManagerConfiguration.engineHost.Apply(x => x.CancelDiscovery(), false);
			if (cancelHeaderSearch)
			{
				_CodeSenseManager.Apply(x => x.SetExtraIncludeDirectories(false, null, false, false), false);
			}
		}
		catch (Exception exc)
		{
			HeaderDiscoveryComponent.LogException(exc, "while trying to cancel header search");
		}
	}
	/// <summary>
	/// The arguments reach the engine unchanged. Run expects a result, so the lambda returns a
	/// dummy 0.
	/// </summary>
	public void UpdateIgnoredHeaders(bool flush, string[] headers, bool mergeWithOptionPageHeaders)
	{
		try
		{
			_CodeSenseManager.Run(
				(x) => { x.SetIgnoredHeadersAndDirs(flush, headers, mergeWithOptionPageHeaders); return 0; }, false);
		}
		catch (Exception exc)
		{
			HeaderDiscoveryComponent.LogException(exc, "while trying to update ignored header list");
		}
	}
	public void AddHeaderDiscoveryDirectory(string dir, bool recursive)
	{
		try
		{
			_CodeSenseManager.Run(delegate (SymbolUtilities s) { s.AddIncludeDirectories(dir, recursive); return 0; }, false);
		}
		catch (Exception exc)
		{
			HeaderDiscoveryComponent.LogException(exc, "while trying to add a new header discovery directory");
		}
	}
	/// <summary>
	/// Tells the engine that the unit's state for path changed, passing true where
	/// OnSourceFileClosed passes false.
	/// </summary>
	public void ReportTranslationUnitChange(SourceFile tu, string path)
	{
		try
		{
			_CodeSenseManager.Run(delegate (SymbolUtilities csmd) { csmd.UpdateFileState(tu, path, true); return 0; }, false);
		}
		catch (Exception exc)
		{
			ProjectBackendComponent.LogException(exc, "while trying to report TU change");
		}

	}
	/// <summary>
	/// Copies the indexing settings into the shared ParserConfiguration.Current object and hands it
	/// to the engine. Precompiled headers are switched on whatever the settings say.
	/// </summary>
	private void AssignPerFileArguments(SymbolUtilities csmd)
	{
		ParserConfiguration config = ParserConfiguration.Current;
		config.PrecompiledHeaders.MaxPerFile = _ManagerConfiguration.Settings.Indexing.PrecompiledHeaders.MaxPrecompiledHeadersPerFile;
		config.PrecompiledHeaders.RefThreshold = _ManagerConfiguration.Settings.Indexing.PrecompiledHeaders.PrecompiledHeaderRefThreshold;
		config.PrecompiledHeaders.PreambleThresholdInSeconds = _ManagerConfiguration.Settings.Indexing.PrecompiledHeaders.PreambleThresholdInSeconds;
		config.PrecompiledHeaders.Mode = PrecompiledHeaderMode.Enabled;
		config.GlobalCache.EnableMultithreadedParsing = _ManagerConfiguration.Settings.Indexing.GlobalCache.EnableMultithreadedParsing;
		config.GlobalCache.MinValidFileFractionPerChunk = _ManagerConfiguration.Settings.Indexing.GlobalCache.MinValidFileFractionPerChunk;
		config.GlobalCache.MinCoverageForFirstChunk = _ManagerConfiguration.Settings.Indexing.GlobalCache.MinCoverageForFirstChunk;
		config.GlobalCache.MinFilesInLinkedChunk = _ManagerConfiguration.Settings.Indexing.GlobalCache.MinFilesInLinkedChunk;
		config.GlobalCache.DefinitionLinkerMemorySoftLimitMB = _ManagerConfiguration.Settings.Indexing.GlobalCache.DefinitionLinkerMemorySoftLimitMB;
		config.GlobalCache.MaxParseThreads = _ManagerConfiguration.Settings.Indexing.GlobalCache.MaxParseThreads;

		// Each index flag is either set or cleared to match its setting, so a later call from
		// UpdateCodeSenseSettings can also turn features off.
		if (_ManagerConfiguration.Settings.Indexing.GlobalCache.IndexSymbolDefinitions)
			config.IndexFlags |= FileIdentifier.IndexDefinitions;
		else
			config.IndexFlags &= ~FileIdentifier.IndexDefinitions;

		if (_ManagerConfiguration.Settings.Indexing.GlobalCache.IndexSymbolReferences)
			config.IndexFlags |= FileIdentifier.IndexReferences;
		else
			config.IndexFlags &= ~FileIdentifier.IndexReferences;

		if (_ManagerConfiguration.Settings.Indexing.GlobalCache.IndexMacroReferences)
			config.IndexFlags |= FileIdentifier.IndexMacros;
		else
			config.IndexFlags &= ~FileIdentifier.IndexMacros;

		if (_ManagerConfiguration.Settings.Indexing.GlobalCache.IndexInheritanceTree)
			config.IndexFlags |= FileIdentifier.CreateHierarchyTree;
		else
			config.IndexFlags &= ~FileIdentifier.CreateHierarchyTree;

		if (_ManagerConfiguration.Settings.Indexing.GlobalCache.IndexOverrideTree)
			config.IndexFlags |= FileIdentifier.CreateOverrideTree;
		else
			config.IndexFlags &= ~FileIdentifier.CreateOverrideTree;

		if (_ManagerConfiguration.Settings.Indexing.GlobalCache.IndexDataUses)
			config.IndexFlags |= FileIdentifier.IndexDataUses;
		else
			config.IndexFlags &= ~FileIdentifier.IndexDataUses;

		if (_ManagerConfiguration.Settings.Indexing.GlobalCache.IndexCallTree)
			config.IndexFlags |= FileIdentifier.CreateCallsTree;
		else
			config.IndexFlags &= ~FileIdentifier.CreateCallsTree;

		// This value is read from _CodeSenseSettings, so UpdateCodeSenseSettings has to store the
		// new settings before calling this method.
		config.HideErrorsInSystemHeaders = _CodeSenseSettings.HideErrorsInSystemHeaders;
		csmd.ApplyConfiguration(config, _ManagerConfiguration.Settings.Indexing.Other.EnableHeaderFileOptimization, _ManagerConfiguration.Settings.Other.DiagnoseTULookup);
	}
	/// <summary>
	/// Corrects and stores the new defaults inside the engine call and reports them to the engine.
	/// Only after Run returns is a reparse of this project's open files posted to the UI thread.
	/// </summary>
	public void ReplaceArguments(string[] ppKeywords, string[] ppArguments)
	{
		_CodeSenseManager.Run(
			(x) =>
			{
				CorrectArgumentsFromConfiguration(ref ppKeywords, true);
				CorrectArgumentsFromConfiguration(ref ppArguments, false);
				_PreprocessorKeywordsOverride = ppKeywords;
				_PreprocessorArgumentsOverride = ppArguments;
				x.ReportNewArguments(ppKeywords, ppArguments);
				return 0;
			}, false);

		_ManagerConfiguration.PostToUiThread(PerformBackgroundReparse);
	}
	/// <summary>
	/// Reparses every open document this instance claims and logs each path. Any failure is logged
	/// with the project file name.
	/// </summary>
	void PerformBackgroundReparse()
	{
		try
		{
			_ManagerConfiguration.HostServices.ApplyToMatchingFiles(IsFileManagedInternallyAndOpenBecauseOfThisManagerInstance, (x) => ProjectBackendComponent.InfoFormat("Reparsing {0} due to updated flags", new object[] { x }));
		}
		catch (Exception exc)
		{
			ProjectBackendComponent.LogException(exc, "while trying to handle project flag changes for " + _ProjectFile);
		}
	}
	public string[] GetProjectFileNames()
	{
		return _ProjectFiles.Where(x => x.Value).Select(x => x.Key).ToArray();
	}
	/// <summary>
	/// A null path returns at once. The path is made absolute so it matches the dictionary and
	/// engine keys, and the arguments are corrected for C or C++ by extension. The list is stored
	/// here even when the engine reports the file as unknown, and matching open documents are
	/// reparsed afterwards.
	/// </summary>
	public void UpdateFileArguments(string path, string[] args)
	{
		try
		{
			if (path == null)
				return;
			path = Path.GetFullPath(path);
			CorrectArgumentsFromConfiguration(ref args, path.EndsWith(".c", StringComparison.CurrentCultureIgnoreCase));

			_AllPerFileArguments[path] = args;
			if (!_CodeSenseManager.Run((x) => x.UpdateFileArguments(path, args), false))
				ProjectBackendComponent.WarningFormat("Cannot update arguments for {0}: file not in project", new object[] { path });

			_ManagerConfiguration.HostServices.ApplyToMatchingFiles(
				(x) => StringComparer.InvariantCultureIgnoreCase.Compare(x, path) == 0,
				(x) => ProjectBackendComponent.InfoFormat("Reparsing {0} due to updated flags", new object[] { x }));
		}
		catch (Exception exc)
		{
			ProjectBackendComponent.LogException(exc, null);
		}
	}

	/// <summary>
	/// The path is added only when the caller flags it as a header and its extension is also a
	/// managed source extension; other attachments change nothing.
	/// </summary>
	public void OnFileAttached(string path, bool isHeaderFile)
	{
		try
		{
			if (isHeaderFile && IsClangCppManagedFile(path))
				_CodeSenseManager.Run((x) => { x.AddSourceFile(path, null); return 0; }, false);
		}
		catch (Exception exc)
		{
			ProjectBackendComponent.LogException(exc, "while trying to attach a new file to a project");
		}
	}
	public void OnFileRemoved(string path)
	{
		try
		{
			_CodeSenseManager.Run((x) => { x.RemoveFile(path); return 0; }, false);
		}
		catch (Exception exc)
		{
			ProjectBackendComponent.LogException(exc, "while trying to remove a file from a project");
		}
	}
	#endregion


	/// <summary>
	/// Marks the listed files as opened through this instance, then moves every matching open
	/// document from the C++ language service to CppEngine2's. Dispose moves them back using the
	/// same predicate.
	/// </summary>
	public void HookOpenFiles(List<string> files)
	{
		try
		{
			if (files != null)
				foreach (var f in files)
					_AllOpenManagedFiles[f] = true;

			_ManagerConfiguration.HostServices.ReassignLanguageService(CppEngine2.CppLanguageGuid, typeof(CppEngine2).GUID,
				IsFileManagedInternallyAndOpenBecauseOfThisManagerInstance,
				(x) => ProjectBackendComponent.InfoFormat("Replacing VC++ language service for {0}", new object[] { x }));
		}
		catch (Exception exc)
		{
			ProjectBackendComponent.LogException(exc, "while trying to hook previously open files belonging to " + _ProjectFile);
		}
	}
	/// <summary>
	/// True for any key in the project map whatever its flag, for any path named in an external
	/// list, and for any file opened through this instance.
	/// </summary>
	private bool IsFileManagedInternallyAndOpenBecauseOfThisManagerInstance(string s)
	{
		if (!_ProjectFiles.ContainsKey(s))
			if (_AllPerFileArgumentsFromVCX == null || !_AllPerFileArgumentsFromVCX.ContainsKey(s))
				return _AllOpenManagedFiles.ContainsKey(s);
		return true;
	}
	/// <summary>
	/// The language service is restored first, while the predicate can still see the file sets;
	/// then the engine object is released and the preprocessing queue is stopped. Afterwards only
	/// RemoveTextBuffer, OnSourceFileChanged and CheckSourceErrors test for the released wrapper.
	/// </summary>
	public void Dispose()
	{
		try
		{
			_ManagerConfiguration.HostServices.ReassignLanguageService(typeof(CppEngine2).GUID, CppEngine2.CppLanguageGuid,
				IsFileManagedInternallyAndOpenBecauseOfThisManagerInstance,
				(x) => ProjectBackendComponent.InfoFormat("Restoring VC++ language service for {0}", new object[] { x }));
		}
		catch (Exception exc)
		{
			ProjectBackendComponent.LogException(exc, "while trying to unhook open files belonging to " + _ProjectFile);
		}
		if (_CodeSenseManager != null)
			_CodeSenseManager.TryRelease();
		_CodeSenseManager = null;
		_PreprocessingQueue.Dispose();
	}
	/// <summary>
	/// Nothing happens unless isInProject is true. In that case a path with a managed source
	/// extension is added and any other path is removed from the engine.
	/// </summary>
	public void NotifyFileChanged(string path, bool isInProject)
	{
		if (isInProject)
			_CodeSenseManager.Run(x =>
			{
				if (isInProject && IsClangCppManagedFile(path))
					x.AddSourceFile(path, null);
				else
					x.RemoveFile(path);
				return 0;
			}, false);
	}
	/// <summary>
	/// Asks the engine for a unit for file, passing createIfMissing inverted and the unit of the
	/// active ParseContext (or a default SourceFile) as a hint. Files outside the project are
	/// recorded as opened through this instance even when the lookup fails, and a failed lookup
	/// returns null.
	/// </summary>
	public ITextViewFilter GetTranslationUnit(string file, bool createIfMissing)
	{
		TranslationUnitRequest request = null;
		try
		{
			ParseContext context = Backend.HostServices.GetActiveCodeMap() as ParseContext;
			request = _CodeSenseManager.Run(x => x.RequestTranslationUnit(file, true, !createIfMissing, false, context?.Unit ?? default(SourceFile), true), false);
		}
		catch (Exception exc)
		{
			ProjectBackendComponent.LogException(exc, "while trying to lookup a TU for " + file);
		}
		if (!_ProjectFiles.ContainsKey(file))
			_AllOpenManagedFiles[file] = true;
		if (request == null)
			return null;
		return new ParseContext(_ManagerConfiguration, _ProjectFile, this, file, request);
	}
	/// <summary>
	/// Requests the unit and waits with a bound of 100 inside the engine call. If no valid unit
	/// came back and the request is still running, ParseWaitNotifier is told and the wait is
	/// repeated once. The result can still be an invalid SourceFile, and isDirty carries the flag
	/// from the last wait.
	/// </summary>
	public SourceFile ResolveUnit(string file, bool interactive, SourceFile lastTu, out bool isDirty)
	{
		SourceFile rs = default(SourceFile);
		bool dirty = false;
		TranslationUnitRequest request = _CodeSenseManager.Run(delegate (SymbolUtilities x)
		{
			TranslationUnitRequest r = x.RequestTranslationUnit(file, true, !interactive, false, lastTu, true);
			r.TryGetResult(100, out rs, out dirty);
			return r;
		}, false);
		if (!rs.IsValid() && request.IsInProgress())
		{
			ParseWaitNotifier.Notify(file, request);
			request.TryGetResult(100, out rs, out dirty);
		}
		isDirty = dirty;
		return rs;
	}
	public SourceFile GetCachedUnit(string file)
	{
		return _CodeSenseManager.Run((x) => x.FindTranslationUnit(file), false);
	}

	/// <summary>
	/// The three booleans become engine flags. With details, the text is a patched copy of the file
	/// and line and offset are moved into it; otherwise altCodeContext is used as given. The
	/// returned set keeps the text and position only in the details case, and FormatCompletionItem
	/// later uses them in place of the caller's position.
	/// </summary>
	internal CompletionSet GetCompletionData(SourceFile tu, string file, int derivedLine, int derivedOffset, bool allowBroken, bool ignoreCache, bool retrieveForDefinitionAtPoint, CompletionRequest details, string altCodeContext = null)
	{
		CompletionFlags flags = CompletionFlags.Default;
		if (allowBroken)
			flags |= CompletionFlags.AllowBroken;
		if (ignoreCache)
			flags |= CompletionFlags.IgnoreCache;
		if (retrieveForDefinitionAtPoint)
			flags |= CompletionFlags.RetrieveForDefinition;

		string text = null;
		int baseLine = 0;
		int baseColumn = 0;
		if (details != null)
		{
			text = PatchFutureHintSource(file, ref derivedLine, ref derivedOffset, details, out baseLine, out baseColumn);
		}
		else if (altCodeContext != null)
			text = altCodeContext;

		// The engine gets the flags as an int and the override text, which is null when neither
		// details nor altCodeContext was supplied.
		RawCompletionList completions = _CodeSenseManager.Run((x) => x.ExecuteCompletion(tu, file, derivedLine, derivedOffset, (int)flags, text), false);
		if (completions == null)
			return null;
		if (details == null || text == null)
			return new CompletionSet(completions, flags, null, -1, -1);
		return new CompletionSet(completions, flags, text, derivedLine, derivedOffset);
	}
	private string PatchFutureHintSource(string file, ref int derivedLine, ref int derivedOffset, CompletionRequest details, out int baseLine, out int baseColumn)
	{
		SourceBuffer contents = GetFileContent(file);
		int originalOffset = derivedOffset;
		if (details.Position.IsValid)
		{
			baseLine = details.Position.Line;
			baseColumn = details.Position.Column;
		}
		else
		{
			baseLine = details.Offset;
			baseColumn = 0;
		}
		// GetLineStart returns the text length for a line past the end, so only a column reaching
		// beyond the text raises this exception.
		int end = contents.GetLineStart(baseLine) + baseColumn;
		if (end > contents.Text.Length)
			throw new Exception("Invalid immediate completion location");
		string rs = contents.Text.Substring(0, end) + details.Text + "\r\n\r\n\r\n";
		derivedLine = baseLine;
		derivedOffset = baseColumn + Math.Min(originalOffset, details.Text.Length);
		return rs;
	}
	public ArgumentHintInfo GetSignatureHelp(SourceFile tu, string file, int line, int column, CompletionRequest details)
	{
		bool resolveTemplates = _ManagerConfiguration.Settings.ArgumentHints.ResolveTemplateTypes;
		bool qualifyTypedefs = _ManagerConfiguration.Settings.ArgumentHints.QualifyTypedefs;
		string text = null;
		int baseLine = 0;
		int baseColumn = 0;
		if (details != null)
			text = PatchFutureHintSource(file, ref line, ref column, details, out baseLine, out baseColumn);

		ArgumentHintInfo rs = _CodeSenseManager.Run((x) => x.GetArgumentHints(tu, file, line, column, resolveTemplates, qualifyTypedefs, text), false);
		// With patched text, the hint range is rebased on baseLine. A zero line is left alone, and
		// a column is shifted only when its rebased line is 1. Example: StartLine 12 and
		// StartColumn 9, with baseLine 11 and baseColumn 4, become 1 and 5.
		if (text != null)
		{
			if (rs.StartLine != 0)
			{
				rs.StartLine -= baseLine;
				if (rs.StartLine == 1)
					rs.StartColumn -= baseColumn;
			}
			if (rs.EndLine != 0)
			{
				rs.EndLine -= baseLine;
				if (rs.EndLine == 1)
					rs.EndColumn -= baseColumn;
			}
		}
		return rs;
	}
	/// <summary>
	/// A preprocessor token adds macros to the scan, and any other token that is not an identifier
	/// drops the prefix. Each engine match is paired with the overloads the tracker finds for it.
	/// Returns null when nothing matches.
	/// </summary>
	public SymbolEntry[] GetSymbolInfos(SourceFile tu, string file, SearchContext context, TextPoint position, CompletionMode.TokenKind kind, string prefix, bool includeAll, ScanMode mode, ScanOptions options)
	{
		if (kind == CompletionMode.TokenKind.Preprocessor)
			mode |= ScanMode.IncludeMacros;
		else if (kind != CompletionMode.TokenKind.Identifier)
			prefix = null;

		return _CodeSenseManager.Run<SymbolEntry[]>(delegate (SymbolUtilities x)
		{
			// Two offsets are passed to the engine: one from the context's change tracker and one
			// computed from the current file content.
			int offset = context.Owner.GetOffsetOf(position, TextChangeTracker.MatchMode.Any);
			int fileOffset = GetFileContent(file)?.GetOffset(position) ?? offset;
			MethodSignature[] signatures = x.FindSymbols(tu, file, offset, prefix, (int)mode, context.GetTracker(), fileOffset);
			if (signatures == null || signatures.Length < 1)
				return null;

			SymbolEntry[] rs = new SymbolEntry[signatures.Length];
			for (int i = 0; i < signatures.Length; i++)
			{
				SymbolUtilities.SymbolLookup lookup = context.GetTracker().LookupSymbol(signatures[i], file, includeAll, (int)options);
				rs[i] = new SymbolEntry { Info = signatures[i] };
				if (lookup != null)
					rs[i].Overloads = lookup.GetSymbols();
			}
			return rs;
		}, false);
	}

	/// <summary>
	/// Joins formatted completion entries for the name in entryValue, one per line. With
	/// declarations, an entry is kept when its text equals a declaration's simple name, and that
	/// declaration's full text is shown. Without declarations, only entries whose text equals
	/// entryValue are kept. Returns null when completion yields nothing and an empty string when no
	/// entry matches.
	/// </summary>
	public string GetFunctionOverloadText(SourceFile tu, string file, SearchContext context, TextPoint position, CompletionMode.TokenKind kind, string entryValue)
	{
		SymbolEntry[] decls = GetSymbolInfos(tu, file, context, position, kind, entryValue, true, ScanMode.None, ScanOptions.None);

		CompletionSet completions = GetCompletionData(tu, file, position.Line, position.Column, false, false, true, null, null);
		if (completions == null || completions.GetCount() == 0)
			return null;

		Dictionary<string, int> declMap = new Dictionary<string, int>();
		if (decls != null)
		{
			for (int i = 0; i < decls.Length; i++)
			{
				string s = decls[i].DisplayName;
				if (string.IsNullOrEmpty(s))
					continue;

				// The simple name drops a trailing argument list, then trailing template
				// arguments, then any qualifier. ns::Vec<T>::push(int) becomes ns::Vec<T>::push
				// and then push, and ns::Vec<T> becomes ns::Vec and then Vec.
				string simpleName = null;
				//erase the argument list
				if (s.EndsWith(")"))
				{
					int nestedLevel = 0;
					for (int j = s.Length - 2; j >= 0; j--)
					{
						if (s[j] == ')')
							nestedLevel++;
						else if (s[j] == '(')
						{
							if (--nestedLevel <= 0)
							{
								s = s.Substring(0, j);
								break;
							}
						}
					}
				}
				if (s.EndsWith(">"))
				{
					int nestedLevel = 0;
					for (int j = s.Length - 2; j >= 0; j--)
					{
						if (s[j] == '>')
							nestedLevel++;
						else if (s[j] == '<')
						{
							if (--nestedLevel <= 0)
							{
								s = s.Substring(0, j);
								break;
							}
						}
					}
				}

				int idx = s.LastIndexOf("::");
				if (idx == -1)
					simpleName = s;
				else
					simpleName = s.Substring(idx + 2);

				// When two declarations share a simple name, the later index replaces the earlier
				// one.
				declMap[simpleName] = i;
			}
		}

		StringBuilder rs = new StringBuilder();
		int entryCount = completions.GetCount();
		for (int i = 0; i < entryCount; i++)
		{
			string longDeclaration = null;
			if (decls == null || decls.Length == 0)
			{
				// A length mismatch rejects an entry before its text is fetched and compared.
				if (completions.Entries[i].NameLength != entryValue.Length)
					continue;

				if (completions.GetEntryText(i) != entryValue)
					continue;
			}
			else
			{
				int idx;
				if (!declMap.TryGetValue(completions.GetEntryText(i), out idx))
					continue; //No declaration
				longDeclaration = decls[idx].Info.Declaration;
			}

			CompletionEntryDetails entryDetails;
			// Kept entries use the non-compact layout with the declaration, if any. Entries that
			// format to null are left out.
			string line = FormatCompletionItem(file, position.Line, position.Column, false, completions, i, false, out entryDetails, longDeclaration, false);
			if (line != null)
			{
				if (rs.Length > 0)
					rs.AppendLine();
				rs.Append(line);
			}
		}

		return rs.ToString();
	}

	/// <summary>
	/// Drops the pending buffer and its cached text, then tells the engine to discard the parsed
	/// structure. The null-conditional call lets this run after Dispose.
	/// </summary>
	internal void RemoveTextBuffer(string path)
	{
		lock (_OpenFiles)
		{
			_OpenFiles.Remove(path);
		}
		lock (_FileContentCache)
		{
			_FileContentCache.Remove(path);
		}
		_CodeSenseManager?.Run(x => { x.DiscardParsedStructure(path); return 0; }, false);
	}
	/// <summary>
	/// Only registers the buffer; its text is read at the next SnapshotTextBuffers.
	/// </summary>
	internal void AddTextBuffer(string path, IVsTextLines tl)
	{
		lock (_OpenFiles)
		{
			_OpenFiles[path] = tl;
		}
	}
	/// <summary>
	/// Takes and clears the pending buffers under the lock and reads each buffer's full text
	/// outside it. Non-empty texts are stored in _FileContentCache and pushed to the engine in a
	/// single call. A buffer that cannot be read or is empty is dropped without touching the cache,
	/// so GetFileContent keeps the earlier text or reads the disk.
	/// </summary>
	internal void SnapshotTextBuffers()
	{
		List<KeyValuePair<string, IVsTextLines>> buffers;
		lock (_OpenFiles)
		{
			buffers = new List<KeyValuePair<string, IVsTextLines>>(_OpenFiles);
			_OpenFiles.Clear();
		}

		List<KeyValuePair<string, string>> contents = new List<KeyValuePair<string, string>>();
		foreach (var kv in buffers)
		{
			string str = null;
			int lines, lineLength;
			if (ErrorHandler.Succeeded(kv.Value.GetLineCount(out lines)) && ErrorHandler.Succeeded(kv.Value.GetLengthOfLine(lines - 1, out lineLength)))
			{
				if (!ErrorHandler.Succeeded(kv.Value.GetLineText(0, 0, lines - 1, lineLength, out str)))
					str = null;
			}
			if (!string.IsNullOrEmpty(str))
				contents.Add(new KeyValuePair<string, string>(kv.Key, str));
		}

		if (contents.Count != 0)
		{
			lock (_FileContentCache)
			{
				foreach (var kv in contents)
					_FileContentCache[kv.Key] = kv.Value;
			}

			_CodeSenseManager.Run(delegate (SymbolUtilities s)
			{
				foreach (var kv in contents)
					s.StoreFileContents(kv.Key, kv.Value);
				return 0;
			}, false);
		}
	}
	/// <summary>
	/// When the set was built from patched text, its own line and column replace the ones passed
	/// in. A declaration forces priority 0 and is sent to the engine for formatting. _HintFormatter
	/// then turns the engine details into the displayed line.
	/// </summary>
	internal string FormatCompletionItem(string file, int line, int column, bool allowBroken, CompletionSet completions, int index, bool compact, out CompletionEntryDetails details, string declaration = null, bool reserved = false)
	{
		CompletionFlags flags = CompletionFlags.Default | CompletionFlags.FormatEntry;
		if (allowBroken)
			flags |= CompletionFlags.AllowBroken;

		string text = completions.GetEntryText(index);
		CompletionItemKind kind = completions.Entries[index].Kind;
		int priority = completions.Entries[index].Priority;
		if (completions.Text != null)
		{
			line = completions.Line;
			column = completions.Column;
		}
		if (declaration != null)
			priority = 0;

		details = _CodeSenseManager.Run((x) => x.FormatCompletionEntry(completions.RawData, file, line, column, (int)flags, text, (int)kind, completions.Text, declaration), false);
		return _HintFormatter.Format(details, priority, compact);
	}
	/// <summary>
	/// IncludeDeclarations is added to the default flags before the engine call.
	/// </summary>
	public SymbolUtilities.DeclarationInfo GetDeclarationInfo(SourceFile tu, string file, int line, int column, string prefix, string text)
	{
		CompletionFlags flags = CompletionFlags.Default | CompletionFlags.IncludeDeclarations;
		return _CodeSenseManager.Run((x) => x.GetDeclarationInfo(tu, file, line, column, (int)flags, prefix, text), false);
	}
	internal string[] GetFileArguments(SourceFile tu)
	{
		return _CodeSenseManager.Run((x) => x.GetFileArguments(tu), false);
	}
	public SourceFile RemoveUnit(string file)
	{
		return _CodeSenseManager.Run((x) => x.RemoveTranslationUnit(file, default(SourceFile)), false);
	}
	/// <summary>
	/// Removes the file from the pending buffers, the open-file set and the content cache, then
	/// marks its unit closed in the engine. Errors are logged.
	/// </summary>
	internal void OnSourceFileClosed(SourceFile tu, string path)
	{
		try
		{
			ProjectBackendComponent.Info2("Closed source file: " + path);
			lock (_OpenFiles)
			{
				_OpenFiles.Remove(path);
			}
			_AllOpenManagedFiles.Remove(path);
			RemoveTextBuffer(path);
			_CodeSenseManager.Run((x) => { x.UpdateFileState(tu, path, false); return 0; }, false);
		}
		catch (Exception exc)
		{
			ProjectBackendComponent.LogException(exc, "while trying to handle source file close event");
		}
	}
	/// <summary>
	/// Returns quietly once Dispose has released the engine wrapper.
	/// </summary>
	public void OnSourceFileChanged(SourceFile tu, string path)
	{
		if (_CodeSenseManager == null)
			return;
		_CodeSenseManager.Run((x) => { x.OnFileOpened(tu, path); return 0; }, false);
	}
	/// <summary>
	/// Snapshotting first lets the engine see the unsaved text of every registered buffer before
	/// the unit is activated.
	/// </summary>
	internal void OnActiveDocumentChanged(string path, SourceFile tu)
	{
		try
		{
			ProjectBackendComponent.Info2("Active document changed to " + path);
			SnapshotTextBuffers();
			_CodeSenseManager.Run((x) => { x.ActivateTranslationUnit(tu); return 0; }, false);
		}
		catch (Exception exc)
		{
			ProjectBackendComponent.LogException(exc, "while trying to handle source file activation event");
		}
	}
	/// <summary>
	/// Parses the file, exports its diagnostics and wraps them, together with the tracker, in a
	/// SearchContext. Returns null after Dispose, when parsing yields no tracker, or on any
	/// exception. The tracker is disposed here on every path except success, where the
	/// SearchContext takes it over.
	/// </summary>
	internal SearchContext CheckSourceErrors(SourceFile tu, string path, RdbKind kind, SourceBuffer fileContents)
	{
		bool outlineBrackets = _ManagerConfiguration.Settings.BracketHighlight.OutlineCurlyBrackets;
		if (_CodeSenseManager == null)
			return null;

		FileTracker tracker = null;
		try
		{
			tracker = _CodeSenseManager.Run((x) => x.ParseFile(tu, path, true, kind), false);
			if (tracker == null)
				return null;

			FileTracker.Diagnostics diagnostics;
			using (ProjectBackendComponent.BeginOperation("Exporting parse results", new object[0]))
			{
				diagnostics = _CodeSenseManager.Run((x) => tracker.GetDiagnostics(), false);
			}
			ProjectBackendComponent.InfoFormat("Checked {0}: {1} error records", new object[] { path, diagnostics.Errors == null ? 0 : diagnostics.Errors.Length });

			DiagnosticsFile file = new DiagnosticsFile(this, path, fileContents, diagnostics, outlineBrackets, ProjectBackendComponent);
			SearchContext rs = new SearchContext(this, file, tracker);
			// Clearing the local hands the tracker to rs, so the finally block does not dispose
			// it.
			tracker = null;
			return rs;
		}
		catch (Exception exc)
		{
			ProjectBackendComponent.LogException(exc, "while trying to parse " + path);
			return null;
		}
		finally
		{
			// Errors thrown while disposing are swallowed so they cannot replace the return value
			// or the exception already logged.
			try
			{
				if (tracker != null)
					tracker.Dispose();
			}
			catch
			{
			}
		}
	}
	/// <summary>
	/// The cache key joins three settings with '$', as in A$B$C. Any change to one of them yields a
	/// new key and a fresh call to GetCFLAGSFilters.
	/// </summary>
	private CFLAGSFilters GetRelevantCFLAGSFilters()
	{
		CFLAGSFilters filters = _ParsedCFLAGSFilters;
		string key = _ManagerConfiguration.Settings.ErrorReporting.RelevantCFLAGS + "$" + _ManagerConfiguration.Settings.ErrorReporting.RelevantCFLAGSWithArg + "$" + _ManagerConfiguration.Settings.ErrorReporting.RelevantCFLAGPrefixes;
		if (filters != null && filters.CacheHint == key)
			return filters;
		return _ParsedCFLAGSFilters = _ManagerConfiguration.GetCFLAGSFilters(key);
	}
	/// <summary>
	/// Rewrites an argument list for the engine. The filters drop unwanted flags, -std=c++14 and
	/// -std=gnu++14 are renamed, and defaults are appended for whatever is missing: -nostdinc, an
	/// error limit, -fno-ms-compatibility, -Wno-deprecated-register, a language standard and -Wno-
	/// for ignored warning groups. A null list stays null.
	/// </summary>
	private void CorrectArgumentsFromConfiguration(ref string[] args, bool isCFile)
	{
		if (args == null)
			return;

		int stdIndex = -1;
		bool hasNoStdInc = false;
		bool hasErrorLimit = false;
		bool hasDeprecatedRegister = false;
		bool hasMsCompatibility = false;
		Dictionary<string, bool> warnings = new Dictionary<string, bool>();
		List<string> result = new List<string>();
		CFLAGSFilters filters = GetRelevantCFLAGSFilters();
		result.Capacity = args.Length + 16;

		// This renaming writes into the caller's array before anything is copied.
		for (int i = 0; i < args.Length; i++)
		{
			if (args[i] == "-std=c++14")
				args[i] = "-std=c++1y";
			else if (args[i] == "-std=gnu++14")
				args[i] = "-std=gnu++1y";
		}

		for (int i = 0; i < args.Length; i++)
		{
			string arg = args[i];
			bool hasArgument;
			// A flag the filters reject is dropped on its own. The element after it is then
			// examined as a flag in its own right.
			if (arg == null || filters.ShouldSkipFlag(arg, out hasArgument))
				continue;

			// Only the position in result of the last -std= flag is kept. Both deprecated-register
			// spellings are caught before the general -W cases, so they never enter the warnings
			// map.
			if (arg.StartsWith("-std="))
				stdIndex = result.Count;
			else if (arg == "-nostdinc")
				hasNoStdInc = true;
			else if (arg.StartsWith("-ferror-limit="))
				hasErrorLimit = true;
			else if (arg == "-Wno-deprecated-register" || arg == "-Wdeprecated-register")
				hasDeprecatedRegister = true;
			else if (arg.StartsWith("-Wno-"))
				warnings[arg.Substring(5)] = false;
			else if (arg.StartsWith("-W"))
				warnings[arg.Substring(2)] = true;
			else if (arg == "-fno-ms-compatibility" || arg == "-fms-compatibility")
				hasMsCompatibility = true;

			// A kept flag marked as taking a value copies the next element too, without that
			// element going through the checks above. A trailing flag with no next element is kept
			// alone.
			result.Add(arg);
			if (hasArgument)
			{
				if (++i < args.Length)
					result.Add(args[i]);
			}
		}

		// A null setting means no ignored groups; otherwise the groups are separated by ';'.
		string[] ignoredGroups = _ManagerConfiguration.Settings.ErrorReporting.IgnoredWarningGroups == null ? new string[0] : _ManagerConfiguration.Settings.ErrorReporting.IgnoredWarningGroups.Split(';');
		// Worked example, assuming the filters keep every flag: [-DX, -std=c++14, -Wunused] for
		// C++, with an error count of 20, default standard c++17 not forced and ignored groups
		// unused;shadow, becomes [-DX, -std=c++1y, -Wunused, -nostdinc, -ferror-limit=20,
		// -fno-ms-compatibility, -Wno-deprecated-register, -Wno-shadow].
		if (!hasNoStdInc)
			result.Add("-nostdinc");
		if (!hasErrorLimit)
			result.Add("-ferror-limit=" + _ManagerConfiguration.Settings.ErrorReporting.MaxErrorCount);
		if (!hasMsCompatibility)
			result.Add("-fno-ms-compatibility");
		if (!hasDeprecatedRegister)
			result.Add("-Wno-deprecated-register");

		string standard = isCFile ? _ManagerConfiguration.Settings.ErrorReporting.DefaultCStandard : _ManagerConfiguration.Settings.ErrorReporting.DefaultCXXStandard;
		// The default standard is appended when no -std= flag survived. It replaces the existing
		// flag in place only when the matching Force setting is on.
		if (!string.IsNullOrEmpty(standard))
		{
			if (stdIndex == -1)
				result.Add("-std=" + standard);
			else if (isCFile ? _ManagerConfiguration.Settings.ErrorReporting.ForceCStandard : _ManagerConfiguration.Settings.ErrorReporting.ForceCPPStandard)
				result[stdIndex] = "-std=" + standard;
		}

		// A group already named with -W or -Wno- is left as the arguments set it.
		foreach (string group in ignoredGroups)
		{
			if (!warnings.ContainsKey(group))
				result.Add("-Wno-" + group);
		}

		args = result.ToArray();
	}
	/// <summary>
	/// Cached editor text wins over the file on disk. The disk path reads raw bytes, so
	/// SourceBuffer can detect a UTF-8 byte order mark.
	/// </summary>
	public SourceBuffer GetFileContent(string path)
	{
		lock (_FileContentCache)
		{
			string contents;
			if (_FileContentCache.TryGetValue(path, out contents))
				return new SourceBuffer(contents);
		}

		return new SourceBuffer(File.ReadAllBytes(path));
	}
	/// <summary>
	/// Calculates the count of character available in a chunk of a data encoded in UTF-8
	/// </summary>
	/// <param name="chunk">The data block given</param>
	/// <param name="count">The size of the data block in octets</param>
	public static int CountUtf8Chars(byte[] chunk, int count)
	{
		// Example: the two bytes of é with a count of 5 are clamped to 2 and give 1 character.
		if (count > chunk.Length)
			count = chunk.Length;

		return Encoding.UTF8.GetCharCount(chunk, 0, count);
	}
	/// <summary>
	/// Finds the line and column that correspond to a position in a file
	/// </summary>
	/// <param name="file">The path to the file</param>
	/// <param name="offset">The zero-based absolute offset within the file contents</param>
	public SourceSpan GetLineInfo(string file, int offset)
	{
		if (string.IsNullOrEmpty(file))
			return null;

		SourceBuffer contents = GetFileContent(file);
		int lineNumber = 0;

		offset = contents.MapOffset(offset);

		int lineStart = 0;
		while (lineStart < contents.Text.Length)
		{
			int nextLength = contents.Text.IndexOf('\n', lineStart);
			if (nextLength == -1)
				nextLength = contents.Text.Length;
			else
				nextLength++;

			if (offset < nextLength)
			{
				return new SourceSpan() { StartLine = lineNumber, EndLine = lineNumber, StartIndex = offset - lineStart, EndIndex = offset - lineStart };
			}

			lineStart = nextLength;
			lineNumber++;
		}
		return null;
	}
	/// <summary>
	/// Maps offsets to line, column and identifier length in one forward pass over the lines, so
	/// the offsets have to be in ascending order. The array is cloned because the multibyte
	/// conversion rewrites it in place. Entries for offsets beyond the text keep their default
	/// values.
	/// </summary>
	public TextRange[] GetSegmentRanges(string file, int[] offsets)
	{
		if (string.IsNullOrEmpty(file) || offsets == null)
			return null;

		TextRange[] rs = new TextRange[offsets.Length];
		SourceBuffer fileContents = GetFileContent(file);
		int lineNumber = 0;
		int r = 0;
		offsets = (int[])offsets.Clone();

		// Offsets are converted to character positions only when the content is multibyte.
		if (fileContents.IsMultibyte)
			Utf8OffsetConverter.ConvertByteOffsets(fileContents.Utf8Bytes, offsets);

		int l = 0;
		while (l < fileContents.Text.Length)
		{
			int nextLength = fileContents.Text.IndexOf('\n', l);
			if (nextLength == -1)
				nextLength = fileContents.Text.Length;
			else
				nextLength++;

			while (offsets[r] < nextLength)
			{
				rs[r].LineNumber = lineNumber;
				rs[r].Column = offsets[r] - l;
				// RawText is the whole line with trailing whitespace trimmed, and Column counts
				// from the start of that line.
				rs[r].RawText = fileContents.Text.Substring(l, nextLength - l).TrimEnd();
				// Length counts the character at the offset plus the identifier characters after
				// it. In "int foo;" offset 4 gives 3 for foo, and a start that is not an
				// identifier character still gives 1.
				int start = offsets[r];
				int wordLength = 1;
				for (; start + wordLength < fileContents.Text.Length; wordLength++)
				{
					if (!CppParseController.IsIdentifierChar(fileContents.Text[start + wordLength]))
					{
						break;
					}
				}
				rs[r].Length = wordLength;
				if (++r >= offsets.Length)
					return rs;
			}
			l = nextLength;
			lineNumber++;
		}

		return rs;
	}
	public bool IsViewHandle(IntPtr handle)
	{
		return _ManagerConfiguration.HostServices.IsPreviewWindow(handle);
	}
	public ThemeColors GetProjectSettings()
	{
		return _ManagerConfiguration.GetDefaultFont();
	}
	/// <summary>
	/// A null file only re-activates the current active document and returns null.
	/// </summary>
	public IVsTextView ShowDocument(string file, SourceSpan span)
	{
		if (file == null)
		{
			_ManagerConfiguration.Dte.ActiveDocument?.Activate();
			return null;
		}
		return _ManagerConfiguration.HostServices.OpenDocumentAt(file, span, true);
	}
	public ImageList Images
	{
		get
		{
			return _ManagerConfiguration.HostServices.GetImageList();
		}
	}
	public TInterface GetService<TService, TInterface>()
	{
		return _ManagerConfiguration.GetTypedService<TService, TInterface>();
	}
	/// <summary>
	/// The tokens of a range of the parsed file (the whole text when the range is not set) once the
	/// engine has preprocessed it; with a location, the text is read as if it stood at that line of
	/// that file (a debugger expression). Null when the engine gives nothing.
	/// </summary>
	internal SourceTokens.SourceToken[] GetPreprocessorTokens(SearchContext context, string path, SourceBuffer contents, ReferenceQuery range, NameOffset location, bool expression)
	{
		if (context == null)
			return null;
		// Start and end stay -1 unless the range was found; in that case they are byte offsets
		// from SourceBuffer.GetOffset. The text itself is sent only when path is null, and a
		// missing location passes a null name with index -1.
		int start = -1, end = -1;
		if (range.IsFound())
		{
			start = contents.GetOffset(range.Start);
			end = contents.GetOffset(range.End);
		}
		string text = path == null ? contents.Text : null;
		string result = _CodeSenseManager.Run(x => context.GetTracker().Preprocess(path, text, start, end, location?.Name, location == null ? -1 : location.Index, expression), false);
		if (result == null)
			return null;
		SourceTokens tokenizer = new SourceTokens(null);
		return new List<SourceTokens.SourceToken>(tokenizer.f(tokenizer.j(result, null, 0, int.MaxValue), true, false)).ToArray();
	}

	/// <summary>
	/// Tokens are computed while a read handle on the context is held, then shown on the UI thread.
	/// The lens is skipped when no factory is registered or the factory returns null, and display
	/// errors are logged.
	/// </summary>
	public void PreprocessSelection(SourceFile tu, string path, ParseContext context, ReferenceQuery query, NameOffset nameOffset = null)
	{
		using (PreprocessorComponent.BeginOperation("Preprocessing selection", new object[0]))
		{
			SourceBuffer fileContents = GetFileContent(path);
			SourceTokens.SourceToken[] tokens;
			using (SearchContext.SearchContextHandle handle = context.AcquireSearchContext(ParseContext.AccessMode.Read))
			{
				tokens = GetPreprocessorTokens(handle.Owner, path, fileContents, query, nameOffset, false);
			}

			_ManagerConfiguration.PostToUiThread(() =>
			{
				try
				{
					PreprocessorLensControl.ControlFactory factory = PreprocessorLensControl.Factory;
					if (factory != null)
					{
						PreprocessorLensControl control = factory();
						if (control != null)
							control.SetSource(tokens, GetCodeVisualSettings(), _ManagerConfiguration);
					}
				}
				catch (Exception ex)
				{
					PreprocessorComponent.LogException(ex, "while trying to display preprocessing result");
				}
			});
		}
	}
	/// <summary>
	/// After logging a failure, this falls back to default settings so that displaying the
	/// preprocessed tokens can still go ahead.
	/// </summary>
	private CodeVisualSettings GetCodeVisualSettings()
	{
		try
		{
			return _ManagerConfiguration.HostServices.GetCodeVisualSettings();
		}
		catch (Exception ex)
		{
			ProjectBackendComponent.LogException(ex, "while trying to query code colors");
			return default(CodeVisualSettings);
		}
	}
	/// <summary>
	/// Each call takes a new id, and a queued job runs only if its id is still the newest when it
	/// starts. Example: if requests 1, 2 and 3 are queued before the first runs, each sees the
	/// counter at 3, so only request 3 preprocesses.
	/// </summary>
	internal void SchedulePreprocessing(SourceFile tu, string path, ReferenceQuery query, ParseContext context)
	{
		int requestId = Interlocked.Increment(ref _ActivePreprocessorJob);
		_PreprocessingQueue.Enqueue(() =>
		{
			try
			{
				if (_ActivePreprocessorJob != requestId) //To avoid flooding
					return;
				PreprocessSelection(tu, path, context, query, null);
			}
			catch (Exception ex)
			{
				PreprocessorComponent.LogException(ex, "while trying to preprocess selected text");
			}
		});
	}
	/// <summary>
	/// Registers this project with the engine owner. It then starts a search over request.sources
	/// for LanguageKind.Files, or a global search for any other language.
	/// </summary>
	internal SymbolUtilities.SymbolSearchOperation AcquireDocumentHandle(GlobalSymbolSearch.SearchRequest request)
	{
		_ManagerConfiguration.RegisterProject(this);
		if (request.language == LanguageKind.Files)
			return _CodeSenseManager.Run((x) => x.FindInSources(request.sources), false);
		return _CodeSenseManager.Run((x) => x.FindGlobal(request.options, request.language), false);
	}
	internal string[] GetProjectIncludes()
	{
		return Backend.GetReferencedProjects(_ProjectFile);
	}
	/// <summary>
	/// Class bounds arrive as byte offsets. For multibyte files, they are converted in one batch
	/// through FieldAccessor and the dictionary is rebuilt by Id. Errors, including a null block,
	/// are logged and rethrown.
	/// </summary>
	internal EntityInfo FetchRdbDataBlock(SourceFile tu, string path, RdbKind kind, bool force)
	{
		try
		{
			byte[] data = _CodeSenseManager.Run((x) => x.FetchRdbData(tu, path, kind, force), false);
			if (data == null)
				throw new Exception("Cannot fetch extended RDB data block - no further information available");

			EntityInfo info = EntityInfo.Parse(data);
			if (info != null && info.ClassLayout != null)
			{
				SourceBuffer contents = GetFileContent(path);
				if (contents != null && contents.IsMultibyte)
				{
					EntityInfo.LayoutInfo.ClassBounds[] bounds = info.ClassLayout.Classes.Values.ToArray();
					Utf8OffsetConverter.ConvertByteOffsets(contents.Utf8Bytes, bounds, new FieldAccessor());
					info.ClassLayout.Classes.Clear();
					foreach (var entry in bounds)
						info.ClassLayout.Classes[entry.Id] = entry;
				}
			}
			return info;
		}
		catch (Exception ex)
		{
			ProjectBackendComponent.LogException(ex, "while trying to get advanced RDB data block");
			throw;
		}
	}
	public MethodSignature GetSymbolInfo(SourceFile tu, string path, uint token)
	{
		return _CodeSenseManager.Run((x) => x.GetSymbolInfo(tu, path, token), false);
	}
	/// <summary>
	/// Snapshotting first lets the engine build the stub from unsaved editor text. A null reply
	/// becomes an exception, and otherwise the bytes are deserialized.
	/// </summary>
	public StubDescription BuildFunctionStub(SourceFile tu, string path, int line, int column, int start, int end)
	{
		SnapshotTextBuffers();
		byte[] data = _CodeSenseManager.Run((x) => x.BuildFunctionStub(tu, path, line, column, start, end), false);
		if (data == null)
			throw new Exception("Failed to collect information required to build a function/method stub");
		return BinarySerializer.Deserialize<StubDescription>(data);
	}
	/// <summary>
	/// Same pattern as BuildFunctionStub: snapshot, ask the engine, throw on a null reply,
	/// deserialize.
	/// </summary>
	public InitializerSource BuildMethodStub(SourceFile tu, string path, int offset)
	{
		SnapshotTextBuffers();
		byte[] data = _CodeSenseManager.Run((x) => x.BuildMethodStub(tu, path, offset), false);
		if (data == null)
			throw new Exception("Failed to collect information required to build a function/method stub");
		return BinarySerializer.Deserialize<InitializerSource>(data);
	}
	/// <summary>
	/// Same pattern again, with the extra offset passed through to the engine.
	/// </summary>
	internal FieldStubDescription BuildStubTemplate(SourceFile tu, string path, int line, int column, int start, int end, int offset)
	{
		SnapshotTextBuffers();
		byte[] data = _CodeSenseManager.Run((x) => x.BuildStubTemplate(tu, path, line, column, start, end, offset), false);
		if (data == null)
			throw new Exception("Failed to collect information required to build a function/method stub");
		return BinarySerializer.Deserialize<FieldStubDescription>(data);
	}
	public string FilePath
	{
		get { return _ProjectFile; }
	}
	public bool IsExcludedProject
	{
		get { return _ManagerConfiguration.projectManager.CanAccessSettings(_ProjectFile); }
	}
	public void ReplaceBackend(string oldPath, string newPath)
	{
		try
		{
			if (!_ManagerConfiguration.HostServices.UpdateFileText(oldPath, newPath))
				ProjectBackendComponent.WarningFormat("Cannot replace backend for renamed {0}. Please reopen the file.", new object[] { oldPath });
		}
		catch (Exception exc)
		{
			ProjectBackendComponent.LogException(exc, "while trying to reinitialize the backend for a renamed file");
		}
	}
	public List<string> GetOpenFileNames()
	{
		return new List<string>(_AllOpenManagedFiles.Keys);
	}
	/// <summary>
	/// Returns false and changes nothing when the settings are equal. Otherwise it stores them
	/// before reapplying, because AssignPerFileArguments reads _CodeSenseSettings.
	/// </summary>
	public bool UpdateCodeSenseSettings(PerProjectCodeSenseSettings settings)
	{
		if (_CodeSenseSettings.Equals(settings))
			return false;
		_CodeSenseSettings = settings;
		_CodeSenseManager.Run((x) => { AssignPerFileArguments(x); return 0; }, false);
		return true;
	}
	/// <summary>
	/// Prefix test, ignoring case, against the normalized directories. A null directory list or a
	/// null path is never ignored.
	/// </summary>
	public bool IsIgnoredPath(string path)
	{
		if (_IncorrectMonitoringDirectories == null || path == null)
			return false;
		foreach (string dir in _IncorrectMonitoringDirectories)
		{
			if (path.StartsWith(dir, StringComparison.InvariantCultureIgnoreCase))
				return true;
		}
		return false;
	}
	/// <summary>
	/// Any exception from the check counts as not usable.
	/// </summary>
	public bool IsParseResultUsable(FileTracker tracker)
	{
		try
		{
			return _CodeSenseManager.Run((x) => tracker.IsUpToDate(), false);
		}
		catch
		{
			return false;
		}
	}
	public OverloadSource GetSymbolDetails(SourceFile tu, string path, int offset)
	{
		return BinarySerializer.Deserialize<OverloadSource>(_CodeSenseManager.Run((x) => x.GetSymbolDetails(tu, path, offset), false));
	}

	/// <summary>
	/// Text typed at a point: Position when valid, otherwise Offset taken as a line number with
	/// column 0.
	/// </summary>
	public class CompletionRequest
	{
		public string Text;
		public int Offset;
		public TextPoint Position;
	}

	public class SymbolEntry
	{
		public MethodSignature Info;
		public SymbolUtilities.SeedSymbol[] Overloads;

		/// <summary>
		/// Prefers the qualified declaration over the plain one, then formats it through
		/// EntityInfo.Entity.FormatName.
		/// </summary>
		public string DisplayName
		{
			get
			{
				string name;
				if (!string.IsNullOrEmpty(Info.QualifiedDeclaration))
					name = Info.QualifiedDeclaration;
				else
					name = Info.Declaration;
				return EntityInfo.Entity.FormatName(name, null);
			}
		}

		public bool IsFunctionKind
		{
			get { return ((int)Info.Kind & 15) == 5; }
		}
	}

	/// <summary>
	/// Holds a file's text together with its UTF-8 bytes. IsMultibyte is true whenever the byte and
	/// character counts differ: "abc" has 3 and 3, "é" has 2 bytes for 1 character, and "abc" with
	/// a byte order mark, read from bytes, has 6 against 3.
	/// </summary>
	public class SourceBuffer
	{
		public readonly string Text;
		public readonly byte[] Utf8Bytes;
		public readonly bool IsMultibyte;

		/// <summary>
		/// Encoding.UTF8.GetBytes writes no preamble, so these bytes begin with a mark only if the
		/// text itself starts with U+FEFF.
		/// </summary>
		public SourceBuffer(string text)
		{
			Text = text;
			Utf8Bytes = Encoding.UTF8.GetBytes(text);
			IsMultibyte = Utf8Bytes.Length != Text.Length;
		}

		public SourceBuffer(byte[] data)
		{
			Utf8Bytes = data;
			// The three mark bytes are left out of Text but stay in Utf8Bytes, so byte offsets
			// count them.
			if (HasByteOrderMark)
				Text = Encoding.UTF8.GetString(data, 3, data.Length - 3);
			else
				Text = Encoding.UTF8.GetString(data);
			IsMultibyte = Utf8Bytes.Length != Text.Length;
		}

		/// <summary>
		/// Returns the offset unchanged for single-byte text. Otherwise it converts the offset
		/// through Utf8OffsetConverter using the stored bytes.
		/// </summary>
		public int MapOffset(int offset)
		{
			if (!IsMultibyte)
				return offset;
			int[] offsets = new int[] { offset };
			Utf8OffsetConverter.ConvertByteOffsets(Utf8Bytes, offsets);
			return offsets[0];
		}

		public string GetText(int offset, int length)
		{
			// Returns null for any range outside the byte array. An offset equal to the length is
			// rejected even when length is 0.
			if (offset < 0 || offset >= Utf8Bytes.Length || length < 0 || offset + length > Utf8Bytes.Length)
				return null;
			return Encoding.UTF8.GetString(Utf8Bytes, offset, length);
		}

		public bool HasByteOrderMark
		{
			get { return Utf8Bytes.Length >= 3 && Utf8Bytes[0] == 0xEF && Utf8Bytes[1] == 0xBB && Utf8Bytes[2] == 0xBF; }
		}

		/// <summary>
		/// Turns a character offset into a byte offset by counting the UTF-8 bytes before it,
		/// adding 3 when there is a byte order mark. In "éx", offset 1 gives 2, or 5 with a mark.
		/// Offsets past the text come back unchanged.
		/// </summary>
		public int ToByteOffset(int offset)
		{
			if (!IsMultibyte)
				return offset;
			if (offset <= Text.Length)
			{
				offset = Encoding.UTF8.GetByteCount(Text.Substring(0, offset));
				if (HasByteOrderMark)
					offset += 3;
			}
			return offset;
		}

		public int GetLineStart(int line)
		{
			int lineNumber = 0;
			int lineStart = 0;
			while (lineStart < Text.Length)
			{
				int next = Text.IndexOf('\n', lineStart);
				if (next == -1)
					next = Text.Length;
				else
					next++;
				if (line == lineNumber)
					return lineStart;
				lineStart = next;
				lineNumber++;
			}
			return Text.Length;
		}

		/// <summary>
		/// Line and column are read as character positions; the result is a byte offset.
		/// </summary>
		public int GetOffset(TextPoint point)
		{
			int offset = GetLineStart(point.Line) + point.Column;
			return ToByteOffset(offset);
		}
	}

	public struct TextRange
	{
		public int LineNumber;
		public int Column;
		public int Length;
		public string RawText;

		/// <summary>
		/// Returns null whenever Column and Length do not fit inside RawText.
		/// </summary>
		public string Text
		{
			get
			{
				if (RawText == null || Column < 0 || Column >= RawText.Length || Column + Length > RawText.Length || Length < 0)
					return null;
				return RawText.Substring(Column, Length);
			}
		}
	}

	/// <summary>
	/// Location handed to GetPreprocessorTokens; its Name and Index are passed to the engine as
	/// given.
	/// </summary>
	public class NameOffset
	{
		public string Name;
		public int Index;
	}

	/// <summary>
	/// Exposes Start as field 0 and End as every other field, which lets Utf8OffsetConverter
	/// rewrite both bounds in place.
	/// </summary>
	private class FieldAccessor : Utf8OffsetConverter.IOffsetFieldAccessor<EntityInfo.LayoutInfo.ClassBounds>
	{
		public int FieldCount
		{
			get { return 2; }
		}

		public int GetField(ref EntityInfo.LayoutInfo.ClassBounds bounds, int field)
		{
			if (field == 0)
				return bounds.Start;
			return bounds.End;
		}

		public void SetField(ref EntityInfo.LayoutInfo.ClassBounds bounds, int field, int value)
		{
			if (field == 0)
			{
				bounds.Start = value;
				return;
			}
			bounds.End = value;
		}
	}
}
