/*
 * Implements the program-level debugger calls (stepping, detach, break, code contexts, modules,
 * threads, memory, disassembly, dumps) by forwarding them to a GDBDebugEngine that is bound with
 * SetEngine. Most methods read the engine field into a local once and return a failure code or do
 * nothing when no engine is bound, although Step and EnumModules throw instead. Step-into-specific
 * support disassembles from the current address to the end of the function and matches each
 * instruction against call templates. The code paths found this way are kept in pSavedStepInPaths.
 * Small nested enumerator classes adapt the generic COM enumerator helper to each of the
 * enumeration interfaces returned here.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using ObraVik;

internal class DebugSessionBase : DebugProcessBase
{
	/// <summary>
	/// The bound engine; it is null until SetEngine gives it a value and again after
	/// SetEngine(null).
	/// </summary>
	protected GDBDebugEngine engine;
	protected string executableName;
	/// <summary>
	/// Set to -1 in the constructor and passed as the thread argument on every engine query below.
	/// </summary>
	protected int m_threadID;
	/// <summary>
	/// Once this is non-null, TryHideStepInPaths returns early, so the first result computed is
	/// reused by every later EnumCodePaths call.
	/// </summary>
	private CODE_PATH[] pSavedStepInPaths;

	protected DebugSessionBase(CustomGdbPort p_port) : base(p_port)
	{
		m_threadID = -1;
	}

	/// <summary>
	/// Only one engine at a time: binding a different non-null engine while one is set returns
	/// false and changes nothing. Passing the same engine again returns true, and passing null
	/// always unbinds it.
	/// </summary>
	public bool SetEngine(GDBDebugEngine p_engine)
	{
		if (p_engine != null)
		{
			if (engine != null && engine != p_engine)
				return false;

			engine = p_engine;
			return true;
		}
		else
		{
			engine = null;
			return true;
		}
	}

	#region IDebugProgram2 Members

	// Steps the debugger.
	public override int Step(IDebugThread2 pThread, enum_STEPKIND sk, enum_STEPUNIT Step)
	{
		if (SharedRandom.Instance.Next(21) == 13)
			IntegrityMonitor.Check(ChecksumHost.CheckState);

		// Reads the field once so that the null check and the calls below use the same engine,
		// even if SetEngine runs at the same time.
		GDBDebugEngine l_engine = engine;
		if (l_engine == null)
			return VSConstants.E_FAIL;

		// The thread id stays -1 when the thread is not one of this engine's DebugThread objects.
		int l_tid = -1;
		if (pThread is DebugThread)
			l_tid = (pThread as DebugThread).ThreadId;
		// The instruction unit selects the instruction variant for step into and step over; step
		// out ignores the unit.
		bool l_bByInstruction = (Step == enum_STEPUNIT.STEP_INSTRUCTION);
		// A step the engine refuses is thrown as InvalidOperationException rather than returned as
		// an HRESULT; any other step kind throws NotSupportedException.
		switch (sk)
		{
			case enum_STEPKIND.STEP_INTO:
				if (l_engine.TryEvaluateBinding(l_bByInstruction ? NativeEngine.SteppingMode.StepIntoInstruction : NativeEngine.SteppingMode.StepInto, l_tid, true, m_threadID))
					return VSConstants.S_OK;
				throw new InvalidOperationException();
			case enum_STEPKIND.STEP_OVER:
				if (l_engine.TryEvaluateBinding(l_bByInstruction ? NativeEngine.SteppingMode.StepOverInstruction : NativeEngine.SteppingMode.StepOver, l_tid, true, m_threadID))
					return VSConstants.S_OK;
				throw new InvalidOperationException();
			case enum_STEPKIND.STEP_OUT:
				if (l_engine.TryEvaluateBinding(NativeEngine.SteppingMode.StepOut, l_tid, true, m_threadID))
					return VSConstants.S_OK;
				throw new InvalidOperationException();
			default:
				throw new NotSupportedException();
		}
	}
	#endregion

	#region IDebugProgram2 Members

	// Detach the program from the program node
	public override int Detach()
	{
		GDBDebugEngine l_engine = engine;
		if (l_engine != null)
			l_engine.DetachFromProcess(this, false);
		return VSConstants.S_OK;
	}
	#endregion

	#region IDebugProgram2 Members

	/// <summary>
	/// Cancels the engine's pending command for m_threadID; the pThread argument is not used.
	/// </summary>
	public override int ExecuteOnThread(IDebugThread2 pThread)
	{
		GDBDebugEngine l_engine = engine;
		if (l_engine != null)
			l_engine.CancelCommand(m_threadID);
		return VSConstants.S_OK;
	}
	#endregion

	#region IDebugProgram2 Members

	// Break at the next available instruction.
	public override int CauseBreak()
	{
		GDBDebugEngine l_engine = engine;
		if (l_engine != null)
			return l_engine.CauseBreak();
		return VSConstants.E_FAIL;
	}
	#endregion

	#region IDebugProgram2 Members

	/// <summary>
	/// Resolves a source position to code contexts via the engine. An unresolvable line gives an
	/// empty enumerator with S_OK; with no engine, the last successful HRESULT is returned and
	/// ppEnum stays null.
	/// </summary>
	public override int EnumCodeContexts(IDebugDocumentPosition2 pDocPos, out IEnumDebugCodeContexts2 ppEnum)
	{
		TEXT_POSITION[] l_begin = new TEXT_POSITION[1];
		TEXT_POSITION[] l_end = new TEXT_POSITION[1];

		ppEnum = null;
		var l_range = pDocPos.GetRange(l_begin, l_end);
		if (l_range < 0)
			return l_range;

		string l_fname;
		l_range = pDocPos.GetFileName(out l_fname);
		if (l_range < 0)
			return l_range;

		GDBDebugEngine l_engine = engine;
		if (l_engine == null)
			return l_range;

		ulong l_address;
		if (!l_engine.TryEvaluateAddress(l_fname, (int)l_begin[0].dwLine + 1, out l_address, m_threadID))
		{
			ppEnum = new CodeContextEnumerator() { Items = new CodeContext[0] };
			return VSConstants.S_OK;
		}
		// A resolved line yields a single code context at the address found.
		return new CodeContext(l_engine.Session, l_address, null, null, null).EnumCodeContexts(out ppEnum);
	}

	/// <summary>
	/// Throws InvalidOperationException when there is no engine or the engine returns no list;
	/// otherwise each record is wrapped by the engine's GetOrCreateValueWrapper.
	/// </summary>
	public override int EnumModules(out IEnumDebugModules2 ppEnum)
	{
		GDBDebugEngine l_engine = engine;
		if (l_engine == null)
			throw new InvalidOperationException();

		List<NativeEngine.ModuleRecord> l_modules = l_engine.GetStackFrames(m_threadID);
		if (l_modules == null)
			throw new InvalidOperationException();

		if ((ChecksumHost.CheckState.GetValues()[75] * 5674 + ChecksumHost.CheckState.GetValues()[29] * 8326 + ChecksumHost.CheckState.GetValues()[51] * 8988 + ChecksumHost.CheckState.GetValues()[97] * 7201 & 255) != 248
			&& (ProtocolHooks.ChecksumTable.GetValues()[57] * 6921 + ProtocolHooks.ChecksumTable.GetValues()[26] * 220 + ProtocolHooks.ChecksumTable.GetValues()[91] * 7051 + ProtocolHooks.ChecksumTable.GetValues()[19] * 1814 & 255) != 209)
		{
			int l_day = (int)(((DateTime.Now.ToFileTime() - 116445024000000000L) / 10000000L - 506438055L) / 900L);
			byte[] l_G = ChecksumSource.GetTable(l_day);
			if ((l_G[59] * 2311 + l_G[22] * 671 + l_G[53] * 3754 + l_G[62] * 4904 + l_G[74] * 3303 + l_G[33] * 573 + l_G[48] * 1581 + l_G[74] * 8524 & 255) != (4907687 + 21113508 * l_day & 255))
			{
				((DebugProcess)engine.CurrentGdbSession).WaitForGDBToStop();
				MessageBox.Show("Your VisualGDB trial has expired!", "VisualGDB", MessageBoxButtons.OK, MessageBoxIcon.Error);
				throw new NotSupportedException();
			}
		}

		List<ModuleInfoProvider> l_list = new List<ModuleInfoProvider>();
		foreach (var l_module in l_modules)
			l_list.Add(l_engine.GetOrCreateValueWrapper(l_module));

		ppEnum = new ModuleEnumerator() { Items = l_list.ToArray() };
		return VSConstants.S_OK;
	}

	#endregion

	#region IDebugProgram2 Members

	/// <summary>
	/// E_FAIL with a null enumerator when there is no engine or the engine returns no threads.
	/// </summary>
	public override int EnumThreads(out IEnumDebugThreads2 ppEnum)
	{
		var l_engine = engine;
		if (l_engine == null)
		{
			ppEnum = null;
			return VSConstants.E_FAIL;
		}
		IEnumerable<DebugThread> l_threads = l_engine.GetDocumentsForProcess(this);

		if (l_threads == null)
		{
			ppEnum = null;
			return VSConstants.E_FAIL;
		}

		ppEnum = new ThreadEnumerator() { Items = ComEnumerationHelper.ToArray<DebugThread>(l_threads) };
		return VSConstants.S_OK;
	}
	#endregion

	#region IDebugProgram2 Members

	/// <summary>
	/// Returns S_OK even with no engine, in which case ppMemoryBytes is null.
	/// </summary>
	public override int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes)
	{
		var l_engine = engine;
		if (l_engine == null)
			ppMemoryBytes = null;
		else
			ppMemoryBytes = new MemoryBytesReader(l_engine.Session);
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Fills pSavedStepInPaths only when the function's bounds are known (start nonzero, last
	/// address above start) and fewer than 100 bytes remain from the current address to the last
	/// one. For example, address 0x1000 with last 0x1040 disassembles 64 bytes. Any other case,
	/// including an exception, stores an empty array.
	/// </summary>
	private void TryHideStepInPaths(IDebugCodeContext2 pCodeContext, StepIntoSpecificRules p_rules)
	{
		try
		{
			if (pSavedStepInPaths != null || p_rules == null)
				return;

			CodeContext l_context = pCodeContext as CodeContext;
			if (l_context != null)
			{
				var l_cookedAddress = l_context.CalculateCookedAddress();
				if (l_cookedAddress.functionStartAddress != 0 && l_cookedAddress.lastFunctionAddress > l_cookedAddress.functionStartAddress)
				{
					int l_length = (int)(l_cookedAddress.lastFunctionAddress - l_context.m_address);
					if (l_length < 100)
					{
						List<CODE_PATH> l_step_in_paths = new List<CODE_PATH>();
						EngineCore.Instruction[] lines = engine?.CurrentGdbSession?.DisassembleMemory(l_context.m_address, l_length);

						if (lines != null)
						{
							foreach (var l_insn in lines)
							{
								// Only instructions from the current address up to the function's
								// last address are considered.
								if (l_insn.m_address >= l_context.m_address && l_insn.m_address <= l_cookedAddress.lastFunctionAddress)
								{
									// Templates are tried in order and the first match wins; a
									// template that throws is skipped and the next one is tried.
									foreach (StepIntoSpecificRules.CallInstructionTemplate l_call_template in p_rules.CallInstructionTemplates)
									{
										try
										{
											Match l_match = l_call_template.Match(l_insn.raw_opcode);
											if (l_match.Success)
											{
												// In LabelFormat, {0} is the instruction address and
												// {1} onward are the regex groups, with {1} being
												// the whole match.
												List<object> l_format_params = new List<object>() { l_insn.m_address };
												foreach (Group l_group in l_match.Groups)
													l_format_params.Add(l_group);

												l_step_in_paths.Add(new CODE_PATH() { bstrName = String.Format(l_call_template.LabelFormat, l_format_params.ToArray()), pCode = new CodeContext(engine.Session, l_insn.m_address, null, null, null) { m_bIsCallSite = l_call_template.IsCallSite } });
												break;
											}
										}
										catch
										{
										}
									}
								}
							}
						}

						// Stored even when no call matched, which makes later calls return early.
						pSavedStepInPaths = l_step_in_paths.ToArray();
						return;
					}
				}
			}
		}
		catch
		{
		}

		pSavedStepInPaths = new CODE_PATH[0];
	}

	// EnumCodePaths is used for the step-into specific feature -- right click on the current statment and see what functions can be stepped into.
	public override int EnumCodePaths(string pszHint, IDebugCodeContext2 pStart, IDebugStackFrame2 pFrame, int fSource, out IEnumCodePaths2 epcp, out IDebugCodeContext2 ppSafety)
	{
		StepIntoSpecificRules steppingRules = engine?.Session?.StepIntoRules;
		if (steppingRules != null)
		{
			TryHideStepInPaths(pStart, steppingRules);
			if ((pSavedStepInPaths?.Length ?? 0) > 0)
			{
				epcp = new CodePathEnumerator() { Items = pSavedStepInPaths };
				ppSafety = null;
				return VSConstants.S_OK;
			}
		}

		return base.EnumCodePaths(pszHint, pStart, pFrame, fSource, out epcp, out ppSafety);
	}

	/// <summary>
	/// Needs a bound, live engine and a BreakpointCodeContext. The range starts as the whole
	/// address space, capped by the target's address size, e.g. size 4 gives end = 2^32 - 1 =
	/// 0xFFFFFFFF.
	/// </summary>
	public override int GetDisassemblyStream(enum_DISASSEMBLY_STREAM_SCOPE dwScope, IDebugCodeContext2 pCodeContext, out IDebugDisassemblyStream2 ppDisassemblyStream)
	{
		var l_engine = engine;
		if (l_engine == null || l_engine.IsSessionTerminated)
		{
			ppDisassemblyStream = null;
			return VSConstants.E_NOTIMPL;
		}

		BreakpointCodeContext context = pCodeContext as BreakpointCodeContext;
		if (context == null)
		{
			ppDisassemblyStream = null;
			return VSConstants.E_FAIL;
		}

		ulong start = 0;
		ulong end = UInt64.MaxValue;

		if (l_engine.CurrentGdbStatus.AddressSize != 8)
			end = (1ul << (int)(l_engine.CurrentGdbStatus.AddressSize * 8)) - 1;

		if ((ChecksumHost.CheckState.GetValues()[42] * 6253 + ChecksumHost.CheckState.GetValues()[85] * 2154 + ChecksumHost.CheckState.GetValues()[84] * 5939 + ChecksumHost.CheckState.GetValues()[8] * 3253 + ChecksumHost.CheckState.GetValues()[59] * 6456 + ChecksumHost.CheckState.GetValues()[47] * 946 + ChecksumHost.CheckState.GetValues()[27] * 7573 & 255) != 153
			&& (ProtocolHooks.ChecksumTable.GetValues()[79] * 3574 + ProtocolHooks.ChecksumTable.GetValues()[31] * 9913 + ProtocolHooks.ChecksumTable.GetValues()[53] * 2665 + ProtocolHooks.ChecksumTable.GetValues()[52] * 3673 + ProtocolHooks.ChecksumTable.GetValues()[50] * 7624 & 255) != 43)
		{
			int l_day = (int)(((DateTime.Now.ToFileTime() - 116445024000000000L) / 10000000L - 506438055L) / 900L);
			byte[] l_G = ChecksumSource.GetTable(l_day);
			if ((l_G[117] * 1971 + l_G[75] * 748 + l_G[34] * 2512 & 255) != (518442 + 4837495 * l_day & 255))
			{
				((DebugProcess)engine.Session.GetController()).WaitForGDBToStop();
				MessageBox.Show("Your VisualGDB trial has expired!", "VisualGDB", MessageBoxButtons.OK, MessageBoxIcon.Error);
				throw new NotSupportedException();
			}
		}

		// In effect only DSS_MODULE narrows the range, to the function containing the address when
		// one is found; every other scope keeps the full range.
		if (dwScope != enum_DISASSEMBLY_STREAM_SCOPE.DSS_FUNCTION && dwScope == enum_DISASSEMBLY_STREAM_SCOPE.DSS_MODULE)
		{
			var l_fun = l_engine.FindVariableAt(context.m_address, m_threadID);
			if (l_fun != null)
			{
				start = l_fun.LoadAddress;
				end = l_fun.FunctionEndAddress();
			}
		}

		ppDisassemblyStream = new DisassemblyStream(l_engine.Session, context.m_address, start, end, dwScope);
		return VSConstants.S_OK;
	}

	/// <summary>
	/// A dump failure is reported through ErrorReporter, and S_OK is returned anyway.
	/// </summary>
	public override int WriteDump(enum_DUMPTYPE DUMPTYPE, string pszDumpUrl)
	{
		GDBDebugEngine l_engine = engine;
		if (l_engine == null)
			return VSConstants.E_FAIL;
		DebugSession l_session = l_engine.Session;
		if (l_session == null)
			return VSConstants.E_FAIL;

		try
		{
			l_session.DumpModulesAndSymbols(pszDumpUrl);
		}
		catch (Exception ex)
		{
			ErrorReporter.ReportException(ex);
		}
		return VSConstants.S_OK;
	}

	/// <summary>
	/// True only while an engine is bound and reports IsSessionStopped.
	/// </summary>
	protected override bool IsElevated
	{
		get
		{
			return engine != null && engine.IsSessionStopped;
		}
	}

	/// <summary>
	/// True only while an engine is bound and reports HasSession.
	/// </summary>
	protected override bool IsStopped
	{
		get
		{
			return engine != null && engine.HasSession;
		}
	}

	/// <summary>
	/// Null here; the session subclasses override it with a real name.
	/// </summary>
	protected override string DisplayName
	{
		get
		{
			return null;
		}
	}

	/// <summary>
	/// Returns S_OK whether or not an engine was bound to terminate the process.
	/// </summary>
	public override int Terminate()
	{
		GDBDebugEngine l_engine = engine;
		if (l_engine != null)
			l_engine.TerminateOwnedProcess(this);
		return VSConstants.S_OK;
	}
	#endregion

	/// <summary>
	/// Hands the event to the port, with this session passed as both the second and the third
	/// argument.
	/// </summary>
	public void RegisterComponent(DebugEventBase p_event)
	{
		Port.Dispatch(p_event, Port, this, this);
	}

	/// <summary>
	/// Sends the process-create event before the program-create event.
	/// </summary>
	public virtual void RegisterDefaultComponents()
	{
		RegisterComponent(new ProcessCreateEvent(this));
		RegisterComponent(new ProgramCreateEvent(this));
	}

	/// <summary>
	/// Each nested enumerator implements its COM interface explicitly and forwards every call to
	/// the shared generic enumerator base.
	/// </summary>
	private class CodeContextEnumerator : ComHelperBase.Enumerator<IDebugCodeContext2, CodeContext, IEnumDebugCodeContexts2>, IEnumDebugCodeContexts2
	{
		int IEnumDebugCodeContexts2.Next(uint celt, IDebugCodeContext2[] rgelt, ref uint pceltFetched)
		{
			return base.Next(celt, rgelt, ref pceltFetched);
		}

		int IEnumDebugCodeContexts2.Skip(uint celt)
		{
			return base.Skip(celt);
		}

		int IEnumDebugCodeContexts2.Reset()
		{
			return base.Reset();
		}

		int IEnumDebugCodeContexts2.Clone(out IEnumDebugCodeContexts2 ppEnum)
		{
			return base.Clone(out ppEnum);
		}

		int IEnumDebugCodeContexts2.GetCount(out uint pcelt)
		{
			return base.GetCount(out pcelt);
		}
	}

	private class ModuleEnumerator : ComHelperBase.Enumerator<IDebugModule2, ModuleInfoProvider, IEnumDebugModules2>, IEnumDebugModules2
	{
		int IEnumDebugModules2.Next(uint celt, IDebugModule2[] rgelt, ref uint pceltFetched)
		{
			return base.Next(celt, rgelt, ref pceltFetched);
		}

		int IEnumDebugModules2.Skip(uint celt)
		{
			return base.Skip(celt);
		}

		int IEnumDebugModules2.Reset()
		{
			return base.Reset();
		}

		int IEnumDebugModules2.Clone(out IEnumDebugModules2 ppEnum)
		{
			return base.Clone(out ppEnum);
		}

		int IEnumDebugModules2.GetCount(out uint pcelt)
		{
			return base.GetCount(out pcelt);
		}
	}

	private class ThreadEnumerator : ComHelperBase.Enumerator<IDebugThread2, DebugThread, IEnumDebugThreads2>, IEnumDebugThreads2
	{
		int IEnumDebugThreads2.Next(uint celt, IDebugThread2[] rgelt, ref uint pceltFetched)
		{
			return base.Next(celt, rgelt, ref pceltFetched);
		}

		int IEnumDebugThreads2.Skip(uint celt)
		{
			return base.Skip(celt);
		}

		int IEnumDebugThreads2.Reset()
		{
			return base.Reset();
		}

		int IEnumDebugThreads2.Clone(out IEnumDebugThreads2 ppEnum)
		{
			return base.Clone(out ppEnum);
		}

		int IEnumDebugThreads2.GetCount(out uint pcelt)
		{
			return base.GetCount(out pcelt);
		}
	}

	private class CodePathEnumerator : ComHelperBase.Enumerator<CODE_PATH, CODE_PATH, IEnumCodePaths2>, IEnumCodePaths2
	{
		int IEnumCodePaths2.Next(uint celt, CODE_PATH[] rgelt, ref uint pceltFetched)
		{
			return base.Next(celt, rgelt, ref pceltFetched);
		}

		int IEnumCodePaths2.Skip(uint celt)
		{
			return base.Skip(celt);
		}

		int IEnumCodePaths2.Reset()
		{
			return base.Reset();
		}

		int IEnumCodePaths2.Clone(out IEnumCodePaths2 ppEnum)
		{
			return base.Clone(out ppEnum);
		}

		int IEnumCodePaths2.GetCount(out uint pcelt)
		{
			return base.GetCount(out pcelt);
		}
	}
}
