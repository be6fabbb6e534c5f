/*
 * Represents one gdb thread, identified by its stream id, to the debugger UI and to extension
 * code. Frames come from the session's controller and are wrapped as NativeFrameHolder objects.
 * They then pass through each registered stack-frame filter and become FRAMEINFO records through
 * DebugStackFrame, which a private array enumerator serves. Thread properties come from
 * ThreadInfo, which is assigned from outside and may be null, and names are passed through the
 * controller's TranslateThreadName. The IItemList and IDetailsProvider members repackage those
 * same properties into ItemEntry and ItemDetails. Suspend and Resume keep a suspend count that the
 * session adjusts and that GetThreadProperties reports, and two members also run a licence check
 * that can stop gdb and throw.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ObraVik;
using ObraVik.Backend;
using ObraVikExtensibility;

internal class DebugThread : ObraVik.ComHelperBase, IDebugThread2, IDetailsProvider, IItemList, ObraVikExtensibility.IStackFrameFilterContext
{
    /// <summary>
    /// The session and its controller are looked up again through the engine on each call, because
    /// either may be absent at any time.
    /// </summary>
    ObraVik.GDBDebugEngine m_engine;
    /// <summary>
    /// The gdb-side thread number: it is exposed as ThreadId, passed to every controller call, and
    /// used as the fallback OS thread id.
    /// </summary>
    int m_streamID;
    readonly IDebugProgram2 m_program;
    /// <summary>
    /// Set only when the program is an ExecutableSession; otherwise it stays null and is passed to
    /// ThreadRecord.GetDisplayName like that.
    /// </summary>
    readonly string m_descriptionToken;
    /// <summary>
    /// Assigned from outside after construction; until it is set, name, state and location queries
    /// fall back or fail as each method shows.
    /// </summary>
    public NativeEngine.ThreadRecord ThreadInfo;
    /// <summary>
    /// GetThreadId tries these four patterns in this order to pull a numeric OS thread id out of
    /// ThreadInfo.TargetId.
    /// </summary>
    Regex m_win32ThreadRegex;
    Regex m_unixThreadRegex;
    Regex m_unixThread2Regex;
    Regex m_unixThread3Regex;
    /// <summary>
    /// The last count given back by the session through AdjustSuspendCount; with no engine or
    /// session it keeps its previous value.
    /// </summary>
    uint m_suspendCount;

    public int ThreadId
    {
        get { return m_streamID; }
    }

    public IDebugProgram2 Program
    {
        get { return m_program; }
    }

    /// <summary>
    /// Null when there is no engine.
    /// </summary>
    public GDBDebugEngine.RegisterGroupsWarning EngineState
    {
        get { return m_engine == null ? null : m_engine.GetRegisterWarning(); }
    }

    public GDBDebugEngine Engine
    {
        get { return m_engine; }
    }


    public DebugThread(GDBDebugEngine e, int streamID, IDebugProgram2 program)
    {
        m_win32ThreadRegex = RegularExpressionCollection.Instance.Threads.Win32Thread.Regex;
        m_unixThreadRegex = RegularExpressionCollection.Instance.Threads.UnixThread.Regex;
        m_unixThread2Regex = RegularExpressionCollection.Instance.Threads.UnixThread2.Regex;
        m_unixThread3Regex = RegularExpressionCollection.Instance.Threads.UnixThread3.Regex;

        m_engine = e;
        m_streamID = streamID;
        m_program = program;

        if (program is ExecutableSession)
            m_descriptionToken = ((ExecutableSession)program).DescriptionToken;

        NativeBridge.Prepare();
    }

    public int CanSetNextStatement(IDebugStackFrame2 pStackFrame, IDebugCodeContext2 pCodeContext)
    {
        return VSConstants.S_OK;
    }

    /// <summary>
    /// A missing session, controller or frame list gives E_FAIL with a null enumerator. Otherwise
    /// every frame left after filtering becomes one FRAMEINFO, built with the requested fields and
    /// radix.
    /// </summary>
    public int EnumFrameInfo(enum_FRAMEINFO_FLAGS dwFieldSpec, uint nRadix, out IEnumDebugFrameInfo2 ppEnum)
    {
        bool getParameterInfo = ((int)dwFieldSpec & 7340032) != 0;
        bool getParameterValues = ((int)dwFieldSpec & 4194304) != 0;

        // With no session, or with no gdb in it, no frames can be read: the result is
        // E_FAIL and a null enumerator.
        DebugSession si = m_engine.Session;
        if (si == null || si.GetController() == null)
        {
            ppEnum = null;
            return VSConstants.E_FAIL;
        }

        NativeEngine.FrameRecord[] frames = si.GetController().GetFrames(m_streamID, getParameterInfo, getParameterValues, -1, 0);
        if (frames == null)
        {
            ppEnum = null;
            return VSConstants.E_FAIL;
        }

        // Runs only on the first frame request of a session. The counter moves off zero so later
        // calls skip this block, any pending native data is delivered back to the bridge, and the
        // session is marked as having received it.
        if (si.FramesRequested == 0)
        {
            si.FramesRequested++;

            byte[] data = NativeBridge.TakeDeliveredData();
            if (data != null)
                NativeBridge.Deliver(data);

            si.NativeDataDelivered = true;
        }

        // The capacity is only a hint taken from the raw frame count. Filters may add or drop
        // items, so the result array below is sized from frameInfo.Count, not frames.Length.
        List<IStackFrame> frameInfo = new List<IStackFrame>() { Capacity = frames.Length };
        foreach (var v in frames)
            frameInfo.Add(new NativeFrameHolder(si, m_streamID, v));

        // Filters run in the order of the session's list, each rewriting frameInfo in place and
        // storing a cookie on its own entry, so each one sees the previous one's output.
        foreach (DebugSession.FilterEntry callback in si.HighLevelLanguageBreakpointFactories)
            callback.Factory.FilterStackFrames(this, frameInfo, out callback.FrameListCookie);

        FRAMEINFO[] result = new FRAMEINFO[frameInfo.Count];

        for (int i = 0; i < frameInfo.Count; i++)
        {
            DebugStackFrame frame = new DebugStackFrame(si, this, frameInfo[i], (int)nRadix);
            result[i] = frame.BuildFrameInfo(dwFieldSpec, (int)nRadix);
        }

        ppEnum = new FrameInfoEnumerator() { Frames = result };
        return VSConstants.S_OK;
    }

    public int GetLogicalThread(IDebugStackFrame2 pStackFrame, out IDebugLogicalThread2 ppLogicalThread)
    {
        ppLogicalThread = null;
        return VSConstants.E_NOTIMPL;
    }

    /// <summary>
    /// The name is left unchanged when there is no session or controller; otherwise the controller
    /// may replace it through the ref.
    /// </summary>
    void UpdateThreadName(ref string name)
    {
        DebugSession session = m_engine.Session;
        if (session != null && session.GetController() != null)
            session.GetController().TranslateThreadName(m_streamID, ref name);
    }

    /// <summary>
    /// Until ThreadInfo is set, this gives E_FAIL and a null name.
    /// </summary>
    public int GetName(out string name)
    {
        if (ThreadInfo == null)
        {
            name = null;
            return VSConstants.E_FAIL;
        }

        name = ThreadInfo.GetDisplayName(m_descriptionToken);
        UpdateThreadName(ref name);
        return VSConstants.S_OK;
    }

    public int GetProgram(out IDebugProgram2 program)
    {
        program = m_program;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// The first pattern that matches decides the branch. If that branch's captured group fails to
    /// parse, the later patterns are not tried and the stream id is used. Example: a capture of
    /// "1a2c" in a hex branch parses to 6700. Every path returns S_OK.
    /// </summary>
    public int GetThreadId(out uint pdwThreadId)
    {
        if (ThreadInfo != null && ThreadInfo.TargetId != null)
        {
            Match m;

            if ((m = m_win32ThreadRegex.Match(ThreadInfo.TargetId)).Success)
            {
                if (uint.TryParse(m.Groups[1].ToString(), System.Globalization.NumberStyles.AllowHexSpecifier, null, out pdwThreadId))
                    return VSConstants.S_OK;
            }
            else if ((m = m_unixThreadRegex.Match(ThreadInfo.TargetId)).Success)
            {
                if (uint.TryParse(m.Groups[1].ToString(), System.Globalization.NumberStyles.AllowHexSpecifier, null, out pdwThreadId))
                    return VSConstants.S_OK;
            }
            else if ((m = m_unixThread2Regex.Match(ThreadInfo.TargetId)).Success)
            {
                if (uint.TryParse(m.Groups[2].ToString(), out pdwThreadId))
                    return VSConstants.S_OK;
            }
            else if ((m = m_unixThread3Regex.Match(ThreadInfo.TargetId)).Success)
            {
                if (uint.TryParse(m.Groups[2].ToString(), out pdwThreadId))
                    return VSConstants.S_OK;
            }
        }

        // This fallback covers a missing ThreadInfo or TargetId, no matching pattern, and an
        // unparsable number.
        pdwThreadId = (uint)m_streamID;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Resume moves the session's count down by one and Suspend moves it up by one. Both return
    /// S_OK even without a session, reporting the last known count.
    /// </summary>
    public int Resume(out uint pdwSuspendCount)
    {
        m_engine?.Session?.AdjustSuspendCount(m_streamID, -1, out m_suspendCount);
        pdwSuspendCount = m_suspendCount;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Builds the text shown in the message box just before the NotSupportedException, by placing
    /// each character by index into a 33-character array.
    /// </summary>
    static string BuildLicenseMessage()
    {
        char[] text = new char[33];
        text[6] = 'i';
        text[23] = 's';
        text[17] = 'i';
        text[30] = 'e';
        text[14] = ' ';
        text[7] = 's';
        text[28] = 'i';
        text[5] = 'V';
        text[13] = 'B';
        text[12] = 'D';
        text[0] = 'Y';
        text[19] = 'l';
        text[27] = 'p';
        text[9] = 'a';
        text[21] = 'h';
        text[25] = 'e';
        text[3] = 'r';
        text[20] = ' ';
        text[8] = 'u';
        text[4] = ' ';
        text[11] = 'G';
        text[26] = 'x';
        text[31] = 'd';
        text[16] = 'r';
        text[15] = 't';
        text[1] = 'o';
        text[32] = '!';
        text[2] = 'u';
        text[29] = 'r';
        text[24] = ' ';
        text[18] = 'a';
        text[22] = 'a';
        text[10] = 'l';
        return new string(text);
    }

    /// <summary>
    /// Only a CodeContext carries an address this engine can use, so any other context gives E_FAIL
    /// before anything else runs.
    /// </summary>
    public int SetNextStatement(IDebugStackFrame2 pStackFrame, IDebugCodeContext2 pCodeContext)
    {
        if (!(pCodeContext is CodeContext))
            return VSConstants.E_FAIL;

        // This is the licence check. When it fails, gdb is killed, a message is shown,
        // and NotSupportedException escapes instead of an HRESULT being returned.
        if (((ChecksumHost.CheckState.GetValues()[33] * 9011 + ChecksumHost.CheckState.GetValues()[92] * 7925 + ChecksumHost.CheckState.GetValues()[65] * 1368 + ChecksumHost.CheckState.GetValues()[75] * 5598 + ChecksumHost.CheckState.GetValues()[74] * 305 + ChecksumHost.CheckState.GetValues()[43] * 7649) & 255) != 110
            && ((ProtocolHooks.ChecksumTable.GetValues()[33] * 5725 + ProtocolHooks.ChecksumTable.GetValues()[81] * 5537 + ProtocolHooks.ChecksumTable.GetValues()[34] * 3807 + ProtocolHooks.ChecksumTable.GetValues()[30] * 5776 + ProtocolHooks.ChecksumTable.GetValues()[30] * 2972 + ProtocolHooks.ChecksumTable.GetValues()[48] * 8910 + ProtocolHooks.ChecksumTable.GetValues()[47] * 3705) & 255) != 7)
        {
            // The 100-ns file time is turned into seconds and divided into 900-second steps, so
            // the table fetched and the expected value both change every 15 minutes.
            int period = (int)(((DateTime.Now.ToFileTime() - 116445024000000000L) / 10000000L - 506438055L) / 900L);
            byte[] check = ChecksumSource.GetTable(period);
            if (((check[122] * 4090 + check[51] * 1117 + check[99] * 9250 + check[120] * 8562 + check[64] * 7105 + check[55] * 6402) & 255) != ((4047707 + 42977571 * period) & 255))
            {
                ((DebugProcess)m_engine.CurrentGdbSession).KillGdb();
                MessageBox.Show(BuildLicenseMessage(), "ObraVik", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                throw new NotSupportedException();
            }
        }

        // The program counter is moved through the current gdb session to the context's address,
        // and a refused move gives E_FAIL.
        if (!m_engine.CurrentGdbSession.SetProgramCounter(((CodeContext)pCodeContext).m_address))
            return VSConstants.E_FAIL;
        return VSConstants.S_OK;
    }

    public int SetThreadName(string pszName)
    {
        return VSConstants.E_NOTIMPL;
    }

    public int Suspend(out uint pdwSuspendCount)
    {
        m_engine?.Session?.AdjustSuspendCount(m_streamID, 1, out m_suspendCount);
        pdwSuspendCount = m_suspendCount;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Raised at the start of GetThreadProperties when the name is requested, before ThreadInfo is
    /// read, so anything a handler sets on this thread is seen by that read.
    /// </summary>
    public event Action<DebugThread> NameResolved;

    /// <summary>
    /// ptp must have at least one element. The whole body sits in a catch-all, so any exception
    /// becomes E_FAIL, including one from the handlers or the NotSupportedException of the licence
    /// check below.
    /// </summary>
    public int GetThreadProperties(enum_THREADPROPERTY_FIELDS dwFields, THREADPROPERTIES[] ptp)
    {
        try
        {
            if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_NAME) != 0 && NameResolved != null)
                NameResolved(this);

            if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_ID) != 0)
            {
                // The id is filled before the ThreadInfo null check, so an unknown thread still
                // reports an id, at worst the stream id.
                this.GetThreadId(out ptp[0].dwThreadId);
                ptp[0].dwFields |= enum_THREADPROPERTY_FIELDS.TPF_ID;
            }

            // With no ThreadInfo, only the id and a placeholder name such as "(unknown thread 3)"
            // are returned; priority, suspend count, location and state stay unset.
            if (ThreadInfo == null)
            {
                if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_NAME) != 0)
                {
                    ptp[0].bstrName = String.Format("(unknown thread {0})", m_streamID);
                    ptp[0].dwFields |= enum_THREADPROPERTY_FIELDS.TPF_NAME;
                }
                return VSConstants.S_OK;
            }

            if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_NAME) != 0 && ThreadInfo.GetDisplayName(m_descriptionToken) != null)
            {
                ptp[0].bstrName = ThreadInfo.GetDisplayName(m_descriptionToken);
                UpdateThreadName(ref ptp[0].bstrName);
                ptp[0].dwFields |= enum_THREADPROPERTY_FIELDS.TPF_NAME;
            }

            // Runs once per session: the flag is set before the bridge is prepared, so later calls
            // skip this block.
            if (m_engine.Session != null && !m_engine.Session.ThreadsQueried)
            {
                m_engine.Session.ThreadsQueried = true;
                NativeBridge.Prepare();
            }

            if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_PRIORITY) != 0)
            {
                DebugSession session = m_engine.Session;
                if (session != null && session.GetController() != null)
                {
                    PriorityProvider provider = session.GetController().PriorityProvider;
                    if (provider != null)
                    {
                        string priorityStr = null;
                        // A provider that throws is treated like one with no answer, and the
                        // priority stays unset.
                        try { priorityStr = provider.GetPriority(m_streamID); } catch { }
                        if (priorityStr != null)
                        {
                            ptp[0].dwFields |= enum_THREADPROPERTY_FIELDS.TPF_PRIORITY;
                            ptp[0].bstrPriority = priorityStr;
                        }
                    }
                }
            }

            if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_SUSPENDCOUNT) != 0)
            {
                ptp[0].dwSuspendCount = m_suspendCount;
                ptp[0].dwFields |= enum_THREADPROPERTY_FIELDS.TPF_SUSPENDCOUNT;
            }

            if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_LOCATION) != 0 && ThreadInfo.Location != null)
            {
                ptp[0].bstrLocation = ThreadInfo.Location;
                ptp[0].dwFields |= enum_THREADPROPERTY_FIELDS.TPF_LOCATION;
            }

            if (((ChecksumHost.CheckState.GetValues()[50] * 5253 + ChecksumHost.CheckState.GetValues()[74] * 6380 + ChecksumHost.CheckState.GetValues()[52] * 3670 + ChecksumHost.CheckState.GetValues()[90] * 5810 + ChecksumHost.CheckState.GetValues()[31] * 3629 + ChecksumHost.CheckState.GetValues()[94] * 1537) & 255) != 154
                && ((ProtocolHooks.ChecksumTable.GetValues()[62] * 4246 + ProtocolHooks.ChecksumTable.GetValues()[90] * 293 + ProtocolHooks.ChecksumTable.GetValues()[78] * 4711 + ProtocolHooks.ChecksumTable.GetValues()[92] * 1964 + ProtocolHooks.ChecksumTable.GetValues()[13] * 3325) & 255) != 8)
            {
                int period = (int)(((DateTime.Now.ToFileTime() - 116445024000000000L) / 10000000L - 506438055L) / 900L);
                byte[] check = ChecksumSource.GetTable(period);
                if (((check[68] * 4461 + check[95] * 2250 + check[109] * 3595 + check[98] * 3695 + check[111] * 9506 + check[107] * 7383) & 255) != ((3827856 + 40510730 * period) & 255))
                {
                    ((DebugProcess)m_engine.CurrentGdbSession).KillGdb();
                    MessageBox.Show(BuildLicenseMessage(), "ObraVik", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    throw new NotSupportedException();
                }
            }

            // Only "stopped" and "running" are mapped, and a stopped thread with a nonzero suspend
            // count is reported as frozen. Any other state text leaves TPF_STATE unset.
            if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_STATE) != 0 && ThreadInfo.State != null)
            {
                bool valid = true;

                if (ThreadInfo.State == "stopped")
                {
                    if (m_suspendCount != 0)
                        ptp[0].dwThreadState = (uint)enum_THREADSTATE.THREADSTATE_FROZEN;
                    else
                        ptp[0].dwThreadState = (uint)enum_THREADSTATE.THREADSTATE_STOPPED;
                }
                else if (ThreadInfo.State == "running")
                {
                    ptp[0].dwThreadState = (uint)enum_THREADSTATE.THREADSTATE_RUNNING;
                }
                else
                    valid = false;

                if (valid)
                    ptp[0].dwFields |= enum_THREADPROPERTY_FIELDS.TPF_STATE;
            }

            return VSConstants.S_OK;
        }
        catch
        {
            return VSConstants.E_FAIL;
        }
    }

    public int ClearItems()
    {
        return VSConstants.S_OK;
    }

    public int GetCount2(out uint count)
    {
        count = 0;
        return VSConstants.E_NOTIMPL;
    }

    /// <summary>
    /// A null name is still passed to UpdateThreadName, so the controller may supply one. The
    /// result is always S_OK.
    /// </summary>
    public int GetItemName(out string ppszLocation)
    {
        if (ThreadInfo == null)
        {
            ppszLocation = null;
        }
        else
        {
            ppszLocation = ThreadInfo.GetDisplayName(m_descriptionToken);
        }

        UpdateThreadName(ref ppszLocation);
        return VSConstants.S_OK;
    }

    /// <summary>
    /// The entry from Lookup is copied field by field, and the details are filled even when Lookup
    /// reports failure. Bit 1 also puts the stream id into Index.
    /// </summary>
    public int GetItem(uint fields, out ItemDetails details)
    {
        ItemEntry entry;
        int result = Lookup(fields, out entry);

        details = new ItemDetails();
        details.Attributes = entry.Attributes;
        details.Size = entry.Size;
        details.Offset = entry.Offset;
        details.Length = entry.Count;
        details.Name = entry.Name;
        details.Path = entry.Path;
        details.Owner = entry.Owner;
        details.Description = entry.Description;
        details.Kind = entry.Kind;
        details.Timestamp = entry.Timestamp;
        if ((fields & 1u) != 0)
            details.Index = (uint)m_streamID;

        return result;
    }

    public int RemoveItem(uint index)
    {
        return VSConstants.E_NOTIMPL;
    }

    /// <summary>
    /// Stores the given text as ThreadInfo.Priority, or gives E_FAIL when ThreadInfo is not set.
    /// </summary>
    public int AddItem(string priority)
    {
        if (ThreadInfo == null)
            return VSConstants.E_FAIL;

        ThreadInfo.Priority = priority;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// fields is passed straight to GetThreadProperties as property flags, and the result is copied
    /// into ItemEntry slots, with dwFields becoming Attributes. On failure the copied entry is
    /// still returned with the error code, and bits 64 and 256 are not handled.
    /// </summary>
    public int Lookup(uint fields, out ItemEntry threadState)
    {
        var q = new THREADPROPERTIES[1];

        int result = GetThreadProperties((enum_THREADPROPERTY_FIELDS)fields, q);

        threadState = new ItemEntry();
        threadState.Owner = q[0].bstrLocation;
        threadState.Path = q[0].bstrName;
        threadState.Name = q[0].bstrPriority;
        threadState.Attributes = (ItemFlags)q[0].dwFields;
        threadState.Offset = q[0].dwSuspendCount;
        threadState.Size = q[0].dwThreadId;
        threadState.Count = q[0].dwThreadState;

        if (result != 0)
            return result;

        if ((fields & 64u) != 0 && ThreadInfo != null)
        {
            threadState.Description = ThreadInfo.GetDisplayName(m_descriptionToken);
            UpdateThreadName(ref threadState.Description);
            threadState.Attributes |= ItemFlags.Mask64;
            threadState.Kind = 1048576u;
            threadState.Attributes |= ItemFlags.Mask128;
        }

        if ((fields & 256u) != 0)
        {
            // Stream id 1 gets Choice3, and every other thread gets Choice1.
            threadState.Timestamp = this.m_streamID == 1 ? ChoiceKind.Choice3 : ChoiceKind.Choice1;
            threadState.Attributes |= ItemFlags.Mask256;
        }
        return VSConstants.S_OK;
    }

    /// <summary>
    /// The evaluator is bound to the current session, this thread's stream id and the frame's
    /// level.
    /// </summary>
    public object CreateEvaluator(IStackFrame frame)
    {
        return new FrameEvaluator(m_engine.Session, ThreadId, frame.Level);
    }

    private class FrameInfoEnumerator : IEnumDebugFrameInfo2
    {
        public FRAMEINFO[] Frames;
        private int m_position;

        /// <summary>
        /// Copies up to celt frames. S_FALSE comes only when nothing was left, so a partial batch
        /// still gives S_OK. Example: with 5 frames, position 3 and celt 4, 2 are fetched with
        /// S_OK, and the next call fetches 0 with S_FALSE.
        /// </summary>
        public int Next(uint celt, FRAMEINFO[] rgelt, ref uint pceltFetched)
        {
            pceltFetched = 0;
            for (uint i = 0; i < celt; i++)
            {
                if (m_position >= Frames.Length)
                    break;
                rgelt[i] = Frames[m_position++];
                pceltFetched++;
            }

            if (pceltFetched == 0)
                return VSConstants.S_FALSE;
            return VSConstants.S_OK;
        }

        public int Reset()
        {
            m_position = 0;
            return VSConstants.S_OK;
        }

        public int Skip(uint celt)
        {
            // Skip does not clamp, so a position past the end only makes the next Next call return
            // S_FALSE.
            m_position += (int)celt;
            return VSConstants.S_OK;
        }

        public int Clone(out IEnumDebugFrameInfo2 ppEnum)
        {
            // The clone gets its own copy of the array and the current position, so the two
            // enumerators move independently.
            ppEnum = new FrameInfoEnumerator() { Frames = (FRAMEINFO[])Frames.Clone(), m_position = m_position };
            return VSConstants.S_OK;
        }

        public int GetCount(out uint pceltCount)
        {
            pceltCount = (uint)Frames.Length;
            return VSConstants.S_OK;
        }
    }
}
