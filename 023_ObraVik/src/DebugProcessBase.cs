/*
 * A single object acts as both the process and the program for the Visual Studio debugger interop:
 * EnumPrograms yields an enumerator holding only this object, and GetProcess returns itself.
 * GetInfo fills one PROCESS_INFO by calling the class's own GetName, GetPhysicalProcessId and
 * SessionId for each requested field, and sets only the Fields bits it filled. Names come from the
 * abstract DisplayName and from ProcessInfo. ProcessInfo is not set by the constructor and is read
 * by GetPhysicalProcessId and by GetName for GN_FILENAME. Run control, stepping, threads, modules,
 * memory and disassembly are left to subclasses, and Continue and Execute both lead into
 * ExecuteOnThread.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using System;
using ObraVik;

// Base process class for both autodetected and attached processes
internal abstract class DebugProcessBase : ObraVik.ComHelperBase, IDebugProcess2, IDebugProgram2, IDebugProgram3, IDebugProcessSecurity2
{
    /// <summary>
    /// Read by GetPhysicalProcessId and by GetName for GN_FILENAME, and not assigned by the
    /// constructor.
    /// </summary>
    public EngineCore.LaunchSettings ProcessInfo;
    public readonly CustomGdbPort Port;
    /// <summary>
    /// One GUID per instance, made at construction and returned by both GetProcessId and
    /// GetProgramId, so the process and program identities are the same value.
    /// </summary>
    private Guid m_id = Guid.NewGuid();
    /// <summary>
    /// Captured when this object is built, not when the target started; GetInfo reports it as the
    /// creation time.
    /// </summary>
    DateTime m_startTime = DateTime.Now;

    protected DebugProcessBase(CustomGdbPort port)
    {
        Port = port;
    }

    public abstract int CauseBreak();

    public abstract int Detach();

    public int Attach(IDebugEventCallback2 pCallback, Guid[] rgguidSpecificEngines, uint celtSpecificEngines, int[] rghrEngineAttach)
    {
        return VSConstants.E_NOTIMPL;
    }

    public int CanDetach()
    {
        return VSConstants.S_OK;
    }

    /// <summary>
    /// The enumerator's one item is this object, since the process is also its own program.
    /// </summary>
    public int EnumPrograms(out IEnumDebugPrograms2 ppEnum)
    {
        ProgramEnumerator programs = new ProgramEnumerator();
        programs.Item = this;
        ppEnum = programs;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// -1 means no session id, and GetInfo then leaves PIF_SESSION_ID unset; subclasses override it
    /// to report one.
    /// </summary>
    public virtual int SessionId
    {
        get { return -1; }
    }

    public int GetAttachedSessionName(out string pbstrSessionName)
    {
        pbstrSessionName = null;
        return VSConstants.E_NOTIMPL;
    }

    /// <summary>
    /// The caller passes an array of at least one element. Element 0 is replaced by a fresh
    /// PROCESS_INFO, and each requested field that gets a value also sets its bit in Fields, so a
    /// cleared bit tells the caller the value is absent.
    /// </summary>
    public int GetInfo(enum_PROCESS_INFO_FIELDS Fields, PROCESS_INFO[] pProcessInfo)
    {
        pProcessInfo[0] = new PROCESS_INFO();

        if (((uint)Fields & (uint)enum_PROCESS_INFO_FIELDS.PIF_FILE_NAME) != 0)
        {
            GetName(enum_GETNAME_TYPE.GN_FILENAME, out pProcessInfo[0].bstrFileName);
            pProcessInfo[0].Fields |= enum_PROCESS_INFO_FIELDS.PIF_FILE_NAME;
        }

        if (((uint)Fields & (uint)enum_PROCESS_INFO_FIELDS.PIF_BASE_NAME) != 0)
        {
            GetName(enum_GETNAME_TYPE.GN_BASENAME, out pProcessInfo[0].bstrBaseName);
            pProcessInfo[0].Fields |= enum_PROCESS_INFO_FIELDS.PIF_BASE_NAME;
        }

        if (((uint)Fields & (uint)enum_PROCESS_INFO_FIELDS.PIF_TITLE) != 0)
        {
            GetName(enum_GETNAME_TYPE.GN_TITLE, out pProcessInfo[0].bstrTitle);
            pProcessInfo[0].Fields |= enum_PROCESS_INFO_FIELDS.PIF_TITLE;
        }

        if (((uint)Fields & (uint)enum_PROCESS_INFO_FIELDS.PIF_PROCESS_ID) != 0)
        {
            AD_PROCESS_ID[] pp = new AD_PROCESS_ID[1];
            GetPhysicalProcessId(pp);

            pProcessInfo[0].ProcessId = pp[0];
            pProcessInfo[0].Fields |= enum_PROCESS_INFO_FIELDS.PIF_PROCESS_ID;
        }

        if (((uint)Fields & (uint)enum_PROCESS_INFO_FIELDS.PIF_SESSION_ID) != 0)
        {
            // A session id of -1 leaves both the value and its Fields bit unset, so it is never
            // passed on as a wrapped uint.
            int sessionId = SessionId;
            if (sessionId != -1)
            {
                pProcessInfo[0].dwSessionId = (uint)sessionId;
                pProcessInfo[0].Fields |= enum_PROCESS_INFO_FIELDS.PIF_SESSION_ID;
            }
        }

        if ((Fields & enum_PROCESS_INFO_FIELDS.PIF_ATTACHED_SESSION_NAME) != 0)
        {
            // The attached session name is flagged as present but given as null.
            pProcessInfo[0].bstrAttachedSessionName = null;
            pProcessInfo[0].Fields |= enum_PROCESS_INFO_FIELDS.PIF_ATTACHED_SESSION_NAME;
        }

        if (((uint)Fields & (uint)enum_PROCESS_INFO_FIELDS.PIF_CREATION_TIME) != 0)
        {
            // The 64-bit UTC file time is split for FILETIME: the shift gives the high 32 bits and
            // the truncating cast the low 32. Example: 0x01D0000012345678 gives high 0x01D00000
            // and low 0x12345678.
            long dt = m_startTime.ToFileTimeUtc();
            pProcessInfo[0].CreationTime = new Microsoft.VisualStudio.OLE.Interop.FILETIME() { dwHighDateTime = (uint)(dt >> 32), dwLowDateTime = (uint)dt };
            pProcessInfo[0].Fields |= enum_PROCESS_INFO_FIELDS.PIF_CREATION_TIME;
        }

        if (((uint)Fields & (uint)enum_PROCESS_INFO_FIELDS.PIF_FLAGS) != 0)
        {
            if (IsStopped)
                pProcessInfo[0].Flags |= enum_PROCESS_INFO_FLAGS.PIFLAG_DEBUGGER_ATTACHED;
            if (IsElevated)
                pProcessInfo[0].Flags |= enum_PROCESS_INFO_FLAGS.PIFLAG_PROCESS_RUNNING;
            else
                pProcessInfo[0].Flags |= enum_PROCESS_INFO_FLAGS.PIFLAG_PROCESS_STOPPED;

            pProcessInfo[0].Fields |= enum_PROCESS_INFO_FIELDS.PIF_FLAGS;
        }

        return VSConstants.S_OK;
    }

    protected abstract bool IsElevated { get; }
    protected abstract bool IsStopped { get; }
    protected abstract string DisplayName { get; }

    /// <summary>
    /// Any gnType not handled in the switch falls through to the end and gets a null name with
    /// E_NOTIMPL.
    /// </summary>
    public virtual int GetName(enum_GETNAME_TYPE gnType, out string pbstrName)
    {
        switch (gnType)
        {
            // GN_NAME, GN_BASENAME and GN_TITLE all give the same text. A null DisplayName falls
            // back to "(GDB session)".
            case enum_GETNAME_TYPE.GN_NAME:
            case enum_GETNAME_TYPE.GN_BASENAME:
            case enum_GETNAME_TYPE.GN_TITLE:
                pbstrName = DisplayName;
                if (pbstrName == null)
                    pbstrName = "(GDB session)";
                return VSConstants.S_OK;
            case enum_GETNAME_TYPE.GN_FILENAME:
                // For GN_FILENAME the order is ProcessInfo.ExecutablePath first, then DisplayName, then "???".
                // A file name is always returned.
                if (ProcessInfo.ExecutablePath != null)
                    pbstrName = ProcessInfo.ExecutablePath;
                else
                {
                    if (DisplayName != null)
                        pbstrName = DisplayName;
                    else
                        pbstrName = "???";
                }
                return VSConstants.S_OK;
        }

        pbstrName = null;
        return VSConstants.E_NOTIMPL;
    }

    public int GetPhysicalProcessId(AD_PROCESS_ID[] pProcessId)
    {
        // Process id type 0 marks a system process id. The cast takes the numeric id from
        // ProcessInfo.ProcessId.
        pProcessId[0] = new AD_PROCESS_ID() { ProcessIdType = 0, dwProcessId = (uint)ProcessInfo.ProcessId };
        return VSConstants.S_OK;
    }

    public int GetPort(out IDebugPort2 ppPort)
    {
        ppPort = Port;
        return VSConstants.S_OK;
    }

    public int GetProcessId(out Guid pguidProcessId)
    {
        pguidProcessId = m_id;
        return VSConstants.S_OK;
    }

    public int GetServer(out IDebugCoreServer2 ppServer)
    {
        ppServer = null;
        return VSConstants.E_NOTIMPL;
    }

    public int Attach(IDebugEventCallback2 pCallback)
    {
        return VSConstants.E_NOTIMPL;
    }

    /// <summary>
    /// Continue and Execute share ExecuteOnThread; Execute passes null because no particular thread
    /// is named.
    /// </summary>
    public int Continue(IDebugThread2 pThread)
    {
        return ExecuteOnThread(pThread);
    }

    public virtual int EnumCodePaths(string pszHint, IDebugCodeContext2 pStart, IDebugStackFrame2 psfAlternate, int fSource, out IEnumCodePaths2 ppEnum, out IDebugCodeContext2 ppSafety)
    {
        ppSafety = null;
        ppEnum = null;
        return VSConstants.E_NOTIMPL;
    }

    public int Execute()
    {
        return ExecuteOnThread(null);
    }

    public abstract int EnumThreads(out IEnumDebugThreads2 ppEnum);

    public int GetDebugProperty(out IDebugProperty2 ppDebugProperty)
    {
        ppDebugProperty = null;
        return VSConstants.E_NOTIMPL;
    }

    public int GetENCUpdate(out object ppUpdate)
    {
        ppUpdate = null;
        return VSConstants.E_NOTIMPL;
    }

    /// <summary>
    /// A null Architecture makes GetEngineInfo report the engine name "GDB".
    /// </summary>
    public virtual string Architecture
    {
        get { return null; }
    }

    public int GetEngineInfo(out string pbstrEngine, out Guid pguidEngine)
    {
        pbstrEngine = Architecture;
        if (pbstrEngine == null)
            pbstrEngine = "GDB";
        // The engine GUID is always GDBDebugEngine.engineId, whatever name is reported.
        pguidEngine = GDBDebugEngine.engineId;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Unlike the GetName overload that takes a name type, this one has no fallback text: it
    /// returns DisplayName as is, null included, with S_OK.
    /// </summary>
    public int GetName(out string pbstrName)
    {
        pbstrName = DisplayName;
        return VSConstants.S_OK;
    }

    public int GetProcess(out IDebugProcess2 ppProcess)
    {
        ppProcess = this;
        return VSConstants.S_OK;
    }

    public int GetProgramId(out Guid pguidProgramId)
    {
        pguidProgramId = m_id;
        return VSConstants.S_OK;
    }

    public virtual string UserName
    {
        get { return null; }
    }

    /// <summary>
    /// A null UserName gives E_FAIL with a null out value.
    /// </summary>
    public int GetUserName(out string pbstrUserName)
    {
        pbstrUserName = UserName;
        if (pbstrUserName == null)
            return VSConstants.E_FAIL;
        return VSConstants.S_OK;
    }

    public abstract int Terminate();

    public abstract int EnumModules(out IEnumDebugModules2 ppEnum);

    public int QueryCanSafelyAttach()
    {
        return VSConstants.S_OK;
    }

    public abstract int EnumCodeContexts(IDebugDocumentPosition2 pDocPos, out IEnumDebugCodeContexts2 ppEnum);

    public abstract int GetDisassemblyStream(enum_DISASSEMBLY_STREAM_SCOPE dwScope, IDebugCodeContext2 pCodeContext, out IDebugDisassemblyStream2 ppDisassemblyStream);

    public abstract int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes);

    public abstract int Step(IDebugThread2 pThread, enum_STEPKIND sk, enum_STEPUNIT Step);

    public abstract int WriteDump(enum_DUMPTYPE DUMPTYPE, string pszDumpUrl);
    public abstract int ExecuteOnThread(IDebugThread2 pThread);

    /// <summary>
    /// Each explicit IEnumDebugPrograms2 member only forwards to the shared base enumerator, which
    /// holds the Item set in EnumPrograms.
    /// </summary>
    private class ProgramEnumerator : ObraVik.ComHelperBase.BaseEnumerator<IDebugProgram2, IEnumDebugPrograms2>, IEnumDebugPrograms2
    {
        int IEnumDebugPrograms2.Next(uint celt, IDebugProgram2[] rgelt, ref uint pceltFetched)
        {
            return base.Next(celt, rgelt, ref pceltFetched);
        }

        int IEnumDebugPrograms2.Skip(uint celt)
        {
            return base.Skip(celt);
        }

        int IEnumDebugPrograms2.Reset()
        {
            return base.Reset();
        }

        int IEnumDebugPrograms2.Clone(out IEnumDebugPrograms2 ppEnum)
        {
            return base.Clone(out ppEnum);
        }

        int IEnumDebugPrograms2.GetCount(out uint pcelt)
        {
            return base.GetCount(out pcelt);
        }
    }
}
