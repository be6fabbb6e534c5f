/*
 * Places smart tags in a text buffer as stream markers and shows their action menus. Static tags
 * arrive in batches through SetStaticTags, which replaces the whole set on the captured
 * synchronization context; dynamic tags are added, moved and removed one at a time, keyed by the
 * tag. Each tag is wrapped in a SmartTagMarker that owns the buffer marker and a copy of the tag's
 * actions. When asked for a tip window, ShowTipWindow finds the wrapper by its marker and builds a
 * SmartTagData snapshot that serves the menu and runs the chosen action. Static markers are
 * guarded by m_Sync, dynamic ones by locking their dictionary.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor;
using Dravidor.LanguageServices;
using Dravidor.LanguageServices.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

class SmartTagBackend : Dravidor.LanguageServices.Interfaces.IUniversalSmartTagBackend
{
    const int SmartTagMarkerType = 23;
    const int WeakSmartTagMarkerType = 24;
    const uint StickyTipWindowFlag = 16;

    /// <summary>
    /// Set by AttachProvider and cleared by DetachProvider; exceptions from posted work are
    /// reported to it only while it is set.
    /// </summary>
    IUniversalSmartTagManager m_Backend;
    readonly IVsTextLines m_TextLines;
    /// <summary>
    /// Context that SetStaticTags posts its work to; while it is null, static tags are ignored.
    /// </summary>
    readonly SynchronizationContext m_SynchronizationContext;
    object m_Sync = new object();
    /// <summary>
    /// Replaced as a whole on each SetStaticTags run and searched by GetTagFromMarker under m_Sync.
    /// </summary>
    List<SmartTagMarker> m_StaticSmartTags = new List<SmartTagMarker>();
    /// <summary>
    /// Keyed by the tag itself, so one tag holds at most one marker.
    /// </summary>
    Dictionary<IUniversalSmartTag, SmartTagMarker> m_DynamicSmartTags = new Dictionary<IUniversalSmartTag, SmartTagMarker>();

    public SmartTagBackend(IVsTextLines textLines)
    {
        m_TextLines = textLines;
        // With no context on this thread, creating a Windows Forms control installs one, so later
        // posts run back on this thread.
        if (SynchronizationContext.Current == null)
            using (Control ctl = new Control())
            {
                ctl.CreateControl();
                m_SynchronizationContext = SynchronizationContext.Current;
            }
        m_SynchronizationContext =  SynchronizationContext.Current;
    }

    public void AttachProvider(IUniversalSmartTagManager manager)
    {
        m_Backend = manager;
        manager.OnBackendAttached(this);
    }

    public void DetachProvider()
    {
        if (m_Backend != null)
            m_Backend.OnBackendDetached();
        m_Backend = null;
    }

    public void SetStaticTags(IEnumerable<IStaticSmartTag> tags)
    {
        if (tags == null)
            return;
        if (m_SynchronizationContext == null)
            return;
        // The tags sequence is enumerated later, when the posted delegate runs, not during this
        // call.
        m_SynchronizationContext.Post(delegate
        {
            try
            {
                List<SmartTagMarker> oldTags;
                // The old list is swapped out under the lock and its markers are disposed outside
                // it, so a lookup sees either the old list or the new one.
                lock (m_Sync)
                    oldTags = Interlocked.Exchange(ref m_StaticSmartTags, new List<SmartTagMarker>());

                foreach(var tag in oldTags)
                    tag.Dispose();

                foreach (var tag in tags)
                {
                    FlatSpan span = new FlatSpan();
                    span.Start = tag.InitialOffset;
                    span.Length = tag.InitialLength;

                    var marker = CreateSmartTagMarker(span, tag);
                    // Tags whose marker cannot be created are skipped without any report.
                    if(marker != null)
                    {
                        // Removing the tag only invalidates its marker; the wrapper stays in the
                        // list until the next SetStaticTags run.
                        tag.TagRemoved += delegate { marker.Invalidate();  };
                        lock(m_Sync)
                           m_StaticSmartTags.Add(marker);
                    }    
                }
            }
            catch (Exception ex)
            {
                // A failure stops the rest of the batch; markers added so far are kept and the
                // exception goes to the attached manager, if any.
                var backend = m_Backend;
                if (backend != null)
                    backend.OnBackendException(ex);
            }
        }, null);
    }    

    SmartTagMarker CreateSmartTagMarker(FlatSpan span, IUniversalSmartTag tag)
    {
        // Markers need the buffer's IVsTextStream interface; without it no tag can be shown.
        var markerManager = m_TextLines as IVsTextStream;
        if(markerManager == null)
            return null;


        // Ephemeral tags use the weak marker type, all others the regular one.
        int markerType = tag.IsEphemeral ? WeakSmartTagMarkerType : SmartTagMarkerType;
        IVsTextStreamMarker[] markers = new IVsTextStreamMarker[1];

        // The wrapper is handed over as the marker's client before its marker exists, so SetMarker
        // must follow a successful creation.
        SmartTagMarker native = new SmartTagMarker(tag, this);
        if (ErrorHandler.Failed(markerManager.CreateStreamMarker(markerType, span.Start, span.Length, native, markers)))
            return null;
        if(markers[0] == null)
            return null;
        native.SetMarker(markers[0]);
        return native;
    }

    public void RemoveDynamicTag(IUniversalSmartTag tag)
    {
        SmartTagMarker tg;
        lock (m_DynamicSmartTags)
        {
            if (!m_DynamicSmartTags.TryGetValue(tag, out tg))
                return;
            m_DynamicSmartTags.Remove(tag);
         }

        // The marker is disposed outside the lock once its entry is gone; an unknown tag is a
        // no-op.
        tg.Dispose();         
    }

    public void AddDynamicTag(IUniversalSmartTag tag, FlatSpan span)
    {
        // The marker is created before taking the lock; if the tag is already present, this new
        // marker is disposed and the existing one kept.
        var rs = CreateSmartTagMarker(span, tag);
        bool release = false;
        lock (m_DynamicSmartTags)
        {
            if (m_DynamicSmartTags.ContainsKey(tag))
                release = true;
            else
                m_DynamicSmartTags[tag] = rs;
        }

        if (release)
            rs.Dispose();
    }

    public void UpdateDynamicTag(IUniversalSmartTag item, FlatSpan span, bool setTransientState)
    {
        SmartTagMarker marker;
        lock (m_DynamicSmartTags)
        {
            if (!m_DynamicSmartTags.TryGetValue(item, out marker))
                return;
        }
        // Unknown tags are ignored; the known marker is moved outside the lock.
        marker.UpdateSpan(span);        
    }

    internal void ShowTipWindow(ServiceProvider sp, IVsTextStreamMarker marker, IVsTextViewEx textView, bool stickyTag)
    {
        if (textView == null)
            return;
        // Each step returns quietly at the first missing piece: no view, no tag for the marker, no
        // span data, no registry or a failed creation.
        var tag = GetTagFromMarker(marker);
        if (tag == null)
            return;
        var data = tag.CreateSmartTagData(sp);
        if (data == null)
            return;
        var reg = (ILocalRegistry)sp.GetService(typeof(SLocalRegistry));
        if (reg == null)
            return;
        IntPtr pUnk;
        var cls = typeof(VsSmartTagTipWindowClass).GUID;
        var iid = VSConstants.IID_IUnknown;
        if (ErrorHandler.Failed(reg.CreateInstance(cls, null, ref iid, 1 /*CLSCTX_INPROC_SERVER*/, out pUnk)))
            return;
        IVsSmartTagTipWindow tipWindow;
        try
        {
            // The runtime wrapper keeps its own reference, so the pointer from CreateInstance is
            // released whether or not the cast succeeds.
            tipWindow = (IVsSmartTagTipWindow)Marshal.GetObjectForIUnknown(pUnk);
        }
        finally
        {
            Marshal.Release(pUnk);
        }

        tipWindow.SetSmartTagData(data);

        // Sticky tags add StickyTipWindowFlag; otherwise the flags stay 0.
        uint flags = 0;
        if (stickyTag)
            flags |= StickyTipWindowFlag;

        textView.UpdateSmartTagWindow(tipWindow, flags);
    }

    SmartTagMarker GetTagFromMarker(IVsTextStreamMarker marker)
    {
        if(marker == null)
            return null;
        // Static tags are searched first, then dynamic ones; the first wrapper holding this exact
        // marker reference wins.
        lock (m_Sync)
            foreach (var tag in m_StaticSmartTags)
                if (tag.MatchesMarker(marker))
                    return tag;
        lock (m_DynamicSmartTags)
            foreach (var tag in m_DynamicSmartTags.Values)
                if (tag.MatchesMarker(marker))
                    return tag;
        return null;
    }

    class SmartTagMarker : IVsTextMarkerClient, IDisposable
    {
        private IVsTextStreamMarker m_Marker;
        readonly IUniversalSmartTag m_Tag;

        private const string openCommand = "Quick Actions";
        /// <summary>
        /// Filled from tag.Actions when the wrapper is built, so later changes to the tag's actions
        /// are not seen here.
        /// </summary>
        List<IUniversalSmartTagAction> m_Actions = new List<IUniversalSmartTagAction>();

        private SmartTagBackend m_Integration;

        public SmartTagMarker(IUniversalSmartTag tag, SmartTagBackend integration)
        {
            m_Tag = tag;
            m_Integration = integration;
            m_Actions.AddRange(tag.Actions);
        }

        public int  ExecMarkerCommand(IVsTextMarker pMarker, int iItem )
        {
            // iItem indexes m_Actions directly; out of range returns E_FAIL without invoking
            // anything.
            if (iItem < 0 || iItem >= m_Actions.Count)
                return VSConstants.E_FAIL;
            m_Actions[iItem].Invoke();
            return VSConstants.S_OK;
        }

        public int  GetMarkerCommandInfo(IVsTextMarker pMarker, int iItem, string[] pbstrText, uint[] pcmdf )
        {
            int index;
            // Only items 0 to 9 that have an action report text and enabled state; anything else
            // returns E_NOTIMPL.
            if (iItem >= 0 && iItem <= 9 && (index = (iItem)) < m_Actions.Count)
            {
                if (pbstrText != null)
                    pbstrText[0] = m_Actions[index].Text;
                if (pcmdf != null)
                    pcmdf[0] = (uint)OLECMDF.OLECMDF_SUPPORTED | (uint)OLECMDF.OLECMDF_ENABLED;

                return VSConstants.S_OK;
            }

            return VSConstants.E_NOTIMPL;
        }

        public int  GetTipText(IVsTextMarker pMarker, string[] pbstrText = null)
        {
            if (pbstrText != null)
                pbstrText[0] = openCommand;

            return VSConstants.S_OK;
        }

        public void  MarkerInvalidated()
        {
            // Empty default implementation.
        }

        public int  OnAfterMarkerChange(IVsTextMarker pMarker)
        {
            return VSConstants.S_OK;
        }

        public void  OnAfterSpanReload()
        {
        }

        public void  OnBeforeBufferClose()
        {
        }

        public void  OnBufferSave(string pszFileName)
        {
        }

        internal void SetMarker(IVsTextStreamMarker marker)
        {
            m_Marker = marker;
        }


        /// <summary>
        /// Clearing m_Marker makes a second Dispose a no-op and makes UpdateSpan,
        /// CreateSmartTagData and Invalidate do nothing afterwards.
        /// </summary>
        public void Dispose()
        {
            if (m_Marker != null)
            {
                m_Marker.Invalidate();
                m_Marker.UnadviseClient();
                m_Marker = null;
            }
        }


        internal void UpdateSpan(FlatSpan span)
        {
            IVsTextStreamMarker marker = m_Marker;
            if (marker != null)
                marker.ResetSpan(span.Start, span.Length);
        }

        internal IVsSmartTagData CreateSmartTagData(ServiceProvider sp)
        {
            var m = m_Marker;
            if (m == null)
                return null;
            int start, length;
            // The span is read now, so the data object keeps where the marker was at this moment
            // even if the text later moves.
            if (ErrorHandler.Failed( m.GetCurrentSpan(out start, out length)))
                return null;
            return new SmartTagData(start, length, sp, m_Actions, m_Integration);
        }

        public bool MatchesMarker(IVsTextStreamMarker marker)
        {
            // Reference comparison against the stored marker; a disposed wrapper matches only
            // null, which GetTagFromMarker never passes.
            return m_Marker == marker;
        }

        internal void Invalidate()
        {
            if (m_Marker != null)
                m_Marker.Invalidate();
        }

        class SmartTagData : IVsSmartTagData, IOleCommandTarget
        {
            /// <summary>
            /// Menu command ids map to actions by subtracting FirstActionCommandId: id 1538 runs
            /// action 2.
            /// </summary>
            const uint FirstActionCommandId = 1536;
            const int ContextMenuId = 4372;

            readonly int m_Offset;
            readonly int m_Length;
            readonly ServiceProvider m_Provider;
            
            /// <summary>
            /// The same list object as the owning wrapper, not a copy.
            /// </summary>
            readonly List<IUniversalSmartTagAction> m_Actions;
            private SmartTagBackend m_Integration;

            public SmartTagData(int offset, int length, ServiceProvider provider, List<IUniversalSmartTagAction> actions, SmartTagBackend i)
            {
                m_Offset = offset;
                m_Length = length;
                m_Provider = provider;
                m_Integration = i;
                m_Actions = actions;
            }

            #region IVsSmartTagData Members

            public int  GetContextMenuInfo(out System.Guid pguidCmdGroup, out int pdwCmdId, out Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget ppCmdTarget )
            {
                pguidCmdGroup = m_Provider.r1;
                pdwCmdId = ContextMenuId;
                ppCmdTarget = this;

                return VSConstants.S_OK;
            }

            public int  GetContextStream(out int pstart, out int plength)
            {
                pstart = m_Offset;
                plength = m_Length;

                return VSConstants.S_OK;
            }

            public int  GetImageIndex(out int pIndex)
            {
                pIndex = 2;

                return VSConstants.S_OK;
            }

            public int  GetTimerInterval(out int pInterval)
            {
                pInterval = 500;

                return VSConstants.S_OK;
            }

            public int  GetTipText(out string pbstrTip)
            {
                pbstrTip = openCommand;

                return VSConstants.S_OK;
            }

            public int  IsLeftJustified(out int pfLeftJustified)
            {
                pfLeftJustified = 1;

                return VSConstants.S_OK;
            }

            public int  OnDismiss()
            {
                return VSConstants.S_OK;
            }

            public int  OnInvocation()
            {
                return VSConstants.S_OK;
            }

            public int  UpdateView()
            {
                return VSConstants.S_OK;
            }

            #endregion

            #region IOleCommandTarget Members

            public int  Exec(ref System.Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr vaIn, IntPtr vaOut)
            {
                // Commands from another group, ids below FirstActionCommandId and ids past the
                // last action all return E_INVALIDARG.
                if (pguidCmdGroup == m_Provider.r1 && nCmdID >= FirstActionCommandId)
                {
                    int actionIndex = (int)nCmdID - (int)FirstActionCommandId;
                    if(actionIndex < m_Actions.Count)
                    {
                        m_Actions[actionIndex].Invoke();
                        return VSConstants.S_OK;
                    }                    
                }
                return VSConstants.E_INVALIDARG;
            }

            public int  QueryStatus(ref System.Guid pguidCmdGroup, uint cCmds, Microsoft.VisualStudio.OLE.Interop.OLECMD[] prgCmds, IntPtr pCmdText)
            {
                if (prgCmds == null)
                    return VSConstants.E_POINTER;

                if (pguidCmdGroup == m_Provider.r1)
                {
                    for (int i = 0; i < prgCmds.Length; i++)
                    {
                        if (prgCmds[i].cmdID >= FirstActionCommandId)
                        {
                            int actionIndex = (int)prgCmds[i].cmdID - (int)FirstActionCommandId;
                            if (actionIndex < m_Actions.Count)
                            {
                                prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_ENABLED | OLECMDF.OLECMDF_SUPPORTED);
                                // Text is filled only when a single command is queried, into the
                                // OLECMDTEXT block at pCmdText: flags at byte 0, actual count at
                                // 4, buffer size at 8, characters from 12.
                                if (prgCmds.Length == 1)
                                {
                                    string text = m_Actions[actionIndex].Text;
                                    // maxLength counts the terminator: for text "Fix" and a
                                    // 10-character buffer it is 4, three characters are copied and
                                    // the terminator lands at byte 12 + 3 * 2 = 18.
                                    int maxLength = Math.Min(text.Length + 1, Marshal.ReadInt32(pCmdText, 8));

                                    Marshal.Copy(text.ToCharArray(), 0, (IntPtr)((long)pCmdText + 12), maxLength - 1);
                                    Marshal.WriteInt32(pCmdText, 4, maxLength);

                                    if (maxLength > 0)
                                        Marshal.WriteInt16(pCmdText, 12 + ((maxLength - 1) * 2), 0);

                                    // Writing 1 to the flags marks the returned text as the
                                    // command name.
                                    Marshal.WriteInt32(pCmdText, 0, 1);
                                }
                            }
                        }
                    }                    
                }
                return VSConstants.S_OK;
            }

            #endregion
        }
    }
}
