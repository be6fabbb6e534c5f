/*
 * Connects one Visual Studio text buffer's editing, parsing, completion, brace matching, method
 * tips, commenting, reformatting and outlining to the analyzer that the host SourceBuffer exposes,
 * and uses the base Source behavior in several places when there is no analyzer. Keystrokes arrive
 * through OnCommand and OnChangeLineText. Parse requests go out through CreateAuthoringSink and
 * BeginParse, and their results return to callbacks that mostly act only when the request
 * timestamp still equals ChangeCount. The nested ParseSink gathers brace spans, outline regions
 * and hidden regions during a parse, and those callbacks copy them into the editor. A smart-tag
 * backend is found by reflection through the editor buffer's property bag, and Dispose releases it
 * together with the method-tip provider handle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;
using VSOLE = Microsoft.VisualStudio.OLE.Interop;

/// <summary>
/// The CompletionContext members forward to the base Source. The smart-tag client interface lets a
/// backend that appears after construction trigger AttachSmartTagBackend again.
/// </summary>
class LanguageSource : Microsoft.VisualStudio.Package.Source, CompletionContext, Dravidor.LanguageServices.Interfaces.IUniversalSmartTagBackendClient
{
	protected CommentInfo commentInfo;

	public event EventHandler Disposed;

	public readonly string filePath;

	public readonly SourceBuffer host;

	/// <summary>
	/// Cleared with Interlocked.Exchange in Dispose, so at most one caller disposes the handle.
	/// </summary>
	public ParseResult.IMethodTipSource providerHandle;

	/// <summary>
	/// Client cookie placed in every NewHiddenRegion built here and in ParseSink.
	/// </summary>
	public readonly uint hiddenRegionCookie;

	TextLineChange[] _LineChanges;
	Microsoft.VisualStudio.Package.CompletionSet _CompletionSet;
	/// <summary>
	/// Holds the typed character only while base.OnCommand runs and is '\0' at all other times.
	/// CreateAuthoringSink and MethodTip therefore see a nonzero value only during a typing
	/// command.
	/// </summary>
	char LastChar;
	MethodData _MethodData;
	/// <summary>
	/// Spans from the latest current brace-match parse. MatchBraces shows them again at once for
	/// the same token and line, before a new parse finishes.
	/// </summary>
	BraceMatchInfo _LastBraceMatch;
	public VSConstants.VSStd97CmdID commandId;
	IUniversalSmartTagBackend _SmartTagBackend;
	internal VsExpansion expansion;
	internal TextSpan expansionSpan;

	/// <summary>
	/// Position of the last member-select parse that was judged to be at a word start, or -1 for
	/// both. It lets a parse one column further on the same line keep that status.
	/// </summary>
	int _LastParseLine = -1;
	int _LastParseColumn = -1;
	/// <summary>
	/// Starts at (-1,-1) so the first caret position that OnCommand reads always counts as a move.
	/// </summary>
	TextPoint _LastCaretPosition = new TextPoint(-1, -1);

	public LanguageSource(Microsoft.VisualStudio.Package.LanguageService service, IVsTextLines textLines, Microsoft.VisualStudio.Package.Colorizer colorizer, CommentInfo commentInfo, SourceBuffer host) : base(service, textLines, colorizer)
	{
		this.commentInfo = commentInfo;
		this.host = host;
		filePath = GetFilePath();
		AttachSmartTagBackend();
		try
		{
			// Reads the base class's non-public static HiddenRegionCookie, so hidden regions built
			// here carry the same client cookie as the base class. Any failure leaves the fixed
			// fallback value.
			object VarWrap = typeof(Microsoft.VisualStudio.Package.Source).GetField("HiddenRegionCookie", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			// A boxed value can only be unboxed to its exact type, so it is unboxed as int and
			// then converted to uint.
			hiddenRegionCookie = (uint)(int)VarWrap;
		}
		catch
		{
			hiddenRegionCookie = 0x19;
		}
	}

	/// <summary>
	/// Returns at once if a backend is already attached. It reads the editor text buffer stored
	/// under a fixed key in the IVsTextLines user data, then calls the first non-generic
	/// GetProperty on its Properties bag with the backend interface type as key. If that yields
	/// nothing or throws, it registers this object under the client interface type with
	/// AddProperty, so the backend can call OnBackendAvailable later. Nothing happens when the
	/// analyzer or its smart-tag manager is null.
	/// </summary>
	void AttachSmartTagBackend()
	{
		if (_SmartTagBackend != null)
			return;

		var analyzer = host.Analyzer;
		IUniversalSmartTagManager manager = analyzer?.SmartTagManager;
		var userData = GetTextLines() as IVsUserData;
		if (userData != null && manager != null)
		{
			Guid key = new Guid("be120c41-d969-42a4-a4dd-912665a5bf13");
			userData.GetData(ref key, out object textBuffer);
			if (textBuffer != null)
			{
				try
				{
					object properties = textBuffer.GetType().GetProperty("Properties").GetValue(textBuffer, new object[0]);
					foreach (MethodInfo method in properties.GetType().GetMethods())
					{
						// Only the first matching overload is tried; an exception ends the search
						// instead of moving on to other overloads.
						if (!method.IsGenericMethod && method.Name == "GetProperty")
						{
							try
							{
								_SmartTagBackend = method.Invoke(properties, new object[] { typeof(IUniversalSmartTagBackend) }) as IUniversalSmartTagBackend;
								break;
							}
							catch
							{
								break;
							}
						}
					}

					if (_SmartTagBackend == null)
					{
						foreach (MethodInfo method in properties.GetType().GetMethods())
						{
							if (!method.IsGenericMethod && method.Name == "AddProperty")
							{
								method.Invoke(properties, new object[] { typeof(IUniversalSmartTagBackendClient), this });
								break;
							}
						}
					}
				}
				catch
				{
				}
			}
		}

		// A backend is only attached when a manager exists, because the lookup above runs only
		// then.
		if (_SmartTagBackend != null)
			_SmartTagBackend.AttachProvider(manager);
	}

	public override CommentInfo GetCommentFormat()
	{
		return commentInfo;
	}

	void FixUpTextSpan(ref TextSpan ts)
	{
		if (ts.iEndIndex == 0)
		{
			try
			{
				ts.iEndLine--;
				ts.iEndIndex = GetLineLength(ts.iEndLine);
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// The analyzer gets the first chance; when TryAdjustSpan returns true its adjusted span is
	/// returned and the base comment logic is skipped.
	/// </summary>
	public override TextSpan CommentSpan(TextSpan span)
	{
		if (host?.Analyzer?.TryAdjustSpan(this, ref span, true) == true)
			return span;
		FixUpTextSpan(ref span);
		return base.CommentSpan(span);
	}

	public override TextSpan UncommentSpan(TextSpan span)
	{
		// Saved because TryAdjustSpan may rewrite span through ref; when the analyzer handles the
		// span, this original span is returned instead of the adjusted one.
		var oldValue = TokenConverters.ToSpanData(span);
		if (host?.Analyzer?.TryAdjustSpan(this, ref span, false) == true)
			return TokenConverters.ToTextSpan(oldValue);

		FixUpTextSpan(ref span);
		return base.UncommentSpan(span);
	}

	/// <summary>
	/// Only ASCII digits, letters and underscore count, so non-ASCII letters are treated as
	/// non-identifier characters.
	/// </summary>
	internal static bool IsIdentifierChar(char c)
	{
		return (c >= '0' && c <= '9' || c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c == '_');
	}

	/// <summary>
	/// Each call first asks the analyzer to parse with the reason, ChangeCount and position. It
	/// then decides whether the position is at a word start, passes that flag to the ParseSink as
	/// atWordStart, and records the position for the next call.
	/// </summary>
	public override AuthoringSink CreateAuthoringSink(ParseReason reason, int line, int col)
	{
		var analyzer = host.Analyzer;

		if (reason == ParseReason.Goto && LanguageService is CodeLanguageService)
			(LanguageService as CodeLanguageService).Host.LogInfo("Preparing for GoTo parsing");

		analyzer?.RequestParse((ParseReasonWrapper)reason, ChangeCount, line, col, this);

		bool addChange = false;

		// Only member-select, complete-word and member-list reasons can set the flag; every other
		// reason resets the remembered position to -1.
		switch (reason)
		{
			case ParseReason.MemberSelect:
			case ParseReason.MemberSelectAndHighlightBraces:
			case ParseReason.CompleteWord:
			case ParseReason.DisplayMemberList:
				{
					// Any exception while reading the line leaves addChange false.
					try
					{
						string l = GetLine(line);
						if (l != null && col < l.Length)
						{
							// Word start cases: column 0 on an identifier character, or a
							// non-identifier character just before. For example, in "a.b" col 2 is
							// on 'b', with '.' before it.
							if (col == 0 && IsIdentifierChar(l[col]))
								addChange = true;
							else if (!IsIdentifierChar(l[col - 1]))
								addChange = true;
							else if (col >= 1 && col < l.Length && LastChar == l[col - 1] && reason == ParseReason.MemberSelectAndHighlightBraces && IsIdentifierChar(l[col]))
							{
								// Covers a just-typed character that begins a word. For example,
								// in " xy" col 2, 'x' at col 1 equals LastChar and col 0 is a
								// space.
								if (col < 2 || !IsIdentifierChar(l[col - 2]))
									addChange = true;
							}
						}

						// Continuation while typing: after a flagged parse at col c, a typed
						// character that parses at c+1 is flagged too. Typing "abc" therefore
						// keeps atWordStart true column by column.
						if (!addChange && _LastParseLine == line && _LastParseColumn == col - 1 && _LastParseColumn != -1 && LastChar != 0)
							addChange = true;
					}
					catch
					{
					}
					break;
				}
		}

		if (addChange)
		{
			_LastParseLine = line;
			_LastParseColumn = col;
		}
		else
		{
			_LastParseLine = _LastParseColumn = -1;
		}

		// The maximum error count comes from the language preferences.
		return new ParseSink(this, reason, line, col, (int)LanguageService.Preferences.MaxErrorMessages, addChange);
	}

	/// <summary>
	/// The provider handle is disposed and the smart-tag backend detached before base.Dispose.
	/// Disposed is raised last, after the base Source is torn down.
	/// </summary>
	public override void Dispose()
	{
		var handle = Interlocked.Exchange(ref providerHandle, null);
		if (handle != null)
			((IDisposable)handle).Dispose();

		if (_SmartTagBackend != null)
		{
			_SmartTagBackend.DetachProvider();
			_SmartTagBackend = null;
		}

		base.Dispose();
		Disposed?.Invoke(this, EventArgs.Empty);
	}

	public TextLineChange[] LineChanges
	{
		get { return _LineChanges; }
		private set { _LineChanges = value; }
	}

	/// <summary>
	/// Stores the change array for LineChanges, then forwards only the first change's start, old
	/// end and new end to the analyzer.
	/// </summary>
	public override void OnChangeLineText(TextLineChange[] lineChange, int last)
	{
		base.OnChangeLineText(lineChange, last);
		LineChanges = lineChange;
		if (lineChange != null && lineChange.Length != 0)
		{
			host.Analyzer?.HandleKeyDown(this,
				new TextPoint(lineChange[0].iStartLine, lineChange[0].iStartIndex),
				new TextPoint(lineChange[0].iOldEndLine, lineChange[0].iOldEndIndex),
				new TextPoint(lineChange[0].iNewEndLine, lineChange[0].iNewEndIndex),
				last != 0);
		}
	}

	/// <summary>
	/// The created set is kept so Completion can check whether it is displayed.
	/// </summary>
	public override Microsoft.VisualStudio.Package.CompletionSet CreateCompletionSet()
	{
		var service = LanguageService as CodeLanguageService;
		if (service != null && service.Host.IsEnabled)
			return _CompletionSet = new ListCompletionSet(LanguageService.GetImageList(), this);
		return _CompletionSet = base.CreateCompletionSet();
	}

	/// <summary>
	/// Typed characters and backspace (sent as '\b') reach the analyzer before the base handling
	/// runs. A caret move is reported through DetachView and clears the snippet expansion.
	/// </summary>
	public override void OnCommand(IVsTextView textView, VSConstants.VSStd2KCmdID command, char ch)
	{
		var analyzer = host.Analyzer;
		if (command == VSConstants.VSStd2KCmdID.TYPECHAR || command == VSConstants.VSStd2KCmdID.BACKSPACE)
			analyzer?.HandleTypedChar(textView, command == VSConstants.VSStd2KCmdID.BACKSPACE ? '\b' : ch, this);

		TextPoint caret = default(TextPoint);
		// Only a successful caret read at a position different from the last one counts as a move.
		if (analyzer != null && ErrorHandler.Succeeded(textView.GetCaretPos(out caret.Line, out caret.Column)) && !caret.Equals(_LastCaretPosition))
		{
			_LastCaretPosition = caret;
			analyzer.DetachView(textView, this, caret);
			expansion = default(VsExpansion);
		}

		try
		{
			// The finally block resets LastChar even when base.OnCommand throws, so a stale
			// character never leaks into later parses.
			if (command == VSConstants.VSStd2KCmdID.TYPECHAR)
				LastChar = ch;
			base.OnCommand(textView, command, ch);
		}
		finally
		{
			LastChar = '\0';
		}
	}

	/// <summary>
	/// While a ListCompletionSet is shown and its d flag is false, a MemberSelectAndHighlightBraces
	/// request is ignored rather than reopening the list.
	/// </summary>
	public override void Completion(IVsTextView textView, TokenInfo info, ParseReason reason)
	{
		if (reason == ParseReason.MemberSelectAndHighlightBraces)
		{
			if (_CompletionSet?.IsDisplayed ?? false)
			{
				if ((_CompletionSet as ListCompletionSet)?.d == false)
					return;
			}
		}
		base.Completion(textView, info, reason);
	}

	TokenSpan CompletionContext.GetTokenAt(int line, int col) => TokenConverters.ToTokenRecord(GetTokenInfo(line, col));

	/// <summary>
	/// Returns the colorizer state at the start of the line, or 0 when the buffer lacks
	/// IVsTextColorState or the query fails.
	/// </summary>
	public int GetColorState(int line)
	{
		var colorState = GetTextLines() as IVsTextColorState;
		if (colorState == null)
			return 0;
		if (ErrorHandler.Failed(colorState.GetColorStateAtStartOfLine(line, out int state)))
			return 0;
		return state;
	}

	/// <summary>
	/// Kept so OnMethodTipParsed can refresh or close the tip window.
	/// </summary>
	public override MethodData CreateMethodData()
	{
		return _MethodData = base.CreateMethodData();
	}

	/// <summary>
	/// A current parse that yields overloads refreshes the tip with the active parameter and a span
	/// built from the delimiter start. A current parse with no overloads dismisses the completor,
	/// and an outdated parse only closes an open tip. Exceptions are swallowed.
	/// </summary>
	void OnMethodTipParsed(Microsoft.VisualStudio.Package.ParseRequest req)
	{
		try
		{
			if (req.Timestamp == ChangeCount && _MethodData != null)
			{
				// Any Methods result that is not a MethodOverloads casts to null and leads to
				// DismissCompletor.
				var methods = req.Scope.GetMethods(req.Line, req.Col, null) as MethodOverloads;
				if (methods != null && methods.GetCount() > 0)
				{
					_MethodData.Refresh(req.View, methods, methods.ActiveParameter, new ReferenceQuery(methods.Delimiters.Start, methods.Delimiters.Start).GetSpan());
					return;
				}
				DismissCompletor();
			}
			else if (_MethodData != null && _MethodData.IsDisplayed)
				_MethodData.Close();
		}
		catch
		{
		}
	}

	/// <summary>
	/// Skipped while an identifier character is being typed. Outside typing LastChar is '\0', so
	/// the parse is requested.
	/// </summary>
	public override void MethodTip(IVsTextView textView, int line, int index, TokenInfo info)
	{
		if (IsIdentifierChar(LastChar))
			return;
		BeginParse(line, index, info, ParseReason.MethodTip, textView, new ParseResultHandler(OnMethodTipParsed));
	}

	/// <summary>
	/// With an enabled analyzer, the cached match is shown at once if it has the same token start
	/// and line. A new HighlightBraces parse is always started; without an analyzer the base
	/// implementation runs.
	/// </summary>
	public override void MatchBraces(IVsTextView textView, int line, int index, TokenInfo info)
	{
		if (host.Analyzer != null && host.Analyzer.IsEnabled)
		{
			var match = _LastBraceMatch;
			if (match != null && match.token != null && info != null && match.token.StartIndex == info.StartIndex && match.line == line && match.spans != null)
				textView.HighlightMatchingBrace((uint)LanguageService.Preferences.HighlightMatchingBraceFlags, (uint)match.spans.Length, match.spans);

			BeginParse(line, index, info, ParseReason.HighlightBraces, textView, new ParseResultHandler(OnBraceMatchParsed));
			return;
		}
		base.MatchBraces(textView, line, index, info);
	}

	/// <summary>
	/// Only a current parse whose ParseSink collected valid spans replaces the cache and highlights
	/// those spans.
	/// </summary>
	void OnBraceMatchParsed(Microsoft.VisualStudio.Package.ParseRequest req)
	{
		try
		{
			if (LanguageService != null && req.Timestamp == ChangeCount && req.Sink is ParseSink && (req.Sink as ParseSink).validSpans != null)
			{
				TextSpan[] spans = (req.Sink as ParseSink).validSpans.ToArray();
				_LastBraceMatch = new BraceMatchInfo { spans = spans, token = req.TokenInfo, line = req.Line };
				ErrorHandler.ThrowOnFailure(req.View.HighlightMatchingBrace((uint)LanguageService.Preferences.HighlightMatchingBraceFlags, (uint)spans.Length, spans));
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Records the request timestamp as LastParseTime. Outline and hidden regions are applied only
	/// for a current parse, with an error provider present, and when the sink's region tracker did
	/// not return true; a sink that is not a ParseSink counts as applicable. OnParseComplete is
	/// called either way.
	/// </summary>
	void OnBackgroundParseComplete(Microsoft.VisualStudio.Package.ParseRequest req)
	{
		try
		{
			if (LanguageService == null)
				return;

			LastParseTime = req.Timestamp;
			var sink = req.Sink as ParseSink;
			bool apply;
			if (sink == null)
				apply = true;
			else
				apply = sink.regionTracker?.a(this, req.View) != true;

			if (apply && req.Timestamp == ChangeCount)
			{
				if ((LanguageService as CodeLanguageService)?.errorProvider != null)
				{
					if (req.Sink is ParseSink)
						SetOutlineRegions((req.Sink as ParseSink).outlineRegions);

					if (req.Sink.ProcessHiddenRegions)
					{
						// The base sink keeps its hidden regions in a non-public field, which is
						// read by reflection; if it is missing or not an ArrayList, hidden regions
						// are skipped.
						var fi = typeof(Microsoft.VisualStudio.Package.AuthoringSink).GetField("hiddenRegions", BindingFlags.NonPublic | BindingFlags.Instance);
						if (fi != null)
						{
							object hr = fi.GetValue(req.Sink);
							if (hr is ArrayList)
								ProcessHiddenRegions((ArrayList)hr);
						}
					}
				}
			}

			LanguageService.OnParseComplete(req);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Parses only when the last active view shows this buffer. With code navigation support the
	/// request is built by hand, stamped with ChangeCount and run through AsyncGuiParse; otherwise
	/// the base overload is used. Both paths report to OnBackgroundParseComplete.
	/// </summary>
	public override void BeginParse()
	{
		var view = LanguageService.LastActiveTextView;
		if (view == null)
			return;

		if (ErrorHandler.Failed(view.GetBuffer(out var lines)) || lines != GetTextLines())
			return;

		IsDirty = false;
		if ((LanguageService as CodeLanguageService)?.Host?.SupportsCodeNavigation == true)
		{
			var req = LanguageService.CreateParseRequest(this, 0, 0, new TokenInfo(), GetText(), GetFilePath(), ParseReason.Check, view);
			req.Timestamp = ChangeCount;
			(LanguageService as CodeLanguageService).AsyncGuiParse(req, OnBackgroundParseComplete);
		}
		else
			BeginParse(0, 0, new TokenInfo(), ParseReason.Check, view, OnBackgroundParseComplete);
	}

	/// <summary>
	/// Each analyzer result maps a span to replacement text and is queued on mgr. A null result
	/// queues nothing, and base reformatting runs only when there is no analyzer.
	/// </summary>
	public override void ReformatSpan(EditArray mgr, TextSpan span)
	{
		var analyzer = host.Analyzer;
		if (analyzer != null)
		{
			var result = analyzer.GetTaggedSpans(mgr.TextView, this, span, false);
			if (result != null)
			{
				foreach (var r in result)
					mgr.Add(new EditSpan(r.Key, r.Value));
			}
		}
		else
			base.ReformatSpan(mgr, span);
	}

	/// <summary>
	/// Without a view, each edit is applied at once through SetText, one after another. With a
	/// view, all edits are gathered into one EditArray and applied together.
	/// </summary>
	public void ApplyTextEdits(IEnumerable<KeyValuePair<TextSpan, string>> edits, IVsTextView view)
	{
		if (edits == null)
			return;

		if(view == null)
			foreach (var e in edits)
				SetText(e.Key, e.Value);
		else
		{
			using (var eam = new EditArray(this, view, false, "Reformat code"))
			{
				foreach (var e in edits)
					eam.Add(new EditSpan(e.Key, e.Value));
				eam.ApplyEdits();
			}
		}
	}

	/// <summary>
	/// Any argument that is not a VsExpansion resets the stored expansion to a new default and
	/// leaves expansionSpan unchanged.
	/// </summary>
	public void SetExpansion(object expansion, TextSpan span)
	{
		if (expansion is VsExpansion)
		{
			this.expansion = (VsExpansion)expansion;
			expansionSpan = span;
		}
		else
			this.expansion = new VsExpansion();
	}

	/// <summary>
	/// Returns false when there is no analyzer or no suggested indent. The row's leading spaces and
	/// tabs are replaced only when they differ; for example, "  x" with indent "\t" replaces the
	/// first two characters.
	/// </summary>
	public bool ApplyIndent(IVsTextView textView)
	{

		var settings = LanguageService.Preferences;
		int tabSize = settings.IndentSize;
		bool useTabs = settings.InsertTabs;

		int row, col;
		ErrorHandler.ThrowOnFailure(textView.GetCaretPos(out row, out col));

		string additionalEnterString;
		var analyzer = host.Analyzer;
		if (analyzer == null)
			return false;

		var indent = analyzer.GetCompletionText(textView, this, row, tabSize, useTabs, out additionalEnterString);
		if (indent == null)
			return false;

		string activeLine = GetLine(row);
		int nonWhitespaceChar;
		for (nonWhitespaceChar = 0; nonWhitespaceChar < activeLine.Length; nonWhitespaceChar++)
		{
			if (activeLine[nonWhitespaceChar] != ' ' && activeLine[nonWhitespaceChar] != '\t')
				break;
		}

		if (indent != activeLine.Substring(0, nonWhitespaceChar))
			textView.ReplaceTextOnLine(row, 0, nonWhitespaceChar, indent, indent.Length);

		// The caret moves to the end of the indent only when it sits inside it and no extra line
		// is inserted.
		if (col < indent.Length && additionalEnterString == null)
			textView.SetCaretPos(row, indent.Length);

		// The extra string plus the previous line's newline is inserted at the row start, pushing
		// the current text down one line, and the caret lands after that string. This needs row >
		// 0 to borrow the newline.
		if (additionalEnterString != null && row > 0)
		{
			if (ErrorHandler.Succeeded(textView.GetBuffer(out var lines)))
			{
				var additionalText = additionalEnterString + GetNewLine(row - 1);
				var ar = new TextSpan[1];
				// ReplaceLines takes a BSTR, which is freed in finally even if the call throws.
				var bstr = Marshal.StringToBSTR(additionalText);
				try
				{
					lines.ReplaceLines(row, 0, row, 0, bstr, additionalText.Length, ar);
				}
				finally
				{
					Marshal.FreeBSTR(bstr);
				}
				textView.SetCaretPos(row, additionalEnterString.Length);
			}
		}
		return true;
	}

	public void OnBackendAvailable(Dravidor.LanguageServices.Interfaces.IUniversalSmartTagBackend backend)
	{
		AttachSmartTagBackend();
	}

	/// <summary>
	/// Null counts as no regions; the same spans go to host.Segments and to the error provider's
	/// SetErrors.
	/// </summary>
	public void SetOutlineRegions(FileSpan[] regions)
	{
		if (regions == null)
			regions = new FileSpan[0];
		host.Segments = regions;
		(LanguageService as CodeLanguageService)?.errorProvider?.SetErrors(regions, GetTextLines());
	}

	/// <summary>
	/// Builds a temporary base AuthoringSink only to collect NewHiddenRegion records, then reads
	/// them back through the non-public hiddenRegions field and applies them. IsCollapsed maps to
	/// state 0 and everything else to 1.
	/// </summary>
	public void AddHiddenRegions(List<ParseResult.OutlineRegion> hiddenRegions)
	{
		var sink = new Microsoft.VisualStudio.Package.AuthoringSink(ParseReason.Check, 0, 0, 0);
		sink.ProcessHiddenRegions = true;
		if (hiddenRegions != null)
			foreach (var h in hiddenRegions)
			{
				sink.AddHiddenRegion(new NewHiddenRegion() { dwBehavior = 0, dwState = (uint)(h.IsCollapsed ? 0 : 1), iType = 1, pszBanner = h.Banner, tsHiddenText = h.Span, dwClient = (IntPtr)hiddenRegionCookie });
			}

		var fi = typeof(Microsoft.VisualStudio.Package.AuthoringSink).GetField("hiddenRegions", BindingFlags.NonPublic | BindingFlags.Instance);
		if (fi != null)
		{
			object hr = fi.GetValue(sink);
			if (hr is ArrayList)
				ProcessHiddenRegions((ArrayList)hr);
		}
	}

	public void MatchBracesAtCaret(IVsTextView view)
	{
		if (view == null)
			return;
		if (ErrorHandler.Failed(view.GetCaretPos(out var line, out var col)))
			return;

		MatchBraces(view, line, col, GetTokenInfo(line, col));
	}

	/// <summary>
	/// CompletionContext members forward straight to the base Source methods.
	/// </summary>
	string CompletionContext.GetText() => base.GetText();
	string CompletionContext.GetLine(int lineNumber) => base.GetLine(lineNumber);
	string CompletionContext.GetText(int startLine, int startIndex, int endLine, int endIndex) => base.GetText(startLine, startIndex, endLine, endIndex);
	IVsTextLines CompletionContext.GetTextLines() => base.GetTextLines();
	int CompletionContext.ChangeCount => base.ChangeCount;
	int CompletionContext.GetLineCount() => base.GetLineCount();
	string CompletionContext.GetNewLine(int line) => base.GetNewLine(line);

	/// <summary>
	/// One sink per parse request, created by CreateAuthoringSink; the parser fills it and the
	/// parse callbacks read validSpans, outlineRegions and regionTracker back.
	/// </summary>
	public class ParseSink : AuthoringSink
	{
		public readonly LanguageSource owner;
		internal FileSpan[] outlineRegions;
		internal List<TextSpan> validSpans;
		public readonly bool atWordStart;
		internal RegionTracker regionTracker;

		public ParseSink(LanguageSource s, ParseReason reason, int line, int col, int max, bool wasChange) : base(reason, line, col, max)
		{
			owner = s;
			atWordStart = wasChange;
		}

		/// <summary>
		/// Keeps only spans that TextSpanHelper.ValidSpan accepts for the owner's buffer. The list
		/// is created lazily, so it stays null when nothing valid is added and OnBraceMatchParsed
		/// then does nothing.
		/// </summary>
		public void AddBraceSpans(TextSpan[] spans)
		{
			if (spans != null)
			{
				foreach (var ts in spans)
				{
					if (Microsoft.VisualStudio.Package.TextSpanHelper.ValidSpan(owner, ts))
					{
						if (validSpans == null)
							validSpans = new List<TextSpan>();
						validSpans.Add(ts);
					}
				}
			}
		}

		internal void SetRegions(FileSpan[] regions)
		{
			this.outlineRegions = regions;
		}

		/// <summary>
		/// ProcessHiddenRegions is set only when at least one region is added, so an empty list
		/// leaves the flag as it was. Exceptions are swallowed.
		/// </summary>
		public void AddRegions(List<ParseResult.OutlineRegion> hiddenRegions)
		{
			try
			{
				if (hiddenRegions == null)
					return;
				foreach (var h in hiddenRegions)
				{
					ProcessHiddenRegions = true;
					AddHiddenRegion(new NewHiddenRegion() { dwBehavior = 0, dwState = (uint)(h.IsCollapsed ? 0 : 1), iType = 1, pszBanner = h.Banner, tsHiddenText = h.Span, dwClient = (IntPtr)owner.hiddenRegionCookie });
				}
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Snapshot of one brace-match result, tied to the token and line it was computed for.
	/// </summary>
	private class BraceMatchInfo
	{
		public TextSpan[] spans;
		public TokenInfo token;
		public int line;
	}
}
