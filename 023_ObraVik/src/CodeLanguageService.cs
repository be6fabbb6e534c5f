/*
 * Hosts a language inside the Visual Studio package framework: it hands out per-buffer
 * SourceBuffer objects, runs parses for editor requests, feeds parser errors to the Error List and
 * reads font and colour settings for the engine's visuals. Text buffers map to SourceBuffer
 * instances in m_SourceDataFactories, and scanners, colorizers, sources, reparses, code maps and
 * error lists all go through that map. A SourceBuffer leaves the map, and is disposed, when it
 * reports back through ReleaseSourceData. InitializeServices fetches the running document table
 * that the save watcher and EnumerateRunningDocuments depend on, so it has to run before either is
 * used. Parses arrive either from the framework through ParseSource or from AsyncGuiParse, whose
 * single-slot background queue calls ParseWithScope on a worker thread and posts the callback to
 * the captured synchronization context.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Media.Imaging;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using GalleRio.CppEngine;
using LanguageServiceInterfaces;
using Dravidor.LanguageServices.Interfaces;
using ColorPair = GalleRio.CppEngine.ColorPair;

/// <summary>
/// Implements the package framework's language service together with immediate-window statement
/// completion and the engine's visual-settings interface; per-buffer work is delegated to the
/// wrapped language object and to SourceBuffer instances.
/// </summary>
internal class CodeLanguageService : Microsoft.VisualStudio.Package.LanguageService, LanguageServiceBase, IVsImmediateStatementCompletion, IVsImmediateStatementCompletion2, GalleRio.CppEngine.ICodeVisualSettingsProvider
{
    /// <summary>
    /// Supplies the name, scanner, parser, colour items and file filter; Dispose disposes it along
    /// with this service.
    /// </summary>
    private readonly LanguageBase m_Language;
    private IVsRunningDocumentTable m_RunningDocTable;
    /// <summary>
    /// Created only when the language reports itself available, so it can stay null for the whole
    /// lifetime.
    /// </summary>
    private RunningDocTableWatcher m_RdtEvents;

    /// <summary>
    /// Created in InitializeServices and set back to null in Dispose, which is why every caller
    /// checks it for null first.
    /// </summary>
    internal ErrorTaskProvider errorProvider;
    /// <summary>
    /// Any nonzero value makes IsCompletionEnabled report true.
    /// </summary>
    public int completionState;
    /// <summary>
    /// Stays null unless InitializeServices found both a provider on the language and the graph
    /// document manager service.
    /// </summary>
    internal ICodeMapProvider codeMapProvider;
    LanguagePreferences m_Preferences;
    /// <summary>
    /// Created lazily by the first AsyncGuiParse call and then reused for every later request.
    /// </summary>
    private BackgroundParseQueue m_GuiManager;
    public readonly Guid languageServiceId = new Guid("24892767-7D59-453F-81A3-8839FF9D3E7C");
    internal int parseCounter;
    internal bool isInitialized;
    private IVsUIShell m_UiShell;

    /// <summary>
    /// Category read for the "Plain Text" and "Selected Text" items in GetCodeVisualSettings and
    /// GetMemoryVisualSettings.
    /// </summary>
    public static readonly Guid CodeFontCategoryGuid = new Guid("{58E96763-1D3B-4E05-B6BA-FF7115FD0B7B}");
    /// <summary>
    /// Category read for the link colour; it holds the same value as the fallback GUID returned by
    /// GetFontCategoryGuid.
    /// </summary>
    public static readonly Guid UrlFontCategoryGuid = new Guid("{A27B4E24-A735-4D1D-B8E7-9716E1E3D8E0}");

    public override string Name { get => m_Language.LanguageName; }
    public LanguageBase Host => m_Language;

    /// <summary>
    /// One SourceBuffer per text buffer; GetSourceDataFactory adds entries on demand,
    /// ReleaseSourceData and Dispose remove and dispose them.
    /// </summary>
    private Dictionary<IVsTextLines, SourceBuffer> m_SourceDataFactories = new Dictionary<IVsTextLines, SourceBuffer>();
    /// <summary>
    /// One completion filter per view, added and removed only through InstallStatementCompletion.
    /// </summary>
    private Dictionary<IVsTextView, StatementCompletionFilter> m_ImmediateCommandSources = new Dictionary<IVsTextView, StatementCompletionFilter>();
    /// <summary>
    /// Holds contexts only for views whose buffers do not expose IVsUserData; access is serialized
    /// by locking the dictionary itself.
    /// </summary>
    private Dictionary<IVsTextView, StatementCompletionFilter.CompletionContext> m_CommandContexts = new Dictionary<IVsTextView, StatementCompletionFilter.CompletionContext>();

    public CodeLanguageService(LanguageBase l)
    {
        m_Language = l;
        // Registers this service with the language object so the language can call back into it.
        l.SetSource(this);
    }

    /// <summary>
    /// Subscribes to running document table events from construction until Dispose; OnAfterSave is
    /// the only callback that does work, the others just return S_OK.
    /// </summary>
    private class RunningDocTableWatcher : IDisposable, IVsRunningDocTableEvents
    {
        private CodeLanguageService m_Service;
        private uint m_EventCookie;

        public RunningDocTableWatcher(CodeLanguageService svc)
        {
            m_Service = svc;

            // With no table the cookie stays 0, which makes Dispose a no-op.
            if (m_Service.m_RunningDocTable != null)
                m_Service.m_RunningDocTable.AdviseRunningDocTableEvents(this, out m_EventCookie);
        }

        public void Dispose()
        {
            // Checking the cookie and zeroing it afterwards means a second Dispose does not
            // unadvise twice.
            if (m_Service.m_RunningDocTable != null && m_EventCookie != 0)
            {
                m_Service.m_RunningDocTable.UnadviseRunningDocTableEvents(m_EventCookie);
                m_EventCookie = 0;
            }
        }

        public int OnAfterAttributeChange(uint docCookie, uint grfAttribs) { return VSConstants.S_OK; }
        public int OnAfterDocumentWindowHide(uint docCookie, IVsWindowFrame pFrame) { return VSConstants.S_OK; }
        public int OnAfterFirstDocumentLock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining) { return VSConstants.S_OK; }

        /// <summary>
        /// Resolves the saved document's data object and, when it is a text buffer, lets the
        /// service decide whether it needs a reparse.
        /// </summary>
        public int OnAfterSave(uint docCookie)
        {
            string fileName;
            IVsHierarchy dmep;

            uint getpix, getvix, flags4, elementid;
            IntPtr docData = IntPtr.Zero;
            try
            {
                // GetDocumentInfo returns the document data as a raw IUnknown carrying a
                // reference, which the finally block releases whether or not it turned out to be a
                // text buffer.
                m_Service.m_RunningDocTable.GetDocumentInfo(docCookie, out getpix, out getvix, out flags4, out fileName, out dmep, out elementid, out docData);
                if (docData != IntPtr.Zero)
                {
                    // The cast yields null for document data that is not a text buffer, and such
                    // documents are skipped.
                    IVsTextLines vsTextLines = Marshal.GetObjectForIUnknown(docData) as IVsTextLines;
                    if (vsTextLines != null)
                        m_Service.OnDocSaved(vsTextLines);
                }
            }
            finally
            {
                if (docData != IntPtr.Zero) Marshal.Release(docData);
            }

            return VSConstants.S_OK;
        }

        public int OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow, IVsWindowFrame pFrame) { return VSConstants.S_OK; }
        public int OnBeforeLastDocumentUnlock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining) { return VSConstants.S_OK; }
    }

    /// <summary>
    /// Order matters: the error provider and the running document table must exist before the save
    /// watcher subscribes through the table.
    /// </summary>
    internal void InitializeServices()
    {
        errorProvider = new ErrorTaskProvider(this);
        // Stored for the watcher, OnAfterSave and EnumerateRunningDocuments, which all go through
        // this field.
        m_RunningDocTable = (IVsRunningDocumentTable)GetService(typeof(SVsRunningDocumentTable));

        if (m_Language.IsAvailable)
            m_RdtEvents = new RunningDocTableWatcher(this);

        m_UiShell = GetService(typeof(SVsUIShell)) as IVsUIShell;

        // The language's Code Map commands join Code Map's graph panes, where Visual Studio has Code Map.
        CompletionSource codeMap = m_Language.ProjectSettingsProvider;
        if (codeMap != null && GetService(typeof(Microsoft.VisualStudio.Progression.IGraphDocumentManager)) != null)
            codeMapProvider = new CodeMapProvider(Site, m_Language.GetType().GUID, codeMap.ProviderId, codeMap.Priority, codeMap.j, codeMap.Commands, m_Language.ReportError);

        GetIVsDebugger();
    }

    /// <summary>
    /// Keeps only the part before the first dot and parses it: "11.0" gives 11, "9" gives 9, while
    /// null, empty or non-numeric input such as "abc" gives 0.
    /// </summary>
    private static int ParseVersionString(string str)
    {
        int val = 0;
        if (string.IsNullOrEmpty(str)) return val;
        var i = str.IndexOf('.');
        if (i >= 0) str = str.Substring(0, i);
        int.TryParse(str, out val);
        return val;
    }

    /// <summary>
    /// Returns one category GUID when the environment's major version is 11 or higher and the other
    /// otherwise, including when DTE is unavailable.
    /// </summary>
    public System.Guid GetFontCategoryGuid()
    {
        EnvDTE.DTE dte = GetService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
        int version;
        if (dte != null && (version = ParseVersionString(dte.Version)) >= 11)
            return new Guid("{E0187991-B458-4F7E-8CA9-42C9A573B56C}");
        else
            return new Guid("{A27B4E24-A735-4d1d-B8E7-9716E1E3D8E0}");
    }

    /// <summary>
    /// Once the active source's LastParseTime reaches 524287 it is reset to 0 before the base idle
    /// processing runs.
    /// </summary>
    public override void OnIdle(bool periodic)
    {
        if (GetSource(LastActiveTextView) is LanguageSource src && src.LastParseTime >= 524287)
            src.LastParseTime = 0;
        base.OnIdle(periodic);
    }

    /// <summary>
    /// The buffer's SourceBuffer is created on first use and then asked for a new Source.
    /// </summary>
    public override Source CreateSource(IVsTextLines buffer)
    {
        try
        {
            return GetSourceDataFactory(buffer).CreateSource();
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Framework entry point for parses; runs the shared path with quick-info mode off.
    /// </summary>
    public override AuthoringScope ParseSource(Microsoft.VisualStudio.Package.ParseRequest req)
    {
        return ParseWithScope(req, false);
    }

    /// <summary>
    /// Shared by ParseSource and the background queue; method tips get a special cached path, a
    /// fixed set of reasons run a full parse, and every other reason gets a scope with an empty
    /// result.
    /// </summary>
    public AuthoringScope ParseWithScope(Microsoft.VisualStudio.Package.ParseRequest req, bool quickInfoMode)
    {
        // Wraps the request for the parser, which reads the buffer and request data through it.
        ParseRequestWrapper stateProxy = new ParseRequestWrapper(this, req);

        if (req.Reason == ParseReason.Goto)
            m_Language.LogInfo("Starting GoTo parsing");

        // Null when the request's buffer is not a LanguageSource, in which case no method tip
        // cache is available.
        LanguageSource lsSrc = stateProxy.TextBuffer as LanguageSource;

        if (req.Reason == ParseReason.MethodTip)
        {
            // When the caret sits one column past the requested column on the same line, the
            // request is moved to the caret: req.Col 10 with the caret at column 11 becomes 11.
            if (ErrorHandler.Succeeded(req.View.GetCaretPos(out int line, out int col)) && line == req.Line && col == req.Col + 1)
                req.Col = col;

            ParseResult.IMethodTipSource srv = null;
            // A method tip provider cached on the source is reused if it accepts the new position;
            // otherwise it is disposed and cleared so a fresh one is parsed.
            if (lsSrc != null && lsSrc.providerHandle != null)
            {
                if (lsSrc.providerHandle.TrySetCurrentParameter(req.Line, req.Col, req.Text))
                    srv = lsSrc.providerHandle;
                else
                {
                    ((IDisposable)lsSrc.providerHandle).Dispose();
                    lsSrc.providerHandle = null;
                }
            }

            if (srv == null)
            {
                // A fresh parse without brace matching or hidden regions; its method tip provider
                // is cached on the source for the next request.
                var svc = m_Language.Parser.ParseSource(stateProxy, false, false);
                lsSrc.providerHandle = srv = svc.MethodTip;
            }

            // The scope carries overload count, argument span and overloads; when no provider was
            // found control falls into the switch, where MethodTip takes the default branch.
            if (srv != null)
                return new CppAuthoringScope(default(ParseResult), req.View, this, lsSrc)
                {
                    m_listIM = srv.OverloadCount,
                    m_listQm = srv.ArgumentSpan,
                    m_listMembers = srv.Overloads
                };
        }

        // Only the listed reasons run the parser; any other reason returns a scope without parse
        // data.
        switch (req.Reason)
        {
            case ParseReason.MemberSelect:
            case ParseReason.HighlightBraces:
            case ParseReason.MemberSelectAndHighlightBraces:
            case ParseReason.MatchBraces:
            case ParseReason.Check:
            case ParseReason.CompleteWord:
            case ParseReason.DisplayMemberList:
            case ParseReason.QuickInfo:
            case ParseReason.Goto:
                // Brace matching and hidden regions are computed only when the sink asks for them.
                var svc = m_Language.Parser.ParseSource(stateProxy, req.Sink.BraceMatching, req.Sink.HiddenRegions);
                if (svc.BraceMatches != null && req.Sink.BraceMatching)
                {
                    foreach (var array in svc.BraceMatches)
                    {
                        var spans = TokenConverters.ToTextSpans(array);
                        // At least two spans are needed to highlight a matching set; each set is
                        // still recorded on the language's own sink.
                        if (spans.Length >= 2)
                            req.Sink.MatchMultiple(spans, 1);

                        if (req.Sink is LanguageSource.ParseSink ps)
                            ps.AddBraceSpans(spans);
                    }
                }

                if (req.Sink is LanguageSource.ParseSink sink0)
                {
                    // A parser-supplied region tracker replaces the task-list regions; without
                    // one, task list regions are set and collapsible regions are added only if
                    // hidden regions were requested.
                    if (svc.ParserOutput != null)
                        sink0.regionTracker = svc.ParserOutput;
                    else
                    {
                        sink0.SetRegions(svc.TaskList);
                        if (req.Sink.HiddenRegions)
                            sink0.AddRegions(svc.CollapsibleRegions);
                    }
                }

                return new CppAuthoringScope(svc, req.View, this, lsSrc);
            default:
                return new CppAuthoringScope(default(ParseResult), req.View, this, lsSrc);
        }
    }

    /// <summary>
    /// Compares element by element with Equals after null checks: two nulls are equal, one null
    /// list is not, and [1, null] equals [1, null] but not [1, 2].
    /// </summary>
    internal static bool ListsEqual<T>(IList<T> a, IList<T> b)
    {
        if (a == null && b == null)
            return true;
        if (a == null && b != null)
            return false;
        if (b == null && a != null)
            return false;
        if (a.Count != b.Count)
            return false;
        for (int i = 0; i < a.Count; i++)
        {
            if ((a[i] == null) != (b[i] == null))
                return false;
            if (a[i] != null)
            {
                if (!a[i].Equals(b[i]))
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Preferences are created and initialized on the first call and shared afterwards.
    /// </summary>
    public override LanguagePreferences GetLanguagePreferences()
    {
        if (m_Preferences == null)
        {
            m_Preferences = new LanguagePreferences(this.Site, m_Language.GetType().GUID, this.Name);
            m_Preferences.Init();
        }
        return m_Preferences;
    }

    /// <summary>
    /// Each call builds a new scanner that wraps a fresh language scanner and the buffer's
    /// analyzer; a missing SourceBuffer is created on the way.
    /// </summary>
    public override Microsoft.VisualStudio.Package.IScanner GetScanner(IVsTextLines buffer)
    {
        SourceBuffer factory = GetSourceDataFactory(buffer);

        if (factory == null)
            return null;

        return new TokenScanner(buffer, m_Language.CreateScanner(), factory.Analyzer);
    }

    /// <summary>
    /// Unsubscribes from document events and drops the error tasks before the base and language are
    /// disposed, then disposes every remaining SourceBuffer and empties the map.
    /// </summary>
    public override void Dispose()
    {
        if (m_RdtEvents != null)
            m_RdtEvents.Dispose();

        if (errorProvider != null)
        {
            errorProvider.Dispose();
            errorProvider = null;
        }
        base.Dispose();
        ((IDisposable)m_Language).Dispose();
        foreach (var v in m_SourceDataFactories.Values)
            v.Dispose();
        m_SourceDataFactories.Clear();
    }

    /// <summary>
    /// Color items are 1-based: with three items, index 1 maps to ColorItems[0] and index 3 to
    /// ColorItems[2], while 0 or 4 return E_INVALIDARG; with no items the base list is used.
    /// </summary>
    public override int GetColorableItem(int index, out IVsColorableItem item)
    {
        try
        {
            if (m_Language.ColorItems == null || m_Language.ColorItems.Length == 0)
                return base.GetColorableItem(index, out item);
            if (index > 0 && index <= m_Language.ColorItems.Length)
            {
                ColorItem tag = m_Language.ColorItems[index - 1];
                item = new ColorableItemEntry(tag.Name, tag.DisplayName,
                    tag.ForegroundIndex, tag.BackgroundIndex, tag.ForegroundColor, tag.BackgroundColor,
                    tag.FontFlags, tag.ToolTip, tag.Description, m_UiShell);
                return VSConstants.S_OK;
            }

            item = null;
            return VSConstants.E_INVALIDARG;
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Reports the same count that GetColorableItem accepts, falling back to the base count when
    /// the language has no items.
    /// </summary>
    public override int GetItemCount(out int count)
    {
        if (m_Language.ColorItems == null || m_Language.ColorItems.Length == 0)
            return base.GetItemCount(out count);
        count = m_Language.ColorItems.Length;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// With persist false this is a lookup only and returns null for unknown buffers; otherwise a
    /// missing entry is created and stored, with ReleaseSourceData as its change handler.
    /// </summary>
    private SourceBuffer GetSourceDataFactory(IVsTextLines buffer, bool persist = true)
    {
        if (m_SourceDataFactories.TryGetValue(buffer, out SourceBuffer ret))
            return ret;

        if (!persist)
            return null;

        m_SourceDataFactories[buffer] = ret = new SourceBuffer(buffer, this, m_Language, new SourceBuffer.SourceChangedHandler(ReleaseSourceData));
        return ret;
    }

    /// <summary>
    /// Called back by a SourceBuffer; disposes the stored instance and removes the buffer's entry,
    /// doing nothing if the buffer is not in the map.
    /// </summary>
    private void ReleaseSourceData(SourceBuffer sf)
    {
        if (m_SourceDataFactories.TryGetValue(sf.TextLines, out SourceBuffer v))
        {
            if (v != null)
                v.Dispose();
            m_SourceDataFactories.Remove(sf.TextLines);
        }
    }

    /// <summary>
    /// Returns true only when the buffer's user data holds the integer 1 under the given key;
    /// buffers without user data are not plain text.
    /// </summary>
    public static bool IsPlainTextBuffer(IVsTextLines buffer)
    {
        if (buffer is IVsUserData userData)
        {
            Guid invisibleBufferGuid = new Guid("{944e3fe0-cd33-44a2-931c-1d7f842c9d05}");
            userData.GetData(ref invisibleBufferGuid, out object ret);
            if (ret is int && (int)ret == 1)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Plain-text buffers get a standalone colorizer without an analyzer, languages without colour
    /// items get the base colorizer, and all others get the per-buffer parser.
    /// </summary>
    public override Colorizer GetColorizer(IVsTextLines buffer)
    {
        if (IsPlainTextBuffer(buffer))
        {
            TokenScanner scanner = new TokenScanner(buffer, m_Language.CreateScanner(), null);
            return new CodeParser(this, buffer, scanner, null, null);
        }
        else if (m_Language.ColorItems == null || m_Language.ColorItems.Length == 0)
            return base.GetColorizer(buffer);

        var sdf = GetSourceDataFactory(buffer);
        return sdf.GetOrCreateParser();
    }

    public override string GetFormatFilterList()
    {
        return m_Language.FileFilter;
    }

    public override ViewFilter CreateViewFilter(CodeWindowManager mgr, IVsTextView view)
    {
        // The filter is given focus immediately so it acts as the active filter for the new view.
        var ret = new SnippetViewFilter(mgr, view, this.Host.AutoBracesEnabled);
        ret.OnSetFocus(view);
        return ret;
    }

    /// <summary>
    /// Only buffers with a SourceBuffer are considered, and a parse is requested only when the
    /// analyzer reports through QueryEnabled that one is needed.
    /// </summary>
    private void OnDocSaved(IVsTextLines tl)
    {
        if (m_SourceDataFactories.TryGetValue(tl, out SourceBuffer fct) && fct != null)
        {
            ITextViewFilter analyzer = fct.Analyzer;
            bool needsReparse = false;
            if (analyzer != null)
                analyzer.QueryEnabled(out needsReparse);
            if (needsReparse)
                fct.RequestParse();
        }
    }

    /// <summary>
    /// Throws when the shell cannot supply the colour; the returned value is converted from the
    /// shell's BGR layout.
    /// </summary>
    private Color GetSysColor(IVsUIShell2 i, __VSSYSCOLOREX e)
    {
        uint colorref;
        ErrorHandler.ThrowOnFailure(i.GetVSSysColorEx((int)e, out colorref));
        return SysColorBgrToRGB(colorref);
    }

    public bool IsPreviewWindow(IntPtr window)
    {
        return false;
    }

    /// <summary>
    /// The queue holds only the latest request, so a request replaced before the worker picks it up
    /// is never parsed.
    /// </summary>
    public void AsyncGuiParse(Microsoft.VisualStudio.Package.ParseRequest r, Action<Microsoft.VisualStudio.Package.ParseRequest> callback)
    {
        if (m_GuiManager == null)
            m_GuiManager = new BackgroundParseQueue(this);
        m_GuiManager.Enqueue(r, callback);
    }

    /// <summary>
    /// Fills the system colours first; any failure while reading the font category is swallowed,
    /// leaving Font at its default.
    /// </summary>
    public ThemeColors GetInfo()
    {
        IVsFontAndColorStorage i = GetService(typeof(IVsFontAndColorStorage)) as IVsFontAndColorStorage;
        ThemeColors r = default(ThemeColors);
        IVsUIShell2 ii = (IVsUIShell2)GetService(typeof(SVsUIShell));
        r.ToolWindowText = GetSysColor(ii, unchecked((__VSSYSCOLOREX)(-127)));
        r.ToolWindowBackground = GetSysColor(ii, unchecked((__VSSYSCOLOREX)(-128)));
        r.WindowText = GetSysColor(ii, unchecked((__VSSYSCOLOREX)(-126)));
        r.ControlBackground = GetSysColor(ii, unchecked((__VSSYSCOLOREX)(-101)));

        // Underline and link colours are always returned empty from this method.
        r.ErrorUnderlineColor = Color.Empty;
        r.WarningUnderlineColor = Color.Empty;
        r.InformationUnderlineColor = Color.Empty;
        r.LinkTextForeground = Color.Empty;

        try
        {
            Guid guid = new Guid("{C1614BB1-734F-4a31-BD42-5AE6275E16D2}");
            ErrorHandler.ThrowOnFailure(i.OpenCategory(ref guid, (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS)));
            try
            {
                LOGFONTW[] logfont = new LOGFONTW[1];
                FontInfo[] fontInfo = new FontInfo[1];
                ErrorHandler.ThrowOnFailure(i.GetFont(logfont, fontInfo));

                r.Font = Font.FromLogFont(logfont[0]);
            }
            finally
            {
                i.CloseCategory();
            }
        }
        catch
        { }

        return r;
    }

    /// <summary>
    /// The low byte is red, the next green, the next blue: 0x00FF8040 gives R 0x40, G 0x80, B 0xFF,
    /// with alpha 255.
    /// </summary>
    private static Color SysColorBgrToRGB(UInt32 color)
    {
        return Color.FromArgb((int)(color & 0x000000FF), (int)((color & 0x0000FF00) >> 8), (int)((color & 0x00FF0000) >> 16));
    }

    /// <summary>
    /// Asks the font and colour service to turn an encoded colour into RGB; if that fails or
    /// throws, the input value is treated as a BGR colour unchanged.
    /// </summary>
    public Color ResolveColor(uint item, Guid category)
    {
        try
        {
            uint normalColors;
            var ifs = this.GetService(typeof(SVsFontAndColorStorage)) as IVsFontAndColorUtilities;
            ErrorHandler.ThrowOnFailure(ifs.GetRGBOfEncodedColor(item, item, ref category, out normalColors));
            item = normalColors;
        }
        catch
        {
        }
        return SysColorBgrToRGB(item);
    }

    /// <summary>
    /// Reads keyword, string and comment colours from the version-dependent category, plain and
    /// selected text from the code category, the link from the URL category, theme colours, and the
    /// command window font; any item that cannot be read keeps its default.
    /// </summary>
    public GalleRio.CppEngine.CodeVisualSettings GetCodeVisualSettings()
    {
        GalleRio.CppEngine.CodeVisualSettings s = new GalleRio.CppEngine.CodeVisualSettings();
        var category = GetFontCategoryGuid();
        var ifs = GetService(typeof(IVsFontAndColorStorage)) as IVsFontAndColorStorage;

        // A return of 0 is S_OK, so the category is read and closed only when it opened.
        if (ifs != null && ifs.OpenCategory(ref category, (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS)) == 0)
        {
            try
            {
                ColorableItemInfo[] items = new ColorableItemInfo[1];

                // Each colour is taken only when the stored foreground is flagged valid.
                if (ErrorHandler.Succeeded(ifs.GetItem("Keyword", items)) && items[0].bForegroundValid != 0)
                    s.Keyword = ResolveColor(items[0].crForeground, category);
                if (ErrorHandler.Succeeded(ifs.GetItem("String", items)) && items[0].bForegroundValid != 0)
                    s.String = ResolveColor(items[0].crForeground, category);
                if (ErrorHandler.Succeeded(ifs.GetItem("Comment", items)) && items[0].bForegroundValid != 0)
                    s.Comment = ResolveColor(items[0].crForeground, category);
            }
            finally
            {
                ifs.CloseCategory();
            }
        }

        Guid plainText = CodeFontCategoryGuid;

        if (ifs != null && ErrorHandler.Succeeded(ifs.OpenCategory(ref plainText, (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS))))
        {
            try
            {
                ColorableItemInfo[] items = new ColorableItemInfo[1];

                if (ErrorHandler.Succeeded(ifs.GetItem("Plain Text", items)))
                {
                    if (items[0].bForegroundValid != 0)
                        s.NormalText = ResolveColor(items[0].crForeground, category);

                    if (items[0].bBackgroundValid != 0)
                        s.TextEditorBackground = ResolveColor(items[0].crBackground, category);
                }

                if (ErrorHandler.Succeeded(ifs.GetItem("Selected Text", items)))
                {
                    if (items[0].bForegroundValid != 0)
                        s.SelectionForeground = ResolveColor(items[0].crForeground, category);

                    if (items[0].bBackgroundValid != 0)
                        s.SelectionBackground = ResolveColor(items[0].crBackground, category);
                }
            }
            finally
            {
                ifs.CloseCategory();
            }
        }

        Guid textEditor = UrlFontCategoryGuid;

        if (ifs != null && ErrorHandler.Succeeded(ifs.OpenCategory(ref textEditor, (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS))))
        {
            try
            {
                ColorableItemInfo[] items = new ColorableItemInfo[1];
                if (ErrorHandler.Succeeded(ifs.GetItem("urlformat", items)) && items[0].bForegroundValid != 0)
                    s.Link = ResolveColor(items[0].crForeground, category);
            }
            finally
            {
                ifs.CloseCategory();
            }
        }

        var commands = new Guid("{624ed9c3-bdfd-41fa-96c3-7c824ea32e3d}");
        // GetThemeColor in this class returns Color.Empty for every argument, so these fields are
        // set to Color.Empty.
        s.Grid = GetThemeColor(commands, "ToolWindowContentGrid", true);
        s.ControlBackground = GetThemeColor(commands, "CommandShelfBackgroundGradientMiddle", true);
        s.ComboBoxText = GetThemeColor(commands, "ComboBoxText", true);
        s.ComboBoxBackground = GetThemeColor(commands, "ComboBoxBackground", true);
        s.ComboBoxBorder = GetThemeColor(commands, "ComboBoxBorder", true);
        s.ComboBoxGlyph = GetThemeColor(commands, "ComboBoxGlyph", true);
        s.ComboBoxMouseDownBackground = GetThemeColor(commands, "ComboBoxMouseDownBackground", true);
        s.ComboBoxMouseDownBorder = GetThemeColor(commands, "ComboBoxMouseDownBorder", true);
        s.ComboBoxMouseOverBackground = GetThemeColor(commands, "ComboBoxMouseOverBackgroundMiddle1", true);
        s.ComboBoxMouseOverBorder = GetThemeColor(commands, "ComboBoxMouseOverBorder", true);
        s.ComboBoxMouseOverGlyph = GetThemeColor(commands, "ComboBoxMouseOverGlyph", true);
        s.ToolWindowBackground = GetThemeColor(commands, "ToolWindowBackground", true);
        s.ToolWindowText = GetThemeColor(commands, "ToolWindowText", true);

        // Gives the tool window text a usable colour when the theme lookup produced Color.Empty.
        if (s.ToolWindowText == Color.Empty)
            s.ToolWindowText = SystemColors.ControlText;

        var intellisense = new Guid("{de7b1121-99a4-4708-aedf-15f40c9b332f}");

        s.AdvancedListItemSelectionBackground = GetThemeColor(intellisense, "PopupHover", true);
        s.AdvancedListItemBackground = GetThemeColor(intellisense, "Popup", true);
        s.AdvancedListItemForeground = GetThemeColor(intellisense, "Popup", false);

        Guid guid = new Guid("{EE1BE240-4E81-4beb-8EEA-54322B6B1BF5}");

        if (ifs != null && ErrorHandler.Succeeded(ifs.OpenCategory(ref guid, (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS))))
        {
            try
            {
                LOGFONTW[] logfont = new LOGFONTW[1];
                FontInfo[] fontInfo = new FontInfo[1];

                // The font is created only when both the face name and the point size are flagged
                // valid.
                if (ErrorHandler.Succeeded(ifs.GetFont(logfont, fontInfo)) && fontInfo[0].bFaceNameValid != 0 && fontInfo[0].bPointSizeValid != 0)
                    s.CommandWindowFont = new Font(fontInfo[0].bstrFaceName, (float)fontInfo[0].wPointSize);
            }
            finally
            {
                ifs.CloseCategory();
            }
        }

        return s;
    }

    /// <summary>
    /// Builds brushes for plain text, selection and memory-view items plus the editor font;
    /// plain-text colours become the fallback for the memory items.
    /// </summary>
    public MemoryVisualSettings GetMemoryVisualSettings()
    {
        Guid textEditor = GetFontCategoryGuid();
        MemoryVisualSettings ret = new MemoryVisualSettings();
        var ifs = GetService(typeof(IVsFontAndColorStorage)) as IVsFontAndColorStorage;

        Guid plainText = CodeFontCategoryGuid;
        ColorPair pt = new ColorPair();

        // If the code category cannot be opened the version-dependent category is tried; whichever
        // opened is closed in the finally block.
        if (ifs != null && (ErrorHandler.Succeeded(ifs.OpenCategory(ref plainText, (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS))) ||
            ErrorHandler.Succeeded(ifs.OpenCategory(ref textEditor, (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS)))))
        {
            try
            {
                // Kept as the fallback pair for the memory items read below.
                pt = GetColorsForType(ifs, "Plain Text", plainText, Color.Black, Color.White);
                ret.Selection = GetColorsForType(ifs, "Selected Text", plainText, SystemColors.HighlightText, SystemColors.Highlight);
            }
            finally
            {
                ifs.CloseCategory();
            }
        }

        if (ifs != null && ifs.OpenCategory(ref textEditor, (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS)) == 0)
        {
            try
            {
                ret.Address = GetColorsForType(ifs, "Memory Address", textEditor, Color.Black, Color.White, pt);
                ret.Data = GetColorsForType(ifs, "Memory Data", textEditor, Color.Black, Color.White, pt);
                ret.ChangedData = GetColorsForType(ifs, "Memory Changed", textEditor, Color.Red, Color.White, pt);
                ret.UnreadableData = GetColorsForType(ifs, "Memory Unreadable", textEditor, Color.DarkGray, Color.White, pt);

                LOGFONTW[] logfont = new LOGFONTW[1];
                FontInfo[] fontInfo = new FontInfo[1];
                if (ErrorHandler.Succeeded(ifs.GetFont(logfont, fontInfo)))
                {
                    if (fontInfo[0].bFaceNameValid != 0)
                    {
                        ret.Font = new System.Windows.Media.Typeface(fontInfo[0].bstrFaceName);
                        // Point sizes are converted to WPF device-independent units: 10 points
                        // becomes 10 * 96 / 72 ≈ 13.33.
                        ret.FontSize = fontInfo[0].wPointSize * 96d / 72d;
                    }
                    else
                    {
                        // Without a face name Consolas at 13 points is used, which is 13 * 96 / 72
                        // ≈ 17.33 units.
                        ret.Font = new System.Windows.Media.Typeface("Consolas");
                        ret.FontSize = 13 * 96d / 72d;
                    }
                }
            }
            finally
            {
                ifs.CloseCategory();
            }
        }

        return ret;
    }

    /// <summary>
    /// Reads one item's foreground and background, substitutes the given defaults when a colour is
    /// unset or matches a set raw value, and reuses the fallback pair's brushes for other raw
    /// values.
    /// </summary>
    private ColorPair GetColorsForType(IVsFontAndColorStorage ifs, string type, Guid textCategory, Color fg, Color bg, ColorPair? fallback = null)
    {
        ColorableItemInfo[] items = new ColorableItemInfo[1];

        Color foreground = default(Color);
        Color background = default(Color);

        if (ErrorHandler.Succeeded(ifs.GetItem(type, items)))
        {
            if (items[0].bForegroundValid != 0)
                foreground = ResolveColor(items[0].crForeground, textCategory);
            if (items[0].bBackgroundValid != 0)
                background = ResolveColor(items[0].crBackground, textCategory);
        }

        // A colour that stayed default or whose raw value is 0x02000000 is replaced by the
        // caller's default.
        if (foreground == default(Color) || items[0].crForeground == 0x02000000)
            foreground = fg;
        if (background == default(Color) || items[0].crBackground == 0x02000000)
            background = bg;

        ColorPair ret = new ColorPair();

        // A raw foreground of 0x01000000 reuses the fallback's foreground brush, and a raw
        // background of 0x01000001 the fallback's background brush, but only when a fallback was
        // passed.
        if (items[0].crForeground == 0x01000000 && fallback.HasValue)
            ret.Foreground = fallback.Value.Foreground;
        else
            ret.Foreground = ToSolidBrush(foreground);

        if (items[0].crBackground == 0x01000001 && fallback.HasValue)
            ret.Background = fallback.Value.Background;
        else
            ret.Background = ToSolidBrush(background);

        return ret;
    }

    /// <summary>
    /// Copies all four channels, alpha included, into a WPF brush.
    /// </summary>
    public static System.Windows.Media.SolidColorBrush ToSolidBrush(Color c)
    {
        return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B));
    }

    /// <summary>
    /// Hands the base image list to the language on every call before returning it.
    /// </summary>
    public override System.Windows.Forms.ImageList GetImageList()
    {
        var ret = base.GetImageList();
        m_Language.SetImageList(ret);
        return ret;
    }

    /// <summary>
    /// Last view seen by OnActiveViewChanged; GetActiveCodeMap also reads it.
    /// </summary>
    private IVsTextView m_PrevActiveView = null;
    public override void OnActiveViewChanged(IVsTextView pView)
    {
        // The base handler runs when the view changes or is null; repeated calls with the same
        // view skip it.
        if (m_PrevActiveView != pView || pView == null)
            base.OnActiveViewChanged(pView);

        if (m_PrevActiveView != pView)
        {
            m_PrevActiveView = pView;
            if (pView != null && ErrorHandler.Succeeded(pView.GetBuffer(out IVsTextLines vsTextLines)) && vsTextLines != null)
            {
                // Lookup only, so activating a view whose buffer has no SourceBuffer does not
                // create one.
                var fct = GetSourceDataFactory(vsTextLines, false);
                if (fct != null)
                {
                    // The Error List is switched to the new buffer's segments.
                    if (errorProvider != null)
                        errorProvider.SetErrors(fct.Segments, vsTextLines);

                    if (fct.Analyzer != null)
                    {
                        // The analyzer decides through IsSessionActive whether the newly active
                        // view needs a reparse.
                        fct.Analyzer.IsSessionActive(pView, out bool needsReparse);
                        if (needsReparse)
                            fct.RequestParse();
                    }
                }
            }
            else if (errorProvider != null)
                errorProvider.SetErrors(null, null);
        }
    }

    public string GetFilePath(IVsTextLines vsTextLines)
    {
        return FilePathUtilities.GetFilePath(vsTextLines);
    }

    /// <summary>
    /// True when every character is an identifier character, including for an empty string.
    /// </summary>
    static bool stringIsAllIdentifierChars(string str1)
    {
        for (int i = 0; i < str1.Length; i++)
            if (!LanguageSource.IsIdentifierChar(str1[i]))
                return false;
        return true;
    }

    /// <summary>
    /// For Goto requests on a LanguageSource, the token at the caret may be replaced by the token
    /// just after it.
    /// </summary>
    public override Microsoft.VisualStudio.Package.ParseRequest CreateParseRequest(Microsoft.VisualStudio.Package.Source source, int line, int idx, Microsoft.VisualStudio.Package.TokenInfo info, string text, string str, ParseReason r, IVsTextView view)
    {
        var baseReq = base.CreateParseRequest(source, line, idx, info, text, str, r, view);

        if (r == ParseReason.Goto && source is LanguageSource)
        {
            try
            {
                baseReq.TokenInfo = source.GetTokenInfo(line, idx);

                // When the caret is at or past the end of the found token and the next token
                // starts exactly at the caret, the next token wins if it is an identifier and the
                // current one is not, such as an identifier typed right after "->".
                if (idx >= baseReq.TokenInfo.EndIndex)
                {
                    var future = source.GetTokenInfo(line, idx + 1);
                    if (future.StartIndex == idx)
                    {
                        var linetext = source.GetLine(line);
                        // End indexes are inclusive, hence the +1 in both lengths.
                        var firstStr = linetext.Substring(baseReq.TokenInfo.StartIndex, baseReq.TokenInfo.EndIndex - baseReq.TokenInfo.StartIndex + 1);
                        var secondStr = linetext.Substring(future.StartIndex, future.EndIndex - future.StartIndex + 1);

                        if (!stringIsAllIdentifierChars(firstStr) && stringIsAllIdentifierChars(secondStr))
                            baseReq.TokenInfo = future;
                    }
                }
            }
            catch { }
        }

        return baseReq;
    }

    public void UpdateErrorFilter(ErrorFilterOptions options)
    {
        // Copies the field first so the null check and the call use the same provider even if
        // Dispose clears the field.
        ErrorTaskProvider task = errorProvider;
        if (task != null)
            task.ApplyFilterOptions(options);
    }

    /// <summary>
    /// Opens the file in its code view, scrolls the location into view and selects it, then
    /// optionally moves the buffer to this language service.
    /// </summary>
    public IVsTextView OpenDocumentAt(string fileName, SourceSpan location, bool viaIntelliSense = true)
    {
        IVsUIHierarchy hierarchy;
        uint itemId;
        IVsWindowFrame winFrame;
        IVsTextView view;
        VsShellUtilities.OpenDocument(Site, fileName, VSConstants.LOGVIEWID_Code, out hierarchy, out itemId, out winFrame, out view);
        if (view != null && location != null)
        {
            // Throws when the view cannot show or select the span.
            ErrorHandler.ThrowOnFailure(view.EnsureSpanVisible(TokenConverters.ToTextSpan(location)));
            ErrorHandler.ThrowOnFailure(view.SetSelection(location.StartLine, location.StartIndex, location.EndLine, location.EndIndex));
        }

        if (view != null && viaIntelliSense)
        {
            IVsTextLines contentBuffer;
            view.GetBuffer(out contentBuffer);
            Guid id;
            // The language service is changed only when the buffer reports a different ID from
            // this language's type GUID.
            if (contentBuffer != null && ErrorHandler.Succeeded(contentBuffer.GetLanguageServiceID(out id)) && id != m_Language.GetType().GUID)
            {
                Guid newId = m_Language.GetType().GUID;
                contentBuffer.SetLanguageServiceID(ref newId);
            }
        }
        return view;
    }

    /// <summary>
    /// Lazily walks the running document table one cookie at a time, yielding only documents whose
    /// data is a text buffer.
    /// </summary>
    public IEnumerable<RunningDocumentInfo> EnumerateRunningDocuments()
    {
        IEnumRunningDocuments e;
        ErrorHandler.ThrowOnFailure(m_RunningDocTable.GetRunningDocumentsEnum(out e));
        uint[] r = new uint[1];
        uint returned;
        // Stops when the enumerator fails or returns fewer than one cookie.
        while (ErrorHandler.Succeeded(e.Next(1, r, out returned)) && returned == 1)
        {
            IVsTextLines documentTextLines = null;
            IntPtr docData = IntPtr.Zero;
            uint getpix, getvix, flags4, elementid;
            string path;
            IVsHierarchy dmep;
            try
            {
                m_RunningDocTable.GetDocumentInfo(r[0], out getpix, out getvix, out flags4, out path, out dmep, out elementid, out docData);
                if (docData != IntPtr.Zero)
                    documentTextLines = Marshal.GetObjectForIUnknown(docData) as IVsTextLines;
            }
            finally
            {
                // The reference returned by GetDocumentInfo is released right after the runtime
                // wrapper is obtained.
                if (docData != IntPtr.Zero) Marshal.Release(docData);
            }

            if (documentTextLines == null)
                continue;

            yield return new RunningDocumentInfo() { Buffer = documentTextLines, ItemId = elementid, Path = path };
        }
    }

    /// <summary>
    /// Moves every open document that currently uses the old service ID and whose path passes the
    /// predicate to the new ID, calling the action on the path first; a null predicate does
    /// nothing.
    /// </summary>
    public void ReassignLanguageService(Guid oldServiceId, Guid newServiceId, FilePredicate predicate, FileAction action)
    {
        if (predicate == null)
            return;

        foreach (RunningDocumentInfo doc in EnumerateRunningDocuments())
        {
            Guid currentId;
            if (ErrorHandler.Succeeded(doc.Buffer.GetLanguageServiceID(out currentId)) && currentId == oldServiceId && predicate(doc.Path))
            {
                if (action != null)
                    action(doc.Path);

                Guid id = newServiceId;
                doc.Buffer.SetLanguageServiceID(ref id);
            }
        }
    }

    /// <summary>
    /// Calls the action and requests a reparse for each tracked buffer whose path passes the
    /// predicate; buffers without a path are skipped.
    /// </summary>
    public void ApplyToMatchingFiles(FilePredicate predicate, FileAction action)
    {
        if (predicate == null)
            return;

        // Iterates over a copy so the map can change during the loop without breaking the
        // enumeration.
        foreach (var pair in new List<KeyValuePair<IVsTextLines, SourceBuffer>>(m_SourceDataFactories))
        {
            if (pair.Key != null && pair.Value != null)
            {
                string path = FilePathUtilities.GetFilePath(pair.Key);
                if (path != null && predicate(path))
                {
                    if (action != null)
                        action(path);
                    pair.Value.RequestParse();
                }
            }
        }
    }

    /// <summary>
    /// Returns the analyzer of the last active view's buffer, or null when there is no view or no
    /// SourceBuffer for it.
    /// </summary>
    public ITextViewFilter GetActiveCodeMap()
    {
        IVsTextView view = m_PrevActiveView;
        if (view != null && ErrorHandler.Succeeded(view.GetBuffer(out IVsTextLines vsTextLines)) && vsTextLines != null)
        {
            var fct = GetSourceDataFactory(vsTextLines, false);
            if (fct != null)
                return fct.Analyzer;
        }
        return null;
    }

    /// <summary>
    /// Forwards the enable flag and the two other values to the view's filter; views without an
    /// installed filter get E_INVALIDARG.
    /// </summary>
    public int EnableStatementCompletion(int ne, int p, int ro, IVsTextView fss) { if (m_ImmediateCommandSources.TryGetValue(fss, out var v) && v != null) { v.SetEnabled(ne != 0, p, ro); return VSConstants.S_OK; } return VSConstants.E_INVALIDARG; }
    /// <summary>
    /// The deprecated overloads are not supported and return E_NOTIMPL.
    /// </summary>
    public int EnableStatementCompletion_Deprecated(int v1, int v2, int v3) { return VSConstants.E_NOTIMPL; }
    /// <summary>
    /// Returns S_FALSE with a null filter when none is installed for the view.
    /// </summary>
    public int GetFilter(IVsTextView vp, out IVsTextViewFilter vr) { if (m_ImmediateCommandSources.TryGetValue(vp, out var v) && v != null) { vr = v; return VSConstants.S_OK; } vr = null; return VSConstants.S_FALSE; }
    /// <summary>
    /// A nonzero last argument installs a new filter for the view, replacing any stored one; zero
    /// removes and disposes the stored filter, returning E_INVALIDARG if there was none.
    /// </summary>
    public int InstallStatementCompletion(int v, IVsTextView vtv, int b) { if (vtv == null) return VSConstants.E_POINTER; if (b != 0) { var rv = new StatementCompletionFilter(this, vtv); m_ImmediateCommandSources[vtv] = rv; } else { if (!m_ImmediateCommandSources.TryGetValue(vtv, out var oldvalue) || oldvalue == null) return VSConstants.E_INVALIDARG; m_ImmediateCommandSources.Remove(vtv); oldvalue.Dispose(); } return VSConstants.S_OK; }
    /// <summary>
    /// Requires an installed filter; the buffer's SourceBuffer is created if missing, and the
    /// filter receives the text, spans and context object.
    /// </summary>
    public int SetCompletionContext(string str, IVsTextLines lines, TextSpan[] spans, object r, IVsTextView vp) { if (!m_ImmediateCommandSources.TryGetValue(vp, out var val) || val == null) return VSConstants.E_INVALIDARG; var sd = GetSourceDataFactory(lines); if (sd == null) return VSConstants.S_FALSE; val.HintTextChanged(str, sd, lines, spans, r); return VSConstants.S_OK; }
    public int SetCompletionContext_Deprecated(string v1, IVsTextLines v2, TextSpan[] v3, object v4) { return VSConstants.E_NOTIMPL; }

    /// <summary>
    /// Buffers with user data carry the context themselves under CommandContextGuid; other views
    /// keep it in the locked per-view dictionary.
    /// </summary>
    internal void StoreCompletionContext(IVsTextView vtv, StatementCompletionFilter.CompletionContext ctx)
    {
        ErrorHandler.ThrowOnFailure(vtv.GetBuffer(out var buffer));

        if ((buffer as IVsUserData) == null)
        {
            lock (m_CommandContexts)
                m_CommandContexts[vtv] = ctx;
        }
        else
        {
            var intambuffdata = CommandContextGuid;
            ErrorHandler.ThrowOnFailure(((IVsUserData)buffer).SetData(ref intambuffdata, ctx));
        }
    }

    /// <summary>
    /// Mirrors StoreCompletionContext; returns null when user data cannot be read or no context was
    /// stored for the view.
    /// </summary>
    internal StatementCompletionFilter.CompletionContext GetStoredCompletionContext(IVsTextView vtv)
    {
        ErrorHandler.ThrowOnFailure(vtv.GetBuffer(out var buffer));

        if ((buffer as IVsUserData) is IVsUserData vud)
        {
            Guid ivsuserdata = CommandContextGuid;
            if (ErrorHandler.Failed(vud.GetData(ref ivsuserdata, out object d)))
                return null;
            return d as StatementCompletionFilter.CompletionContext;
        }
        else
        {
            lock (m_CommandContexts)
            {
                if (!m_CommandContexts.TryGetValue(vtv, out StatementCompletionFilter.CompletionContext ctx))
                    return null;
                return ctx;
            }
        }
    }

    /// <summary>
    /// Key under which completion contexts are stored in buffer user data.
    /// </summary>
    private static readonly Guid CommandContextGuid = new Guid("{117EA35A-A5F7-459A-ADE3-AF94B500AD83}");

    /// <summary>
    /// Accepts every line: the first span becomes an empty span at column 0 of the requested line
    /// and S_OK is returned.
    /// </summary>
    public override int ValidateBreakpointLocation(IVsTextBuffer buf, int a, int b, TextSpan[] ts)
    {
        ts[0].iStartLine = ts[0].iEndLine = a;
        ts[0].iStartIndex = ts[0].iEndIndex = 0;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Uses the SourceBuffer's identifier suggestions when it returns at least one, and otherwise
    /// defers to the base implementation.
    /// </summary>
    public override int GetProximityExpressions(IVsTextBuffer buffer, int line, int col, int cnt, out IVsEnumBSTR ppEnum)
    {
        IVsTextLines lines = buffer as IVsTextLines;
        if (lines != null)
        {
            var datafactory = GetSourceDataFactory(lines);
            if (datafactory != null)
            {
                var result = datafactory.GetIdentifierSuggestions(lines, line, col, cnt);
                if (result != null && result.Length > 0)
                {
                    ppEnum = new StringEnumerator(result, 0);
                    return VSConstants.S_OK;
                }
            }
        }

        return base.GetProximityExpressions(buffer, line, col, cnt, out ppEnum);
    }

    /// <summary>
    /// Finds an open document's window, its text view and buffer, then looks up the buffer's
    /// SourceBuffer without creating one; any missing step yields null.
    /// </summary>
    SourceBuffer GetSourceDataFactoryByFilePath(string filePath)
    {
        IVsUIHierarchy ph;
        uint pitemid;
        IVsWindowFrame ppWindowFrame;
        if (!VsShellUtilities.IsDocumentOpen(Site, filePath, System.Guid.Empty, out ph, out pitemid, out ppWindowFrame) || ppWindowFrame == null)
            return null;

        var textView = VsShellUtilities.GetTextView(ppWindowFrame);
        if (textView == null)
            return null;

        if (ErrorHandler.Failed(textView.GetBuffer(out var vsTextLines)) || vsTextLines == null)
            return null;

        return GetSourceDataFactory(vsTextLines, false);
    }

    /// <summary>
    /// Null when the file is not open or has no SourceBuffer.
    /// </summary>
    public ITextViewFilter GetCodeMapForFile(string filePath)
    {
        var sdf = GetSourceDataFactoryByFilePath(filePath);
        if (sdf == null)
            return null;
        return sdf.Analyzer;
    }

    /// <summary>
    /// Returns false when the file is not open or has no SourceBuffer; otherwise the SourceBuffer
    /// is told its new path.
    /// </summary>
    public bool UpdateFileText(string filePath, string newFilePath)
    {
        var sdf = GetSourceDataFactoryByFilePath(filePath);
        if (sdf == null)
            return false;

        sdf.SetFilePath(newFilePath);
        return true;
    }

    public override CodeWindowManager CreateCodeWindowManager(IVsCodeWindow window, Microsoft.VisualStudio.Package.Source source)
    {
        // Supplies the window manager that notifies the analyzer when adornments are added or
        // removed.
        return new CodeWindowAdornments(window, source);
    }

    public CompletionContext GetSourceForView(IVsTextView view)
    {
        // Null for views whose source is not a LanguageSource.
        return GetSource(view) as LanguageSource;
    }

    public bool IsCompletionEnabled
    {
        get { return completionState != 0; }
    }

    public ICodeMapProvider CodeMap
    {
        get { return codeMapProvider; }
    }

    /// <summary>
    /// Both explicit members forward to the base language service.
    /// </summary>
    bool ColorizerSink.IsDebugging
    {
        get { return base.IsDebugging; }
    }

    object ColorizerSink.GetService(Type serviceType)
    {
        return base.GetService(serviceType);
    }

    /// <summary>
    /// Returns Color.Empty for every category and name.
    /// </summary>
    public Color GetThemeColor(Guid category, string name, bool backgroundColor)
    {
        return Color.Empty;
    }

    public IImageListHolder CreateImageListHolder()
    {
        return new ImageListHolder(this);
    }

    /// <summary>
    /// Looks up the WPF view host in the view's user data and walks up the visual tree to a
    /// DockPanel whose type is named "WpfMultiViewHost"; null when any step fails.
    /// </summary>
    public IEditorBarManager FindEditorBarManager(IVsTextView view)
    {
        var userData = view as IVsUserData;
        if (userData == null)
            return null;

        Guid id = new Guid("{8c40265e-9fdb-4f54-a0fd-ebb72b7d0476}");
        userData.GetData(ref id, out object viewHost);

        var host = viewHost as Microsoft.VisualStudio.Text.Editor.IWpfTextViewHost;
        if (host == null)
            return null;

        // The walk climbs from the host control through each visual parent until it runs out.
        for (System.Windows.DependencyObject d = host.HostControl; d != null; d = System.Windows.Media.VisualTreeHelper.GetParent(d))
            if (d is System.Windows.Controls.DockPanel panel && d.GetType().Name == "WpfMultiViewHost")
                return new EditorBarHost(panel, host.HostControl);

        return null;
    }

    /// <summary>
    /// Builds a navigation bar over the view's host control and inserts it as the panel's first
    /// child; null when no editor bar host is found.
    /// </summary>
    public GalleRio.GUI.ISmartNavigationBar CreateNavigationBar(IVsTextView view)
    {
        var wpfbar = FindEditorBarManager(view) as EditorBarHost;
        if (wpfbar == null)
            return null;

        AlviVia.SmartNavigationBar r = new AlviVia.SmartNavigationBar(this, CreateImageListHolder(), wpfbar.hostControl);
        wpfbar.AttachWpfBar(r, false);
        return r;
    }

    /// <summary>
    /// Reads indent size and tab usage from the language preferences.
    /// </summary>
    public void GetIndentPreferences(out int spaces, out bool useTabs)
    {
        var prefs = Preferences;
        spaces = prefs.IndentSize;
        useTabs = prefs.InsertTabs;
    }

    /// <summary>
    /// Colour item that stores a shell, tooltip and description beside the base data and reports a
    /// fixed merging priority.
    /// </summary>
    private class ColorableItemEntry : ColorableItem
    {
        private IVsUIShell m_Shell;
        private string m_ToolTip;
        private string m_Description;

        public ColorableItemEntry(string name, string displayName, COLORINDEX foreground, COLORINDEX background, Color hiForeground, Color hiBackground, FONTFLAGS fontFlags, string toolTip, string description, IVsUIShell shell)
            : base(name, displayName, foreground, background, hiForeground, hiBackground, fontFlags)
        {
            m_Shell = shell;
            m_ToolTip = toolTip;
            m_Description = description;
        }

        public override int GetMergingPriority(out int priority)
        {
            // The same priority value is reported for every item.
            priority = 8193;
            return VSConstants.S_OK;
        }

        public override int GetColorData(int cdElement, out uint crColor)
        {
            return base.GetColorData(cdElement, out crColor);
        }
    }

    /// <summary>
    /// Runs GUI parses on a worker thread, keeping at most one pending request; posting a new
    /// request overwrites an unprocessed one.
    /// </summary>
    private class BackgroundParseQueue
    {
        private Thread m_Thread;
        private bool m_Finished;
        private Microsoft.VisualStudio.Package.ParseRequest m_PendingRequest;
        private Action<Microsoft.VisualStudio.Package.ParseRequest> m_PendingCallback;
        private readonly CodeLanguageService m_Service;
        private object m_Lock = new object();
        /// <summary>
        /// Captured at construction, on the thread that made the first AsyncGuiParse call;
        /// callbacks are posted back through it.
        /// </summary>
        private SynchronizationContext m_Context = SynchronizationContext.Current;

        public BackgroundParseQueue(CodeLanguageService service)
        {
            m_Service = service;
        }

        /// <summary>
        /// Takes the pending request under the lock and parses it, repeating until the slot is
        /// empty; exceptions from a parse or post are swallowed and the loop continues.
        /// </summary>
        private void ThreadBody()
        {
            while (true)
            {
                try
                {
                    Microsoft.VisualStudio.Package.ParseRequest request;
                    Action<Microsoft.VisualStudio.Package.ParseRequest> callback;
                    lock (m_Lock)
                    {
                        request = m_PendingRequest;
                        callback = m_PendingCallback;
                        m_PendingRequest = null;
                        m_PendingCallback = null;
                        if (request == null)
                        {
                            // The flag is set under the lock before exiting so Enqueue, seeing a
                            // thread still alive but finished, starts a new one instead of leaving
                            // its request unprocessed.
                            m_Finished = true;
                            break;
                        }
                    }

                    // Parses in quick-info mode and stores the scope on the request before the
                    // callback sees it.
                    request.Scope = m_Service.ParseWithScope(request, true);
                    // The callback runs on the captured context, not on the worker thread.
                    if (callback != null)
                        m_Context.Post(state => callback(request), null);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Replaces the pending request and callback, starting a worker when none is alive or the
        /// current one has finished draining.
        /// </summary>
        public void Enqueue(Microsoft.VisualStudio.Package.ParseRequest request, Action<Microsoft.VisualStudio.Package.ParseRequest> callback)
        {
            lock (m_Lock)
            {
                m_PendingRequest = request;
                m_PendingCallback = callback;
                if (m_Thread?.IsAlive != true || m_Finished)
                {
                    m_Finished = false;
                    m_Thread = new Thread(ThreadBody);
                    m_Thread.Start();
                }
            }
        }
    }

    /// <summary>
    /// Turns an error snapshot into Error List tasks, filtered by kind, with invisible markers for
    /// errors outside the snapshot's buffer.
    /// </summary>
    public class ErrorTaskProvider : ErrorListProvider
    {
        private readonly CodeLanguageService m_Service;
        private readonly IImageListProvider m_Icons;
        private ErrorSnapshot m_Snapshot;
        /// <summary>
        /// All three kinds are shown until ApplyFilterOptions replaces the filter.
        /// </summary>
        private ErrorFilterOptions m_Filter = new ErrorFilterOptions() { ShowErrors = true, ShowMessages = true, ShowWarnings = true };

        /// <summary>
        /// Tasks are kept in insertion order and the language's checker, when present, supplies the
        /// image list.
        /// </summary>
        public ErrorTaskProvider(CodeLanguageService service)
            : base(service.Site)
        {
            m_Service = service;
            m_Icons = service.Host.Checker;
            ProviderGuid = service.GetLanguageServiceGuid();
            ProviderName = service.Name;
            MaintainInitialTaskOrder = true;
            IImageListProvider icons = service.Host.Checker;
            if (icons != null)
                ImageList = icons.GetImageList();
        }

        /// <summary>
        /// Maps error kind to a list category and a marker type; Information and Warning get their
        /// own, every other kind is treated as an error.
        /// </summary>
        private DocumentTask CreateTask(FileSpan error, IVsTextLines buffer, bool inThisFile)
        {
            DocumentTask task;
            MARKERTYPE marker;
            TaskErrorCategory category;
            switch (error.Kind)
            {
                case ErrorKind.Information:
                    category = TaskErrorCategory.Message;
                    marker = MARKERTYPE.MARKER_OTHER_ERROR;
                    break;
                case ErrorKind.Warning:
                    category = TaskErrorCategory.Warning;
                    marker = (MARKERTYPE)11;
                    break;
                default:
                    category = TaskErrorCategory.Error;
                    marker = MARKERTYPE.MARKER_CODESENSE_ERROR;
                    break;
            }

            // Errors in other files get no visible marker in this buffer.
            if (!inThisFile)
                marker = MARKERTYPE.MARKER_INVISIBLE;

            // With an icon provider the task shows per-kind icons; without one a plain task is
            // created.
            if (m_Icons != null)
            {
                task = new CustomIconDocumentTask(m_Service.Site, buffer, marker, error.Span, error.FileName);
                switch (error.Kind)
                {
                    case ErrorKind.Information:
                        task.ImageIndex = m_Icons.InfoIconIndex;
                        break;
                    case ErrorKind.Warning:
                        task.ImageIndex = m_Icons.WarningIconIndex;
                        break;
                    default:
                        task.ImageIndex = m_Icons.IconWidth;
                        break;
                }
            }
            else
                task = new DocumentTask(m_Service.Site, buffer, marker, error.Span, error.FileName);

            // Tasks are fixed: normal priority, and neither text nor checkbox can be edited from
            // the list.
            task.Priority = TaskPriority.Normal;
            task.ErrorCategory = category;
            task.Category = (TaskCategory)30;
            task.Text = error.Text;
            task.IsTextEditable = false;
            task.IsCheckedEditable = false;
            return task;
        }

        /// <summary>
        /// Replaces the snapshot and rebuilds the list; a null buffer or array leaves the list
        /// empty.
        /// </summary>
        public void SetErrors(FileSpan[] errors, IVsTextLines buffer)
        {
            m_Snapshot = new ErrorSnapshot() { buffer = buffer, errors = errors };
            RebuildTasks();
        }

        /// <summary>
        /// Clears all tasks and recreates one per error that passes the filter, with list refresh
        /// suspended until the rebuild ends.
        /// </summary>
        private void RebuildTasks()
        {
            SuspendRefresh();
            try
            {
                Tasks.Clear();
                ErrorSnapshot snapshot = m_Snapshot;
                if (snapshot != null && snapshot.buffer != null && snapshot.errors != null)
                {
                    // Paths are compared in a normalized form: "C:/Src/A.cpp" becomes
                    // "c:\src\a.cpp", and a missing path becomes an empty string.
                    string bufferPath = FilePathUtilities.GetFilePath(snapshot.buffer);
                    if (bufferPath == null)
                        bufferPath = "";
                    else
                        bufferPath = bufferPath.Replace('/', '\\').ToLower();

                    RunningDocumentTable rdt = new RunningDocumentTable(m_Service.Site);
                    foreach (FileSpan error in snapshot.errors)
                    {
                        // Fatal is filtered with errors; kinds not listed here always pass.
                        switch (error.Kind)
                        {
                            case ErrorKind.Error:
                            case ErrorKind.Fatal:
                                if (!m_Filter.ShowErrors)
                                    continue;
                                break;
                            case ErrorKind.Warning:
                                if (!m_Filter.ShowWarnings)
                                    continue;
                                break;
                            case ErrorKind.Information:
                                if (!m_Filter.ShowMessages)
                                    continue;
                                break;
                        }

                        bool inThisFile = false;
                        try
                        {
                            // Uses the same normalization as the buffer path; a failure leaves the
                            // error treated as belonging to another file.
                            if (error.FileName != null && bufferPath == error.FileName.Replace('/', '\\').ToLower())
                                inThisFile = true;
                        }
                        catch
                        {
                        }

                        DocumentTask task = CreateTask(error, snapshot.buffer, inThisFile);
                        if (!string.IsNullOrEmpty(error.FileName))
                        {
                            try
                            {
                                // Failures to find the hierarchy item are ignored and the task is
                                // added without one.
                                task.HierarchyItem = rdt.GetHierarchyItem(error.FileName);
                            }
                            catch
                            {
                            }
                        }
                        Tasks.Add(task);
                    }
                }
            }
            finally
            {
                ResumeRefresh();
            }
        }

        /// <summary>
        /// Replaces the filter and rebuilds immediately from the stored snapshot.
        /// </summary>
        internal void ApplyFilterOptions(ErrorFilterOptions options)
        {
            m_Filter = options;
            RebuildTasks();
        }

        /// <summary>
        /// Task that ignores navigation requests when it was created without a file name.
        /// </summary>
        private class NavigableDocumentTask : DocumentTask
        {
            private readonly bool m_NoFile;

            public NavigableDocumentTask(IServiceProvider site, IVsTextLines buffer, MARKERTYPE marker, TextSpan span, string fileName)
                : base(site, buffer, marker, span, fileName)
            {
                m_NoFile = string.IsNullOrEmpty(fileName);
            }

            protected override void OnNavigate(EventArgs e)
            {
                if (m_NoFile)
                    return;
                base.OnNavigate(e);
            }
        }

        private class CustomIconDocumentTask : NavigableDocumentTask
        {
            public CustomIconDocumentTask(IServiceProvider site, IVsTextLines buffer, MARKERTYPE marker, TextSpan span, string fileName)
                : base(site, buffer, marker, span, fileName)
            {
            }

            /// <summary>
            /// Reports the task's image index, or E_NOTIMPL when it is -1.
            /// </summary>
            public int GetCustomIconIndex(out int index)
            {
                index = ImageIndex;
                if (index == -1)
                    return VSConstants.E_NOTIMPL;
                return VSConstants.S_OK;
            }
        }

        /// <summary>
        /// Buffer and errors captured together so a rebuild always sees a matching pair.
        /// </summary>
        private class ErrorSnapshot
        {
            public IVsTextLines buffer;
            public FileSpan[] errors;
        }
    }

    /// <summary>
    /// String enumerator over a fixed array; position never goes past the array's end.
    /// </summary>
    private class StringEnumerator : IVsEnumBSTR
    {
        private string[] m_Items;
        private int m_Position;

        public StringEnumerator(string[] items, int position = 0)
        {
            m_Items = items;
            m_Position = position;
        }

        public int Clone(out IVsEnumBSTR ppEnum)
        {
            ppEnum = new StringEnumerator(m_Items, m_Position);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Reports the total item count, not the number remaining.
        /// </summary>
        public int GetCount(out uint pceltCount)
        {
            pceltCount = (uint)m_Items.Length;
            return VSConstants.S_OK;
        }

        public int Next(uint celt, string[] rgelt, out uint pceltFetched)
        {
            // With 5 items at position 3, a request for 4 yields 2 and S_OK, and the next call
            // yields 0 and S_FALSE; a negative difference is clamped to 0.
            int count = Math.Min((int)celt, m_Items.Length - m_Position);
            if (count < 0)
                count = 0;
            for (int i = 0; i < count; i++)
                rgelt[i] = m_Items[m_Position++];
            pceltFetched = (uint)count;
            if (pceltFetched != 0)
                return VSConstants.S_OK;
            return VSConstants.S_FALSE;
        }

        public int Reset()
        {
            m_Position = 0;
            return VSConstants.S_OK;
        }

        public int Skip(uint celt)
        {
            // Skipping past the end clamps the position to the array length.
            m_Position = Math.Min(m_Position + (int)celt, m_Items.Length);
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// Window manager that tells the source's analyzer about the code window before the base adds
    /// or removes adornments.
    /// </summary>
    private class CodeWindowAdornments : CodeWindowManager
    {
        public CodeWindowAdornments(IVsCodeWindow window, Microsoft.VisualStudio.Package.Source source)
            : base(source.LanguageService, window, source)
        {
        }

        public override int AddAdornments()
        {
            LanguageSource src = Source as LanguageSource;
            if (src != null)
            {
                ITextViewFilter adornments = src.host.Analyzer;
                if (adornments != null)
                    adornments.SetCodeWindowState(CodeWindow, true);
            }
            return base.AddAdornments();
        }

        public override int RemoveAdornments()
        {
            LanguageSource src = Source as LanguageSource;
            if (src != null)
            {
                ITextViewFilter adornments = src.host.Analyzer;
                if (adornments != null)
                    adornments.SetCodeWindowState(CodeWindow, false);
            }
            return base.RemoveAdornments();
        }
    }

    /// <summary>
    /// Converts entries of the service's Win32 image list into WPF bitmaps, caching by index.
    /// </summary>
    private class ImageListHolder : IImageListHolder, IDisposable
    {
        private System.Windows.Forms.ImageList m_ImageList;

        /// <summary>
        /// Native call that fills NativeImageInfo with the bitmap handles and bounds for one image.
        /// </summary>
        [DllImport("comctl32.dll", EntryPoint = "ImageList_GetImageInfo")]
        public static extern bool ImageList_GetImageInfo(IntPtr himl, int index, NativeImageInfo info);

        /// <summary>
        /// Results are kept per index, including null for indexes the native call could not
        /// describe, so they are not retried.
        /// </summary>
        private readonly Dictionary<int, BitmapImage> m_Cache = new Dictionary<int, BitmapImage>();

        public ImageListHolder(CodeLanguageService service)
        {
            m_ImageList = service.GetImageList();
        }

        private IntPtr Handle
        {
            get { return m_ImageList.Handle; }
        }

        public void Dispose()
        {
        }

        public BitmapImage GetImage(int index)
        {
            BitmapImage image;
            if (!m_Cache.TryGetValue(index, out image))
            {
                NativeImageInfo info = new NativeImageInfo();
                if (ImageList_GetImageInfo(Handle, index, info))
                {
                    // Wraps the image list's bitmap handle in a managed bitmap.
                    Bitmap strip = Image.FromHbitmap(info.hbmImage);
                    Bitmap icon = strip.Clone(new Rectangle(0, 0, 16, 16), PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(icon))
                    {
                        // Copies the 16x16 cell at row index * 16 of the strip into the icon.
                        g.DrawImage(strip, new Rectangle(0, 0, 16, 16), new Rectangle(0, index * 16, 16, 16), GraphicsUnit.Pixel);
                    }
                    icon.MakeTransparent(icon.GetPixel(0, info.rectRight - info.rectBottom - 1));

                    // The icon is written to PNG in memory and loaded as a WPF bitmap from that
                    // stream.
                    MemoryStream stream = new MemoryStream();
                    icon.Save(stream, ImageFormat.Png);
                    stream.Position = 0;

                    image = new BitmapImage();
                    image.BeginInit();
                    image.StreamSource = stream;
                    image.EndInit();
                }
                m_Cache[index] = image;
            }
            return image;
        }

        /// <summary>
        /// Sequential layout so the class can be passed to the native call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class NativeImageInfo
        {
            public IntPtr hbmImage = IntPtr.Zero;
            public IntPtr hbmMask = IntPtr.Zero;
            public int unused1;
            public int rectLeft;
            public int rectBottom;
            public int rectTop;
            public int rectRight;
            public int unused2;
        }
    }

    /// <summary>
    /// Wraps the DockPanel found by FindEditorBarManager and the view's host control.
    /// </summary>
    private class EditorBarHost : IEditorBarManager
    {
        public readonly System.Windows.Controls.Control hostControl;
        private System.Windows.Controls.DockPanel dp;

        public EditorBarHost(System.Windows.Controls.DockPanel dp, System.Windows.Controls.Control host)
        {
            this.dp = dp;
            this.hostControl = host;
        }

        /// <summary>
        /// With the flag set the bar goes before the first child from another assembly, or at 0 if
        /// none: children own, own, foreign puts it at index 2; otherwise it goes first.
        /// </summary>
        public IDisposable AttachWpfBar(System.Windows.FrameworkElement bar, bool somethingElse)
        {
            if (somethingElse)
            {
                int insertionAt = 0;
                for (int n = 0; n < dp.Children.Count; n++)
                    if (dp.Children[n].GetType().Assembly != bar.GetType().Assembly)
                    {
                        insertionAt = n;
                        break;
                    }

                dp.Children.Insert(insertionAt, bar);
            }
            else
                dp.Children.Insert(0, bar);

            // Disposing the returned object removes the bar from the panel again.
            return new BarAttachment(dp, bar);
        }

        /// <summary>
        /// Undo handle for one inserted bar; disposing it only removes that bar.
        /// </summary>
        private class BarAttachment : IDisposable
        {
            private System.Windows.FrameworkElement bar;
            private System.Windows.Controls.DockPanel dp;

            public BarAttachment(System.Windows.Controls.DockPanel dp, System.Windows.FrameworkElement bar)
            {
                this.dp = dp;
                this.bar = bar;
            }

            public void Dispose()
            {
                dp.Children.Remove(bar);
            }
        }
    }
}
