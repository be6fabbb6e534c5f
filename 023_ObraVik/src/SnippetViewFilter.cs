/*
 * Puts a command filter in front of an editor text view for a custom language service. Commands
 * flow through HandlePreExec, then ExecCommand, then HandlePostExec, and QueryCommandStatus
 * reports which commands are enabled. At each step the source's optional analyzer
 * (_source.host.Analyzer) may intercept the command, and its absence always falls back to the base
 * ViewFilter behaviour. Code snippet insertion and surround-with are driven by the nested
 * SnippetExpansionClient. At most one client is held in _currentExpansionSession, and it is
 * disposed before being replaced or when the view closes.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;

internal class SnippetViewFilter : ViewFilter
{
    #region Instance fields
    /// <summary>
    /// Owning source, obtained by casting the window manager's source. Every method reaches the
    /// analyzer and the pending expansion data through it.
    /// </summary>
    private readonly LanguageSource _source;
    /// <summary>
    /// When set, typing a bracket over a selection wraps or unwraps the selected text (see
    /// TryModifySelectionWithBracketChar).
    /// </summary>
    private bool _callParameterSelectionEnabled;
    /// <summary>
    /// Command group owned by the analyzer. It stays Guid.Empty when no analyzer existed at
    /// construction.
    /// </summary>
    private readonly Guid _intelliSenseCommandSet;
    /// <summary>
    /// Set by QueryCommandStatus when it is asked about SuppressNullReferenceExceptionSettings in
    /// s_IntelliSenseCommandSet. Nothing in this class resets it.
    /// </summary>
    private bool _keyBindingEnabled;
    /// <summary>
    /// Cached lazily by the ExpansionManager property.
    /// </summary>
    private IVsExpansionManager m_expansionManager;
    /// <summary>
    /// Active snippet client. Any previous client is disposed before a new one is stored, so its
    /// expansion session is ended first.
    /// </summary>
    private SnippetExpansionClient _currentExpansionSession;
    #endregion

    const int SuppressNullReferenceExceptionSettings = 22036;
    /// <summary>
    /// Combined OLECMDF flags returned from QueryCommandStatus to report a command as both
    /// supported and enabled.
    /// </summary>
    const int CommandSupportedAndEnabled = (int)(Microsoft.VisualStudio.OLE.Interop.OLECMDF.OLECMDF_SUPPORTED | Microsoft.VisualStudio.OLE.Interop.OLECMDF.OLECMDF_ENABLED);
    const uint ForwardedEditorCommandId = 150;
    const uint SymbolSearchCommandId = 138;
    const uint InsertSnippetCommandId = 323;
    const uint SurroundWithCommandId = 1561;
    const uint AlternatePasteCommandId = 655;
    const uint CodeMapCommandId = 35113;
    const uint MagicCommandId = 1;
    const uint FindWordFlag = 8;

    #region constructor
    public SnippetViewFilter(CodeWindowManager mgr, IVsTextView view, bool enableBracketWrapping) : base(mgr, view)
    {
        _callParameterSelectionEnabled = enableBracketWrapping;
        _source = mgr.Source as LanguageSource;

        // The analyzer may be absent, in which case the command group is left empty.
        var s = _source.host.Analyzer;
        if (s != null)
            _intelliSenseCommandSet = s.CommandGroupId;
    }
    #endregion

    #region Private Methods
    private static void Swap(ref int a, ref int b)
    {
        var buf = a;
        a = b;
        b = buf;
    }

    /// <summary>
    /// Re-issues the standard Paste command through this filter's own ExecCommand. It is passed as
    /// a ThreadStart delegate to the analyzer's TryInvokeOnUiThread.
    /// </summary>
    private void ExecutePaste()
    {
        Guid group = typeof(VSConstants.VSStd97CmdID).GUID;
        ExecCommand(ref group, (uint)VSConstants.VSStd97CmdID.Paste, 0, IntPtr.Zero, IntPtr.Zero);
    }
    #endregion


    public override void OnSetFocus(IVsTextView pView)
    {
        base.OnSetFocus(pView);
        _source.host.Analyzer?.CloseView(pView);
    }

    /// <summary>
    /// Returning true marks the command as fully handled, so the base filter does not process it.
    /// Every path that does not return early ends in base.HandlePreExec.
    /// </summary>
    public override bool HandlePreExec(ref Guid guidCmdGroup, uint nCmdId, uint nCmdExecOpt,
        IntPtr pvaIn, IntPtr pvaOut)
    {
        // The analyzer's QueryTypedChar may set this. If it does, the command is treated as
        // handled and the base pre-exec step is skipped.
        bool refreshTextAfterwards = false;

        var prov = _source.host.Analyzer;

        if (guidCmdGroup == VSConstants.VSStd2K)
        {
            if (nCmdId == ForwardedEditorCommandId)
                base.Source.OnCommand(TextView, (VSConstants.VSStd2KCmdID)nCmdId, '\0');

            if (nCmdId == (uint)VSConstants.VSStd2KCmdID.RETURN)
            {
                // While a snippet expansion is live, Return ends it without leaving the caret and
                // the keystroke is consumed. Only when no expansion is live is Return passed to
                // the analyzer as a typed newline.
                if (_currentExpansionSession?.CancelExpansion() == true)
                    return true;

                prov?.QueryTypedChar(TextView, '\n', _source, ref refreshTextAfterwards);
            }

            if (_currentExpansionSession != null)
            {
                if (nCmdId == (uint)VSConstants.VSStd2KCmdID.TAB || nCmdId == (uint)VSConstants.VSStd2KCmdID.BACKTAB)
                {
                    // Tab moves forward and BackTab moves backward between snippet fields. If the
                    // client has no live expansion session, MoveToExpansionField returns false and
                    // the keystroke continues on.
                    if (_currentExpansionSession.MoveToExpansionField(nCmdId == (uint)VSConstants.VSStd2KCmdID.BACKTAB))
                        return true;
                }
            }

            // A pending expansion, meaning a path stored on the source, turns a Tab into snippet
            // insertion over _source.expansionSpan. This needs an analyzer, because the analyzer
            // supplies the language service id.
            if (_source.expansion.path != null)
                if (nCmdId == (uint)VSConstants.VSStd2KCmdID.TAB && prov != null)
                {
                    _currentExpansionSession?.Dispose();

                    IVsTextLines lines;
                    TextView.GetBuffer(out lines);
                    if (lines is IVsExpansion)
                    {
                        var exp = _source.expansion;
                        var newSession = new SnippetExpansionClient(_source, TextView, lines as IVsExpansion, prov.ServiceId, _source.expansionSpan, false);
                        _currentExpansionSession = newSession;
                        // Inserts the stored snippet by title and path. The source's expansion is
                        // then reset to a fresh VsExpansion, so the same snippet is not inserted
                        // again on the next Tab.
                        newSession.OnItemChosen(exp.title, exp.path);

                        _source.expansion = new VsExpansion();
                        return true;
                    }
                }
        }
        else if ((guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID && nCmdId == AlternatePasteCommandId) ||
            guidCmdGroup == s_MagicIDs && nCmdId == MagicCommandId)
        {
            // For the alternate paste command or the command in s_MagicIDs, the analyzer may run
            // the paste on the UI thread. The command counts as handled only if
            // TryInvokeOnUiThread returns true.
            if (prov != null && prov.TryInvokeOnUiThread(TextView, _source, new ThreadStart(ExecutePaste)))
                return true;
        }

        try
        {
            if (guidCmdGroup == VSConstants.VSStd2K && nCmdId == (uint)VSConstants.VSStd2KCmdID.TYPECHAR)
            {
                // For TYPECHAR the input variant holds the character code. It is read as a ushort
                // and then narrowed to char.
                char ch = (char)(ushort)Marshal.GetObjectForNativeVariant(pvaIn);
                prov?.QueryTypedChar(TextView, ch, _source, ref refreshTextAfterwards);
                // Bracket wrapping runs only after the analyzer has seen the character. If the
                // selection was replaced, the character itself is not inserted.
                if (_callParameterSelectionEnabled && TryModifySelectionWithBracketChar(ch))
                    return true;
            }
        }
        catch
        {
        }

        if (refreshTextAfterwards)
            return true;
        return base.HandlePreExec( ref guidCmdGroup, nCmdId, nCmdExecOpt, pvaIn, pvaOut);
    }

    /// <summary>
    /// Reports command availability. Some commands are enabled only when the analyzer asks for them
    /// to be suppressed through ShouldSuppressCommand. Commands not matched here are left to the
    /// base filter.
    /// </summary>
    protected override int QueryCommandStatus(ref Guid guidCmdGroup, uint nCmdID)
    {
        var prov = _source.host.Analyzer;

        if (guidCmdGroup == s_CodeMapCommandSet && nCmdID == CodeMapCommandId
            && prov != null && prov.ShouldSuppressCommand(HookedVSCommand.CodeMap, TextView, _source))
            return CommandSupportedAndEnabled;

        if (guidCmdGroup == VSConstants.VSStd2K)
        {
            if(nCmdID == SymbolSearchCommandId && prov != null && prov.ShouldSuppressCommand(HookedVSCommand.SymbolSearch, TextView, _source))
                return CommandSupportedAndEnabled;

            // The forwarded editor command is always enabled. HandlePreExec passes it to
            // Source.OnCommand.
            if (nCmdID == ForwardedEditorCommandId)
                return CommandSupportedAndEnabled;

            // Insert Snippet and Surround With are offered only when the analyzer supplies a
            // non-empty language service id, because ExecCommand needs that id to open the snippet
            // picker.
            if ((nCmdID == InsertSnippetCommandId || nCmdID == SurroundWithCommandId) &&
                    prov != null && prov.ServiceId != Guid.Empty)
                return CommandSupportedAndEnabled;
        }
        else if (guidCmdGroup == _intelliSenseCommandSet)
        {
            // The service's parseCounter is compared with the command id. A value of 0 means no
            // command in this group is treated as the formatting command.
            int formattingCommandId = ((Source.LanguageService as CodeLanguageService).parseCounter);
            if (formattingCommandId != 0 && (int)nCmdID == formattingCommandId)
            {
                // While _keyBindingEnabled is set and the service is not yet initialized, S_OK is
                // returned without the supported and enabled flags.
                if (_keyBindingEnabled && !(Source.LanguageService as CodeLanguageService).isInitialized)
                    return VSConstants.S_OK;

                if(prov != null && prov.ShouldSuppressCommand(HookedVSCommand.Reformat, TextView, _source))
                    return CommandSupportedAndEnabled;

                return VSConstants.S_OK;
            }
            else if (prov != null)
                return prov.GetCommandState(TextView, _source, nCmdID);
        }

        if (guidCmdGroup == s_IntelliSenseCommandSet && nCmdID == SuppressNullReferenceExceptionSettings)
        {
            _keyBindingEnabled = true;
            if (prov != null && prov.ShouldSuppressCommand(HookedVSCommand.Reformat, TextView, _source))
            {
                return CommandSupportedAndEnabled;
            }
        }
        else if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
        {
            // Find References is always reported as available. Go To Reference reports E_FAIL.
            if(nCmdID == (uint)VSConstants.VSStd97CmdID.FindReferences)
                return CommandSupportedAndEnabled;
            else if(nCmdID == (uint)VSConstants.VSStd97CmdID.GotoRef)
                return VSConstants.E_FAIL;
        }

        if (guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID && nCmdID == AlternatePasteCommandId && prov != null)
            return CommandSupportedAndEnabled;

        return base.QueryCommandStatus(ref guidCmdGroup, nCmdID);
    }

    /// <summary>
    /// Resolves the expansion manager from the text manager service on first use and caches it. If
    /// the service cannot be obtained, it returns null without caching, so a later call tries
    /// again.
    /// </summary>
    private IVsExpansionManager ExpansionManager
    {
        get
        {
            if (m_expansionManager == null)
            {
                var textManager = _source.LanguageService.GetService(typeof(SVsTextManager)) as IVsTextManager2;
                if (textManager == null)
                    return null;

                textManager.GetExpansionManager(out m_expansionManager);
            }
            return m_expansionManager;
        }
    }

    /// <summary>
    /// Executes commands. Snippet, code-map and analyzer-group commands are handled here, and
    /// everything else is delegated to the base filter.
    /// </summary>
    protected override int ExecCommand ( ref Guid guidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut )
    {
        bool isTextChange = false;

        if(guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
        {
            // Undo and Redo raise the service's completionState for the whole duration of the
            // command. The finally block lowers it again, even when the command throws.
            if(nCmdID == (uint)VSConstants.VSStd97CmdID.Undo || nCmdID == (uint)VSConstants.VSStd97CmdID.Redo)
            {
                isTextChange = true;
                (Source.LanguageService as CodeLanguageService).completionState++;
            }
        }

        var prov = _source.host.Analyzer;

        // The code-map and symbol-search commands hand the service's CodeMap to the analyzer and
        // return at once, without reaching the base filter.
        if(prov != null && guidCmdGroup == s_CodeMapCommandSet && nCmdID == CodeMapCommandId)
        {
            prov.RegisterCodeMap(HookedVSCommand.CodeMap, TextView, _source, (Source.LanguageService as CodeLanguageService).CodeMap);
            return VSConstants.S_OK;
        }
        else if(guidCmdGroup == VSConstants.VSStd2K && nCmdID == SymbolSearchCommandId && prov != null)
        {
            prov.RegisterCodeMap(HookedVSCommand.SymbolSearch, TextView, _source, (Source.LanguageService as CodeLanguageService).CodeMap);
            return VSConstants.S_OK;
        }
        else if (guidCmdGroup == VSConstants.VSStd2K && (nCmdID == InsertSnippetCommandId || nCmdID == SurroundWithCommandId) && prov != null)
        {
            var guid = prov.ServiceId;
            if(guid != Guid.Empty)
		    {
                IVsTextLines lines;
                TextView.GetBuffer(out lines);
                TextSpan[] span = new TextSpan[1];
                // The snippet picker opens only if the current selection span can be read, the
                // buffer supports expansions, and an expansion manager is available. The selection
                // becomes the span the snippet replaces.
                if (ErrorHandler.Succeeded(TextView.GetSelectionSpan(span)) && lines is IVsExpansion && ExpansionManager != null)
                {
                    _currentExpansionSession?.Dispose();
                    // For Surround With, the new client captures the selected text when an item is
                    // chosen and puts it back into the snippet after insertion.
                    bool isSnippetSurroundCommand = nCmdID == SurroundWithCommandId;
                    var newSession = new SnippetExpansionClient(_source, TextView, lines as IVsExpansion, guid, span[0], isSnippetSurroundCommand);
                    _currentExpansionSession = newSession;

                    // After the insertion UI is invoked, execution does not return. It falls
                    // through to the try block and finally to base.ExecCommand.
                    ExpansionManager.InvokeInsertionUI(
                        TextView,
                        newSession,
                        guid,
                        null,
                        0,
                        0,
                        null,
                        0,
                        0,
                        isSnippetSurroundCommand ? "Surround With" : "Insert Snippet",
                        null);
                }
            }
        }

        try
        {
            // Commands in the analyzer's group go entirely to the analyzer when there is one.
            // Without an analyzer, they fall through to the base filter.
            if(guidCmdGroup == _intelliSenseCommandSet)
            {
                if(prov != null)
                    return prov.ExecuteCommand(TextView, _source, nCmdID, nCmdexecopt, pvaIn, pvaOut);
            }
            else if(guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID && nCmdID == (uint)VSConstants.VSStd97CmdID.FindReferences)
                HandleGoto((VSConstants.VSStd97CmdID)nCmdID);

            if(guidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
            {
                if (nCmdID == (uint)VSConstants.VSStd97CmdID.Copy || nCmdID == (uint)VSConstants.VSStd97CmdID.Cut)
                {
                    // For Copy and Cut, an analyzer property is read before the base command runs
                    // and written back afterwards. The base command's result is returned
                    // unchanged.
                    object ctx = null;

                    if (prov != null)
                        prov.GetPropertyValue(TextView, Source as CompletionContext, out ctx);

                    int startResult = base.ExecCommand(ref guidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);

                    if (prov != null)
                        prov.SetPropertyValue(TextView, Source as CompletionContext, ctx);

                    return startResult;
                }
            }

            return base.ExecCommand(ref guidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
        }
        finally
        {
            if (isTextChange)
                (Source.LanguageService as CodeLanguageService).completionState--;
        }
    }

    /// <summary>
    /// Runs after the base handling has completed, so the buffer already holds the command's
    /// effect.
    /// </summary>
    public override void HandlePostExec(ref Guid guidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut, bool isSuccessful)
    {
        base.HandlePostExec(ref guidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut, isSuccessful);

        if (guidCmdGroup == VSConstants.VSStd2K && nCmdID == (uint)VSConstants.VSStd2KCmdID.RETURN)
        {
            // The newline is reported to the analyzer after Return has been applied. The analyzer
            // was already queried for it in HandlePreExec.
            _source.host.Analyzer?.HandleTypedChar(TextView, '\n', _source);
        }
        else if((guidCmdGroup == VSConstants.VSStd2K && nCmdID == (uint)VSConstants.VSStd2KCmdID.PASTE)
                || (guidCmdGroup == VSConstants.GUID_VSStandardCommandSet97 && nCmdID == (uint)VSConstants.VSStd97CmdID.Paste))
        {
            // Only the first line-change entry is used. Its start and new end bound the pasted
            // text, and nothing is done when the source has recorded no changes.
            var buf = _source.LineChanges;
            if (buf == null || buf.Length == 0)
                return;

            var prov = _source.host.Analyzer;
            if (prov != null)
            {
                // The span runs from the change's start to its new end. The analyzer returns edits
                // for that range, and they are applied to the view.
                var edits = prov.GetTaggedSpans(TextView, _source, new TextSpan
                {
                    iStartLine = buf[0].iStartLine,
                    iStartIndex = buf[0].iStartIndex,
                    iEndLine = buf[0].iNewEndLine,
                    iEndIndex = buf[0].iNewEndIndex
                }, true);

                if (edits != null)
                    _source.ApplyTextEdits(edits, TextView);
            }
        }
    }

    #region UI Enhancements
    //Returns true if replacement was done, and the caller doesn't have to call the base method
    private bool TryModifySelectionWithBracketChar(char typedChar)
    {
        char open = '\0', close = '\0';
        bool shouldAdd;
        switch (typedChar)
        {
            case '{':
                open = '{';
                close = '}';
                shouldAdd = true;
                break;

            case '}':
                open = '{';
                close = '}';
                shouldAdd = false;
                break;

            case '(':
                open = '(';
                close = ')';
                shouldAdd = true;
                break;

            case ')':
                open = '(';
                close = ')';
                shouldAdd = false;
                break;

            default:
                return false;
        }

        int line, index, endLine, endIndex;
        bool inverted = false;


        // An exception here or in the calls below escapes to HandlePreExec's catch.
        ErrorHandler.ThrowOnFailure(TextView.GetSelection(out line, out index, out endLine, out endIndex));
        if (line == endLine && index == endIndex)
            return false;

        // A selection made backwards has its anchor after the caret. Start and end are swapped so
        // ReplaceLines gets an ordered range, and the swap is undone before the selection is
        // restored.
        if (line > endLine || (line == endLine && index > endIndex))
        {
            Swap(ref line, ref endLine);
            Swap(ref index, ref endIndex);
            inverted = true;
        }

        string text;
        ErrorHandler.ThrowOnFailure(TextView.GetSelectedText(out text));
        if (shouldAdd)
            text = open + text + close;
        else
        {
            // Unwrapping requires the selected text to be at least two characters long, to start
            // with the opening bracket and to end with the closing one. Otherwise nothing is
            // changed.
            if (text.Length < 2 || text[0] != open || text[text.Length - 1] != close)
                return false;

            text = text.Substring(1, text.Length - 2);
        }

        IVsTextLines lines;
        ErrorHandler.ThrowOnFailure(TextView.GetBuffer(out lines));

        TextSpan[] newSpan = new TextSpan[1];
        // ReplaceLines takes a BSTR pointer, so the text is marshalled and then freed in finally,
        // whether or not the call fails.
        IntPtr p = Marshal.StringToBSTR(text);
        try
        {
            ErrorHandler.ThrowOnFailure(lines.ReplaceLines(
                    line, index,
                    endLine, endIndex,
                    p,
                    text.Length,
                    newSpan));

        }
        finally
        {
            Marshal.FreeBSTR(p);
        }

        //Now adjust the selection accordingly
        if (shouldAdd)
            endIndex += (line == endLine) ? 2 : 1;
        else
            endIndex -= (line == endLine) ? 2 : 1;

        if (inverted)
        {
            Swap(ref line, ref endLine);
            Swap(ref index, ref endIndex);
        }

        ErrorHandler.ThrowOnFailure(TextView.SetSelection(line, index, endLine, endIndex));
        return true;
    }
    #endregion

    /// <summary>
    /// Records the goto kind on the source and logs the request before the base filter performs the
    /// navigation.
    /// </summary>
    public override void HandleGoto(VSConstants.VSStd97CmdID typeOfGoto)
    {
        if (Source is LanguageSource)
            (Source as LanguageSource).commandId = typeOfGoto;

        if (Source.LanguageService is CodeLanguageService)
            (Source.LanguageService as CodeLanguageService).Host.LogInfo("GoTo request: " + typeOfGoto.ToString());

        base.HandleGoto(typeOfGoto);
    }

    public override void OnChangeCaretLine(IVsTextView iVsTextView, int iNewLine, int iOldLine)
    {
        base.OnChangeCaretLine(iVsTextView, iNewLine, iOldLine);
        _source.host.Analyzer?.MoveCaret(iVsTextView, _source, iNewLine, iOldLine);
    }


    /// <summary>
    /// When FindWordFlag is set, the analyzer is asked for the word at the point. Its span is used
    /// only if a result was found and it contains the requested point; otherwise the base extent
    /// logic runs.
    /// </summary>
    public override int GetWordExtent(int iLine, int iIndex, uint dwFlags, TextSpan[] aWordExtent)
    {
        if ((dwFlags & FindWordFlag) != 0)
        {
            var prov = _source.host.Analyzer;
            if (prov != null)
            {
                var req = new TextPoint(iLine, iIndex);
                var res = prov.CreateSession(TextView, _source, req);
                if (res.IsFound() && res.Contains(req))
                {
                    aWordExtent[0] = res.GetSpan();
                    return VSConstants.S_OK;
                }
            }
        }

        return base.GetWordExtent(iLine, iIndex, dwFlags, aWordExtent);
    }

    /// <summary>
    /// With an analyzer present, indentation is always done by the source and the base smart indent
    /// is skipped.
    /// </summary>
    public override bool HandleSmartIndent()
    {
        if (_source.host.Analyzer == null)
            return base.HandleSmartIndent();
        return _source.ApplyIndent(TextView);
    }

    public override bool CanReformat()
    {
        return true;
    }

    /// <summary>
    /// Ends any live snippet expansion, leaving the caret in place, after the base filter has
    /// closed.
    /// </summary>
    public override void Close()
    {
        base.Close();

        if (_currentExpansionSession != null)
        {
            _currentExpansionSession.Dispose();
            _currentExpansionSession = null;
        }
    }

    static readonly Guid s_IntelliSenseCommandSet = new Guid("{ddc7e0df-a9f6-4a8b-b7f0-7951e11d8386}");
    static readonly Guid s_MagicIDs = new Guid("{F00DE030-FB9B-4109-98B3-532608627B59}");
    static readonly Guid s_CodeMapCommandSet = new Guid("6cd672f5-9c1a-11d1-ade3-00c04fb6be4c");

    /// <summary>
    /// Callback object for one snippet insertion. It holds at most one expansion session, ends any
    /// previous session before starting a new one, and for Surround With carries the original
    /// selection text across the insertion.
    /// </summary>
    private class SnippetExpansionClient : IVsExpansionClient, IDisposable
    {
        #region Constructor
        public SnippetExpansionClient(LanguageSource source, IVsTextView view, IVsExpansion expansion, Guid langServiceGuid, TextSpan patchingSpan, bool isSurroundingPropagationNeeded)
        {
            m_expansion = expansion;
            m_icSnippetLanguageServiceGuid = langServiceGuid;
            m_source = source;
            m_view = view;
            m_patchingSpan = patchingSpan;
            m_isSurroundingPropagationNeeded = isSurroundingPropagationNeeded;
        }
        #endregion

        #region IVsExpansionClient Members
        public int EndExpansion()
        {
            // Called when the expansion finishes. Dropping the session here makes
            // MoveToExpansionField and CancelExpansion return false from then on.
            m_currentExpansionSession = null;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Only the first span in ts is formatted, using the analyzer's edits. S_OK is returned
        /// even when there is no analyzer.
        /// </summary>
        public int FormatSpan(IVsTextLines pBuffer, TextSpan[] ts)
        {
            var provider = m_source.host.Analyzer;
            if (provider != null)
            {
                var edits = provider.GetTaggedSpans(m_view, m_source, ts[0], true);
                if (edits != null)
                    m_source.ApplyTextEdits(edits, m_view);
            }

            return VSConstants.S_OK;
        }

        public int GetExpansionFunction(MSXML.IXMLDOMNode xmlFunctionNode, string bstrFieldName, out IVsExpansionFunction pFunc)
		{
			pFunc = null;
			return VSConstants.S_OK;
		}

        public int IsValidKind(IVsTextLines pBuffer, TextSpan[] ts, string bstrKind, out int pfIsValid)
        {
            // Every snippet kind and type is accepted.
            pfIsValid = 1;
            return VSConstants.S_OK;
        }

        public int IsValidType(IVsTextLines pBuffer, TextSpan[] ts, string[] rgTypes, int iCountTypes, out int pfIsValidType)
        {
            pfIsValidType = 1;
            return VSConstants.S_OK;
        }

        public int OnAfterInsertion(IVsExpansionSession pSession)
        {
            // Surround With only. The inserted snippet's end span is replaced with the text
            // selected before insertion, and the new span is then formatted by FormatSpan.
            if (m_isSurroundingPropagationNeeded && m_previouslySelectedText != null)
            {
                TextSpan[] totalSpan = new TextSpan[1];
                IVsTextLines buf;
                if (ErrorHandler.Succeeded(pSession.GetEndSpan(totalSpan)) && ErrorHandler.Succeeded(m_view.GetBuffer(out buf)))
                {
                    IntPtr p = Marshal.StringToBSTR(m_previouslySelectedText);
                    TextSpan[] newSpan = new TextSpan[1];
                    var span = totalSpan[0];
                    int hr = buf.ReplaceLines(span.iStartLine, span.iStartIndex, span.iEndLine, span.iEndIndex, p, m_previouslySelectedText.Length, newSpan);
                    Marshal.FreeBSTR(p);
                    if (ErrorHandler.Succeeded(hr))
                    {
                        FormatSpan(buf, newSpan);
                    }
                }
            }

            return VSConstants.S_OK;
        }

        public int OnBeforeInsertion(IVsExpansionSession pSession)
        {
            return VSConstants.S_OK;
        }

        public int OnItemChosen(string pszTitle, string pszPath)
        {
            if (m_currentExpansionSession != null)
            {
                // Passing 1 ends the previous session while leaving the caret where it is.
                m_currentExpansionSession.EndCurrentExpansion(1/*leaveCaret*/);
                m_currentExpansionSession = null;
            }

            // The selection is captured before InsertNamedExpansion replaces it. OnAfterInsertion
            // needs this text.
            if (m_isSurroundingPropagationNeeded)
                m_view.GetTextStream(m_patchingSpan.iStartLine, m_patchingSpan.iStartIndex, m_patchingSpan.iEndLine, m_patchingSpan.iEndIndex, out m_previouslySelectedText);

            return m_expansion.InsertNamedExpansion(
                   pszTitle,				// expansion title to insert
                   pszPath,                // path to the XML file with the snippet definition
                   m_patchingSpan,
                   this,                   // callback object (this)
                   m_icSnippetLanguageServiceGuid,
                   0,                      // fShowDisambiguationUI == false
                   out m_currentExpansionSession);  // Current snippet expansion session
        }

        /// <summary>
        /// When only spaces and tabs precede the caret on its line, the caret moves to column 0 and
        /// the source re-indents the line. Otherwise the caret is left alone.
        /// </summary>
        public int PositionCaretForEditing(IVsTextLines pBuffer, TextSpan[] ts)
        {
            int line, col;
            if (ErrorHandler.Failed(m_view.GetCaretPos(out line, out col)))
                return VSConstants.S_OK;

            string text;
            m_view.GetTextStream(line, 0, line, col, out text);
            if (text == null)
                return VSConstants.S_OK;

            foreach (var ch in text)
                if (ch != ' ' && ch != '\t')
                    return VSConstants.S_OK;

            m_view.SetCaretPos(line, 0);
            m_source.ApplyIndent(m_view);
            return VSConstants.S_OK;
        }

        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            if (m_currentExpansionSession != null)
            {
                m_currentExpansionSession.EndCurrentExpansion(1/*leaveCaret*/);
                m_currentExpansionSession = null;
            }
        }

        #endregion

        /// <summary>
        /// Returns false when no expansion session is live, so the caller lets Tab act normally.
        /// </summary>
        public bool MoveToExpansionField(bool isBackward)
        {
            if (m_currentExpansionSession == null)
                return false;

            if (isBackward)
                m_currentExpansionSession.GoToPreviousExpansionField();
            else
                m_currentExpansionSession.GoToNextExpansionField(0 /*fCommitIfLast == 0 */);

            return true;
        }

        /// <summary>
        /// Passing 0 ends the expansion without leaving the caret in place. Returning true tells
        /// HandlePreExec to consume the Return key.
        /// </summary>
        public bool CancelExpansion()
        {
            if (m_currentExpansionSession == null)
                return false;

            m_currentExpansionSession.EndCurrentExpansion(0 /* do not leave caret */);
            m_currentExpansionSession = null;
            return true;
        }


        private readonly IVsExpansion m_expansion;
        private readonly Guid m_icSnippetLanguageServiceGuid;
        private readonly TextSpan m_patchingSpan;
        private IVsExpansionSession m_currentExpansionSession;
        private LanguageSource m_source;
        private IVsTextView m_view;
        private readonly bool m_isSurroundingPropagationNeeded;
        private string m_previouslySelectedText;
    }
}
