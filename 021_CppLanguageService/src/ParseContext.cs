using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;

/// <summary>
/// The C/C++ service's context for one open document (SourceFileManager.GetTranslationUnit): the
/// engine and the project back end that own it, its translation unit, and the last parse of its
/// text (a SearchContext) that symbol lookups run against.
/// </summary>
internal class ParseContext : IUniversalSmartTagManager, ITextViewFilter
{
	public readonly CppEngine2 Engine;
	public readonly SourceFileManager FileManager;
	public readonly string FileName;
	public readonly string ProjectFile;
	public readonly Logger.ILogContext Logger;

	readonly TranslationUnitRequest _Request;
	readonly object _Lock = new object();
	SourceFile _Unit;
	bool _UnitResolved;
	SearchContext.SearchContextHandle _LastParse;
	readonly LinkedListNode<ParseContext> _Node;
	DateTime _LastTextChange = DateTime.MinValue;
	SourceFileManager.SymbolEntry[] _HighlightedSymbols;
	public readonly ImplementationTracker Implementations = new ImplementationTracker();
	readonly BracketPairer _Pairer = new BracketPairer();
	readonly NavigationBarController _NavigationBar;
	readonly List<ISmartTagFactory> _DynamicTags = new List<ISmartTagFactory>();

	/// <summary>
	/// How a search context is obtained: Read takes the last parse as it is (none if the file was
	/// never parsed), Update parses the current text first.
	/// </summary>
	public enum AccessMode
	{
		Read,
		Update,
	}

	/// <summary>
	/// Normal parses when there is no usable parse yet; WaitMode also waits for the translation
	/// unit the engine is still building; Background (reference highlighting while typing) only
	/// uses a parse that is already there.
	/// </summary>
	public enum SymbolLookupMode
	{
		Normal,
		WaitMode,
		Background,
	}

	public ParseContext(CppEngine2 engine, string projectFile, SourceFileManager fileManager, string fileName, TranslationUnitRequest request)
	{
		Engine = engine;
		ProjectFile = projectFile;
		FileManager = fileManager;
		FileName = fileName;
		_Request = request;
		Logger = engine.logger.CreateContext(global::Logger.Component.CppParser, Path.GetFileName(fileName), false);
		_Node = new LinkedListNode<ParseContext>(this);
		_NavigationBar = new NavigationBarController(this);
	}

	/// <summary>
	/// Set while the context is unloaded (evicted from the engine's cache of loaded documents or
	/// closed): its errors are no longer listed until it is parsed again.
	/// </summary>
	public bool l { get; private set; }

	/// <summary>
	/// A parse of the document begins (CppParseController.ParseSource): an unloaded context is
	/// live again.
	/// </summary>
	public void u1()
	{
		l = false;
	}

	/// <summary>
	/// Milliseconds since the text of the document last changed: references of the symbol under
	/// the caret are highlighted only once typing has paused for the ReferenceHighlightDelay.
	/// </summary>
	public int r1
	{
		get
		{
			double elapsed = (DateTime.Now - _LastTextChange).TotalMilliseconds;
			return elapsed > int.MaxValue ? int.MaxValue : (int)elapsed;
		}
	}

	/// <summary>
	/// Keeps the symbols whose references are highlighted in the view.
	/// </summary>
	public void n4(SourceFileManager.SymbolEntry[] symbols)
	{
		lock (_Lock)
			_HighlightedSymbols = symbols;
	}

	/// <summary>
	/// The argument hints of the call at a position (SourceFileManager.GetSignatureHelp for the
	/// file's unit).
	/// </summary>
	internal ArgumentHintInfo g3(int line, int column, SourceFileManager.CompletionRequest details)
	{
		return FileManager.GetSignatureHelp(Unit, FileName, line, column, details);
	}

	/// <summary>
	/// Puts the results of the last parse into the document's editor (the host's RegionTracker
	/// step after a Check parse): its diagnostics go to the error list and its folding regions
	/// become the outline, unless outlining is turned off; the navigation bar shows its scopes.
	/// </summary>
	public void i3(IVsTextView view, CompletionContext source)
	{
		LanguageSource document = source as LanguageSource;
		if (document == null)
			return;
		using (SearchContext.SearchContextHandle handle = AcquireSearchContext(AccessMode.Read))
		{
			DiagnosticsFile parsed = handle?.Owner?.Owner;
			if (parsed == null)
				return;
			document.SetOutlineRegions(parsed.BuildErrorTasks(this, source, source.GetTextLines()));
			if (!Engine.Settings.Other.DisableOutlining)
				document.AddHiddenRegions(parsed.GetFoldingOutlines());
			int line, column;
			if (view != null && ErrorHandler.Succeeded(view.GetCaretPos(out line, out column)))
				_NavigationBar.HandleContextChanged(view, source, parsed, source.GetLine(line));
		}
	}

	/// <summary>
	/// The functions of the file that were given a body by an implement action since the file
	/// was last parsed: the parse the tags come from does not know these bodies yet, so no second
	/// one is offered.
	/// </summary>
	public class ImplementationTracker
	{
		readonly HashSet<string> _Implemented = new HashSet<string>();

		/// <summary>
		/// A declaration can be implemented when its span was found in the document.
		/// </summary>
		public bool CanImplement(ReferenceQuery declaration)
		{
			return declaration.IsFound();
		}

		public bool HasImplementation(string id)
		{
			lock (_Implemented)
				return id != null && _Implemented.Contains(id);
		}

		public void MarkImplemented(EntityInfo.Entity entity)
		{
			lock (_Implemented)
				if (entity.Id != null)
					_Implemented.Add(entity.Id);
		}

		/// <summary>
		/// A new parse knows the bodies that were written.
		/// </summary>
		internal void Reset()
		{
			lock (_Implemented)
				_Implemented.Clear();
		}
	}

	/// <summary>
	/// The translation unit of the file, once the engine has it; the default value while it is
	/// still being built.
	/// </summary>
	public SourceFile Unit
	{
		get { return ResolveUnit(0); }
	}

	SourceFile ResolveUnit(int timeout)
	{
		lock (_Lock)
		{
			if (!_UnitResolved)
			{
				SourceFile unit;
				bool dirty;
				if (_Request.TryGetResult(timeout, out unit, out dirty))
				{
					_Unit = unit;
					_UnitResolved = true;
				}
			}
			return _Unit;
		}
	}

	/// <summary>
	/// False for plain C files (.c), whose completion lists leave out the C++ keywords.
	/// </summary>
	public bool IsCpp
	{
		get { return !string.Equals(Path.GetExtension(FileName), ".c", StringComparison.OrdinalIgnoreCase); }
	}

	public bool IsSourceFile
	{
		get { return Engine.IsSourceExtension(Path.GetExtension(FileName)); }
	}

	public int IndentSize
	{
		get { return (int)GetLanguagePreferences().uIndentSize; }
	}

	public bool UseTabs
	{
		get { return GetLanguagePreferences().fInsertTabs != 0; }
	}

	/// <summary>
	/// The editor's tab settings for C/C++ (Tools - Options - Text Editor - C/C++ - Tabs).
	/// </summary>
	LANGPREFERENCES GetLanguagePreferences()
	{
		LANGPREFERENCES[] prefs = new LANGPREFERENCES[] { new LANGPREFERENCES { guidLang = CppEngine2.CppLanguageGuid } };
		IVsTextManager textManager = Engine.GetTypedService<SVsTextManager, IVsTextManager>();
		if (textManager == null || ErrorHandler.Failed(textManager.GetUserPreferences(null, null, prefs, null)))
			return new LANGPREFERENCES { uIndentSize = 4 };
		return prefs[0];
	}

	public EntityInfo QueryRdb(RdbKind kind, bool force)
	{
		return FileManager.FetchRdbDataBlock(Unit, FileName, kind, force);
	}

	/// <summary>
	/// The include directories the file is compiled with, in search order; null when the engine
	/// cannot give the file's arguments.
	/// </summary>
	public string[] GetIncludeDirectories()
	{
		string[] args = FileManager.GetFileArguments(Unit);
		if (args == null)
			return null;
		List<string> dirs = new List<string>();
		foreach (string arg in args)
			if (arg.StartsWith("-I") && arg.Length > 2)
				dirs.Add(arg.Substring(2));
		return dirs.ToArray();
	}

	/// <summary>
	/// A handle to the last parse of the file (Read) or to a fresh parse of its text (Update);
	/// null when there is none. The caller disposes the handle.
	/// </summary>
	public SearchContext.SearchContextHandle AcquireSearchContext(AccessMode mode)
	{
		if (mode == AccessMode.Update)
			return AcquireSearchContext(null, null, false);
		lock (_Lock)
			return _LastParse?.Owner == null ? null : _LastParse.Clone();
	}

	/// <summary>
	/// Parses the file (the text of the open buffer when one is given, else the file as the
	/// back end sees it) unless the last parse may be reused and there is one.
	/// </summary>
	public SearchContext.SearchContextHandle AcquireSearchContext(IVsTextView view, CompletionContext buffer, bool useLastParse)
	{
		if (useLastParse)
		{
			SearchContext.SearchContextHandle last = AcquireSearchContext(AccessMode.Read);
			if (last != null)
				return last;
		}

		SourceFileManager.SourceBuffer content = buffer != null ? new SourceFileManager.SourceBuffer(GetText(buffer)) : FileManager.GetFileContent(FileName);
		SearchContext search = FileManager.CheckSourceErrors(Unit, FileName, RdbKind.Full, content);
		if (search == null)
			return null;
		SearchContext.SearchContextHandle handle = SearchContext.Acquire(search);
		lock (_Lock)
		{
			_LastParse?.Dispose();
			_LastParse = handle.Clone();
		}
		Implementations.Reset();
		return handle;
	}

	static string GetText(CompletionContext buffer)
	{
		int count = buffer.GetLineCount();
		System.Text.StringBuilder text = new System.Text.StringBuilder();
		for (int i = 0; i < count; i++)
		{
			text.Append(buffer.GetLine(i));
			if (i < count - 1)
				text.Append(buffer.GetNewLine(i));
		}
		return text.ToString();
	}

	/// <summary>
	/// The symbols the engine finds at a position of the file. With useLastParse the last parse is
	/// used when there is one; otherwise (and when there is none) the file is parsed first, except
	/// in Background mode, which then gives null.
	/// </summary>
	public SourceFileManager.SymbolEntry[] FindSymbolsAt(TextPoint position, CompletionMode.TokenKind kind, string prefix, bool includeAll, ScanMode mode, ScanOptions options, bool useLastParse, SymbolLookupMode lookupMode)
	{
		if (lookupMode == SymbolLookupMode.WaitMode)
			ResolveUnit(Timeout.Infinite);

		SearchContext.SearchContextHandle handle = useLastParse ? AcquireSearchContext(AccessMode.Read) : null;
		if (handle == null && lookupMode != SymbolLookupMode.Background)
			handle = AcquireSearchContext(AccessMode.Update);
		if (handle == null)
			return null;
		using (handle)
			return FileManager.GetSymbolInfos(Unit, FileName, handle.Owner, position, kind, prefix, includeAll, mode, options);
	}

	/// <summary>
	/// The completion list at a position of the file (SourceFileManager.GetCompletionData for the
	/// file's unit).
	/// </summary>
	internal CompletionSet GetCompletionData(int line, int column, bool allowBroken, bool ignoreCache, bool retrieveForDefinitionAtPoint, SourceFileManager.CompletionRequest details, string altCodeContext)
	{
		return FileManager.GetCompletionData(Unit, FileName, line, column, allowBroken, ignoreCache, retrieveForDefinitionAtPoint, details, altCodeContext);
	}

	/// <summary>
	/// The tooltip of an entry of a completion list opened at a line and column: the engine's
	/// formatted entry (SourceFileManager.FormatCompletionItem), compact for quick info. The
	/// engine's entry details give no place of the declaration, so the location stays empty and no
	/// link is shown.
	/// </summary>
	internal string GenerateSymbolDescription(int line, int column, bool allowBroken, CompletionSet completions, int index, bool compact, out SourceLocation declaration)
	{
		declaration = default(SourceLocation);
		CompletionEntryDetails details;
		return FileManager.FormatCompletionItem(FileName, line, column, allowBroken, completions, index, compact, out details);
	}

	/// <summary>
	/// The quick-info text of the symbol at a position: its declarations as the engine gives them,
	/// found in the last parse or, when there is none, in a parse of the buffer's text; null when
	/// nothing is known.
	/// </summary>
	public string GetSymbolTipText(TextPoint position, CompletionMode.TokenKind kind, string text, CompletionContext buffer)
	{
		using (SearchContext.SearchContextHandle handle = AcquireSearchContext(null, buffer, true))
		{
			if (handle == null)
				return null;
			return FileManager.GetFunctionOverloadText(Unit, FileName, handle.Owner, position, kind, text);
		}
	}

	/// <summary>
	/// What the last parse knows of the symbol at a position (nothing when the file has not been
	/// parsed yet): colouring and quick actions ask this as the user types, so it never parses.
	/// </summary>
	public SymbolInfo GetSymbolAt(TextPoint position)
	{
		SourceFileManager.SymbolEntry[] symbols = FindSymbolsAt(position, CompletionMode.TokenKind.Identifier, null, false, ScanMode.Exact, ScanOptions.None, true, SymbolLookupMode.Background);
		if (symbols == null || symbols.Length == 0)
			return default(SymbolInfo);
		return new SymbolInfo { Kind = symbols[0].Info.Kind };
	}

	/// <summary>
	/// True when the line lies in a block the preprocessor skipped in the last parse (between an
	/// inactive #if and its #endif); false when the file has not been parsed.
	/// </summary>
	public bool IsLineInactive(int line)
	{
		using (SearchContext.SearchContextHandle handle = AcquireSearchContext(AccessMode.Read))
			return handle?.Owner != null && handle.Owner.Owner.IsOffsetInRun(line);
	}

	/// <summary>
	/// The engine's signature of a symbol of the file's symbol database (a symbol browser's item),
	/// found by its index in the unit; a signature with no Id when the engine does not know it.
	/// </summary>
	public MethodSignature ResolveEntity(EntityDetails.EntityDetailItem item, EntityInfo.Entity entity)
	{
		return FileManager.GetSymbolInfo(Unit, FileName, item.Id) ?? new MethodSignature { Name = entity.Name, Scope = entity.Scope };
	}

	/// <summary>
	/// The file a definition of something declared here goes to: this file when it is a source
	/// file; for a header, the source file of the same name beside it or, with lookInProject, in
	/// the project; the header itself when there is none (the definition is then written inline).
	/// </summary>
	public string GetImplementationFilePath(bool lookInProject)
	{
		if (IsSourceFile)
			return FileName;
		string baseName = Path.GetFileNameWithoutExtension(FileName);
		foreach (string ext in CppEngine2.CodeExtensions)
		{
			string candidate = Path.Combine(Path.GetDirectoryName(FileName), baseName + "." + ext);
			if (File.Exists(candidate))
				return candidate;
		}
		if (lookInProject)
			foreach (string file in FileManager.GetProjectFileNames())
				if (StringComparer.InvariantCultureIgnoreCase.Compare(baseName, Path.GetFileNameWithoutExtension(file)) == 0 && Engine.IsSourceExtension(Path.GetExtension(file)))
					return file;
		return FileName;
	}

	/// <summary>
	/// Goes to the place of a symbol that the kind asks for, as go-to-definition does
	/// (CppParseController.GoToDefinitionTarget): the places are looked up in the last parse; where
	/// there is no single place, the target shows the choice or the search in the results window.
	/// </summary>
	public void Navigate(MethodSignature signature, ParseResult.NavigationKind kind)
	{
		SourceFileManager.SymbolEntry entry = null;
		using (SearchContext.SearchContextHandle handle = AcquireSearchContext(AccessMode.Read))
			if (handle != null)
				entry = handle.Lookup(signature, FileName, true, ScanOptions.None);
		if (entry == null)
			entry = new SourceFileManager.SymbolEntry { Info = signature };
		try
		{
			KeyValuePair<string, SourceSpan> target = new CppParseController.GoToDefinitionTarget(new SourceFileManager.SymbolEntry[] { entry }, this, TextPoint.Invalid).ResolveTarget(kind);
			FileManager.ShowDocument(target.Key, target.Value);
		}
		catch (OperationCanceledException)
		{
		}
	}

	/// <summary>
	/// Opens the file at a line (counted from 0) of its last parse.
	/// </summary>
	public void NavigateToLine(int line, DiagnosticsFile parsed)
	{
		FileManager.ShowDocument(FileName, new SourceSpan { StartLine = line, EndLine = line });
	}

	/// <summary>
	/// Opens this file at a character offset of its last parse.
	/// </summary>
	public void NavigateToOffset(int offset, DiagnosticsFile parsed)
	{
		SourceSpan span = FileManager.GetLineInfo(FileName, offset);
		if (span != null)
			FileManager.ShowDocument(FileName, span);
	}

	/// <summary>
	/// The editor's smart-tag back end of the document while one is attached (null otherwise): the
	/// fix-it tags of a parse go to it, and a tag that has done its work removes itself through it.
	/// </summary>
	public IUniversalSmartTagBackend TagHost { get; private set; }

	public void OnBackendAttached(IUniversalSmartTagBackend backend)
	{
		TagHost = backend;
	}

	public void OnBackendDetached()
	{
		TagHost = null;
		_DynamicTags.Clear();
	}

	public void OnBackendException(Exception ex)
	{
		Logger.LogException(ex, "in the smart tag back end");
	}

	public void RemoveDynamicTag(IUniversalSmartTag tag)
	{
		_DynamicTags.Remove(tag as ISmartTagFactory);
		TagHost?.RemoveDynamicTag(tag);
	}

	/// <summary>
	/// Drops the last parse; the engine evicts contexts of files that are no longer open.
	/// </summary>
	public void Unload()
	{
		lock (_Lock)
		{
			_LastParse?.Dispose();
			_LastParse = null;
			_HighlightedSymbols = null;
			l = true;
		}
	}

	// ITextViewFilter: what the editor host (023's LanguageSource, SnippetViewFilter, SourceBuffer)
	// asks of the document's C/C++ service for each of its views.

	public bool IsEnabled
	{
		get { return Engine.IsEnabled; }
	}

	/// <summary>
	/// The engine's id; a service with one offers the Insert Snippet and Surround With commands
	/// (CppEngine2.GetSnippets).
	/// </summary>
	public Guid ServiceId
	{
		get { return Engine.Id; }
	}

	public IUniversalSmartTagManager SmartTagManager
	{
		get { return this; }
	}

	/// <summary>
	/// A view of the document got the focus: the document moves to the front of the engine's cache
	/// of loaded documents and the header discovery bar now describes it.
	/// </summary>
	public void CloseView(IVsTextView view)
	{
		Engine.CloseView(view, _Node);
		_NavigationBar.ShowSmartBar(view);
	}

	/// <summary>
	/// A code window of the document gets its adornments (add) or loses them: its navigation bar.
	/// </summary>
	public void SetCodeWindowState(IVsCodeWindow window, bool add)
	{
		_NavigationBar.ToggleDropdownBar(window, add, Unit, null);
	}

	/// <summary>
	/// The caret moved: the navigation bar selects the scope and item under it, and a function
	/// declaration there gets its implementation smart tag.
	/// </summary>
	public void DetachView(IVsTextView view, CompletionContext source, TextPoint caret)
	{
		_NavigationBar.UpdateLeafTargets(view, source, caret);
		// A function declaration under the caret offers its implementation: a dynamic smart tag on
		// its name, unless a tag already covers the caret.
		NavigationBarController.NavigationTarget target = _NavigationBar.CurrentTarget;
		if (TagHost == null || target == null || _DynamicTags.Exists(t => t.IsSupported(caret)))
			return;
		FlatSpan span;
		ISmartTagFactory tag = ImplementationSmartTag.TryCreate(this, target, view, source, caret, out span);
		if (tag == null)
			return;
		_DynamicTags.Add(tag);
		TagHost.AddDynamicTag(tag, span);
	}

	/// <summary>
	/// The caret went to another line: the smart navigation bar's inclusion stack follows the
	/// line's text.
	/// </summary>
	public void MoveCaret(IVsTextView view, CompletionContext source, int newLine, int oldLine)
	{
		using (SearchContext.SearchContextHandle handle = AcquireSearchContext(AccessMode.Read))
		{
			DiagnosticsFile parsed = handle?.Owner?.Owner;
			if (parsed != null)
				_NavigationBar.HandleContextChanged(view, source, parsed, source.GetLine(newLine));
		}
	}

	/// <summary>
	/// The text changed (the first change of a batch): the last parse's positions and the
	/// brackets inserted by typing and the dynamic smart tags follow the edit, and the time of the change holds back
	/// reference highlighting (r1).
	/// </summary>
	public void HandleKeyDown(CompletionContext source, TextPoint start, TextPoint oldEnd, TextPoint newEnd, bool last)
	{
		_LastTextChange = DateTime.Now;
		_Pairer.UpdatePairs(source, start, oldEnd, newEnd);
		// The dynamic smart tags follow the edit, or go when it breaks their declaration.
		EditContext edit = new EditContext { Start = start, OldEnd = oldEnd, NewEnd = newEnd };
		foreach (ISmartTagFactory tag in _DynamicTags.ToArray())
		{
			ApplyOutcome outcome;
			ApplyResult result = tag.CreateSmartTags(source, edit, out outcome);
			if (result == ApplyResult.Remove)
				RemoveDynamicTag(tag);
			else if (result != ApplyResult.Unaffected)
				TagHost?.UpdateDynamicTag(tag, outcome.NewSpan, result == ApplyResult.KeepHidden);
		}
		using (SearchContext.SearchContextHandle handle = AcquireSearchContext(AccessMode.Read))
			handle?.Owner?.Owner?.ApplyTextChange(start, oldEnd, newEnd);
	}

	/// <summary>
	/// A parse of the document is about to be requested: it counts as a request to the engine, so
	/// search contexts check again whether they are up to date (SearchContext.TryRefresh).
	/// </summary>
	public void RequestParse(ParseReasonWrapper reason, int changeCount, int line, int column, CompletionContext source)
	{
		Engine.IncrementRequestCount(FileName);
	}

	/// <summary>
	/// A character was typed (or '\b' for Backspace, '\n' for Return): the closing bracket or quote
	/// is inserted when the setting asks for it.
	/// </summary>
	public void HandleTypedChar(IVsTextView view, char ch, CompletionContext source)
	{
		_Pairer.IsEnabled = Engine.Settings.TypingAssist.InsertMatchingBrackets;
		_Pairer.HandleTypedChar(view, ch, source);
	}

	/// <summary>
	/// The view is shown again: a document the engine unloaded (l) has lost its last parse and its
	/// errors, so it is parsed again.
	/// </summary>
	public void IsSessionActive(IVsTextView view, out bool needsReparse)
	{
		lock (_Lock)
			needsReparse = l || _LastParse == null;
	}

	/// <summary>
	/// Before a copy or cut: the clipboard text that the copy replaces, so SetPropertyValue keeps
	/// it in the clipboard history.
	/// </summary>
	public void GetPropertyValue(IVsTextView view, CompletionContext source, out object data)
	{
		data = Engine.Settings.TypingAssist.TrackClipboardHistory ? ClipboardNative.c(IntPtr.Zero) : null;
	}

	/// <summary>
	/// After a copy or cut: the old and the new clipboard text go to the clipboard history.
	/// </summary>
	public void SetPropertyValue(IVsTextView view, CompletionContext source, object data)
	{
		Engine.hostBridge.CaptureClipboard(data as string);
	}

	/// <summary>
	/// The alternate paste command: the clipboard history menu opens at the caret and pastes the
	/// chosen entry through the given paste command; false (the plain paste goes on) when the
	/// history is off or has nothing to choose from.
	/// </summary>
	public bool TryInvokeOnUiThread(IVsTextView view, CompletionContext source, ThreadStart paste)
	{
		System.Drawing.Point caret = SmartSuggestionListForm.GetCaretScreenLocation(view);
		return Engine.hostBridge.ShowHistoryMenu(caret.X, caret.Y, view, paste);
	}

	/// <summary>
	/// The token that the text before the caret ends with when it opens a member list or a method
	/// tip (after '.', '->', '::', '(' ...), as the C/C++ scanner flags it; no flags otherwise.
	/// </summary>
	public TokenSpan FindDeclaration(IVsTextLines lines, string text)
	{
		if (string.IsNullOrEmpty(text))
			return default(TokenSpan);
		int state = 0;
		TokenSpan found = default(TokenSpan);
		foreach (TokenSpan span in Engine.GetCompletionHelper().GetCompletionItems(lines, -1, text, ref state, this))
			found = span;
		if ((found.Flags & (ColorCategory.TriggerCompletion | ColorCategory.MethodTip)) == 0)
			return default(TokenSpan);
		return found;
	}

	/// <summary>
	/// The names the debugger's Autos window shows for the lines around a statement (the host's
	/// GetProximityExpressions): the identifiers of the lines, each once, as the C/C++ lexer finds
	/// them.
	/// </summary>
	public string[] GetLineTexts(IVsTextLines lines, CompletionContext source, int line, int column, int lineCount)
	{
		CppCompletionSource lexer = Engine.GetCompletionHelper();
		List<string> names = new List<string>();
		CompletionMode.TokenKind state = CompletionMode.TokenKind.Normal;
		int end = Math.Min(source.GetLineCount(), line + Math.Max(lineCount, 1));
		for (int i = line; i < end; i++)
		{
			string text = source.GetLine(i);
			if (text == null)
				continue;
			foreach (CompletionMode.LexToken token in lexer.TokenizeWithState(text, ref state, IsCpp))
			{
				if (token.Kind != CompletionMode.TokenKind.Identifier)
					continue;
				string name = text.Substring(token.Start, token.GetLength());
				if (!names.Contains(name))
					names.Add(name);
			}
		}
		return names.ToArray();
	}

	/// <summary>
	/// The word at a position (the editor's find-word extent): the identifier token there as the
	/// colourizer sees it; a range that is not found elsewhere.
	/// </summary>
	public ReferenceQuery CreateSession(IVsTextView view, CompletionContext source, TextPoint point)
	{
		TokenSpan token = source.GetTokenAt(point.Line, point.Column);
		CompletionMode.TokenKind kind = CppCompletionSource.GetTokenKind(token.State);
		if (token.End < token.Start || (kind != CompletionMode.TokenKind.Identifier && kind != CompletionMode.TokenKind.TypeName && kind != CompletionMode.TokenKind.MacroIdentifier))
			return new ReferenceQuery(TextPoint.Invalid, TextPoint.Invalid);
		return new ReferenceQuery(new TextPoint(point.Line, token.Start), new TextPoint(point.Line, token.End + 1));
	}

	/// <summary>
	/// Comment and uncomment are left to the host (false), which writes them with the language's
	/// CommentSettings (CppEngine2.CommentSettings: "//" lines, "/* */" blocks).
	/// </summary>
	public bool TryAdjustSpan(CompletionContext source, ref TextSpan span, bool comment)
	{
		return false;
	}

	/// <summary>
	/// The service has no command group of its own (Guid.Empty), so the host routes none of its
	/// commands to GetCommandState and ExecuteCommand.
	/// </summary>
	public Guid CommandGroupId
	{
		get { return Guid.Empty; }
	}

	public int GetCommandState(IVsTextView view, CompletionContext source, uint commandId)
	{
		return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
	}

	public int ExecuteCommand(IVsTextView view, CompletionContext source, uint commandId, uint options, IntPtr input, IntPtr output)
	{
		return (int)Microsoft.VisualStudio.OLE.Interop.Constants.OLECMDERR_E_NOTSUPPORTED;
	}

	/// <summary>
	/// Whether the service takes over a hooked command of the view: Code Map and the symbol search
	/// (RegisterCodeMap runs them); reformatting is left to the host, as the service gives no edits
	/// (GetTaggedSpans).
	/// </summary>
	public bool ShouldSuppressCommand(HookedVSCommand command, IVsTextView view, CompletionContext source)
	{
		return command != HookedVSCommand.Reformat;
	}

	/// <summary>
	/// A hooked command was run in the view, on the symbol the engine finds under the caret: Code
	/// Map opens the project's code map (Visual Studio's, when it has one), puts the symbol on it
	/// and marks it as the entity at the cursor; the symbol search lists the symbol's references
	/// through the engine's own search (Find Symbol Results).
	/// </summary>
	public void RegisterCodeMap(HookedVSCommand command, IVsTextView view, CompletionContext source, ICodeMapProvider map)
	{
		int line, column;
		if (ErrorHandler.Failed(view.GetCaretPos(out line, out column)))
			return;
		SourceFileManager.SymbolEntry[] symbols = FindSymbolsAt(new TextPoint(line, column), CompletionMode.TokenKind.Identifier, null, false, ScanMode.Default, ScanOptions.None, true, SymbolLookupMode.Normal);
		MethodSignature symbol = symbols != null && symbols.Length > 0 ? symbols[0].Info : null;
		if (command == HookedVSCommand.SymbolSearch && symbol != null)
			Navigate(symbol, ParseResult.NavigationKind.References);
		else if (command == HookedVSCommand.CodeMap && map != null)
		{
			ICodeMapWindow window = map.CreateOrGetCodeMapForCurrentProject();
			if (symbol == null)
				return;
			IOwnedCodeMapTransaction transaction = window.BeginTransaction();
			CodeMapCommandProvider.GetOrCreateNode(transaction, symbol.ToSearchOptions(), CodeMapCommandProvider.ToNodeType(symbol.Kind), Engine.Settings.CodeMap.StripScopeFromNodeNames);
			transaction.Complete();
			map.SetEntityAtCursorLocation(symbol.Id);
		}
	}

	/// <summary>
	/// Before a character is typed: the service neither indents the line itself (smart indent)
	/// nor keeps the completion list closed, so the flag is left as it is.
	/// </summary>
	public void QueryTypedChar(IVsTextView view, char ch, CompletionContext source, ref bool suppressCompletionList)
	{
	}

	/// <summary>
	/// The document was saved: the engine reads the saved file, so a live document is parsed
	/// again; an unloaded one (l) is parsed when it is shown again (IsSessionActive).
	/// </summary>
	public void QueryEnabled(out bool needsReparse)
	{
		needsReparse = !l;
	}

	/// <summary>
	/// Reformat: the service gives no edits (null), so the host changes nothing.
	/// </summary>
	public IEnumerable<KeyValuePair<TextSpan, string>> GetTaggedSpans(IVsTextView view, CompletionContext source, TextSpan span, bool keepOtherTags)
	{
		return null;
	}

	/// <summary>
	/// Smart indent: the service computes no indent (null), so the host keeps its own.
	/// </summary>
	public string GetCompletionText(IVsTextView view, CompletionContext source, int line, int tabSize, bool useTabs, out string additionalEnterText)
	{
		additionalEnterText = null;
		return null;
	}

	/// <summary>
	/// Set while the completion list types the opening bracket of the call it inserted
	/// (CppCompletionSet).
	/// </summary>
	public bool Retrigger { get; set; }

	DateTime _TooltipsBlockedUntil = DateTime.MinValue;

	/// <summary>
	/// After the completion list has typed an opening bracket, quick-info tooltips stay away for a
	/// moment so they do not cover the argument hints that the bracket opens.
	/// </summary>
	public void BlockTooltipsTemporarily(char bracket)
	{
		_TooltipsBlockedUntil = DateTime.Now.AddMilliseconds(TooltipBlockMilliseconds);
	}

	const int TooltipBlockMilliseconds = 1000;

	public bool TooltipsBlocked
	{
		get { return DateTime.Now < _TooltipsBlockedUntil; }
	}

	/// <summary>
	/// The view is gone: the engine stops tracking the document and its last parse is dropped.
	/// </summary>
	public void Dispose()
	{
		Engine.UntrackDocument(_Node);
		Unload();
		TagHost = null;
	}
}
