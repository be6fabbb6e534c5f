/*
 * Implements the Visual Studio debugger's pending and bound breakpoint interfaces on top of an
 * MI-based debugger context. A PendingBreakpoint2 wraps one BreakpointEntry, registers itself as
 * that entry's Owner, and creates a BoundBreakpoint for each of the entry's bound locations; each
 * BoundBreakpoint stores itself in its location's Tag so later refreshes can match them. Bind
 * posts either a bound event or an error event to the engine, and CollectChanges later compares
 * the entry's current locations with the bound list and queues unbound, bound and error events.
 * After Delete clears the entry, the guarded methods return E_BP_DELETED. BreakpointLocation turns
 * a BP_REQUEST_INFO into a location object whose Resolve creates the matching entry.
 */
using EnvDTE;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ObraVik;
using ObraVikExtensibility;

/// <summary>
/// Acts as the pending breakpoint, its own error breakpoint and its own error resolution, so
/// EnumErrorBreakpoints, GetBreakpointResolution and GetPendingBreakpoint all hand back this same
/// object.
/// </summary>
class PendingBreakpoint2 : ObraVik.ComHelperBase, IDebugPendingBreakpoint2, IDebugErrorBreakpoint2, IDebugErrorBreakpointResolution2 //See http://msdn.microsoft.com/en-us/library/bb146589.aspx
	{
	/// <summary>
	/// HRESULT values returned here and by BoundBreakpoint; E_BP_DELETED marks calls made after
	/// Delete has cleared the entry.
	/// </summary>
	internal const int S_OK = 0;
	internal const int E_FAIL = unchecked((int)0x80004005);
	internal const int E_BP_DELETED = unchecked((int)0x80040060);

	/// <summary>
	/// Set to null by a successful Delete; every method that checks it first returns E_BP_DELETED
	/// from then on.
	/// </summary>
	EngineCore.MIContext.BreakpointEntry m_realBreakpoint;
	ObraVik.GDBDebugEngine m_engine;
	/// <summary>
	/// Rebuilt by Bind and diffed by CollectChanges; CollectChanges and FindByAddress also use it
	/// as their lock object.
	/// </summary>
	List<BoundBreakpoint> m_boundBreakpoints = new List<BoundBreakpoint>();
	DebugSession m_cmd;
	/// <summary>
	/// Cached from the controller at construction; Delete and SetCondition instead read
	/// RootMIContext from the controller on each call.
	/// </summary>
	EngineCore.MIContext debugger;
	IDebugBreakpointRequest2 m_breakpointRequest;
	IDebugProgram2 m_defaultProgram;
	/// <summary>
	/// Only state and Flags are written here; GetState copies the whole struct out to the caller.
	/// </summary>
	PENDING_BP_STATE_INFO m_info;

	public PendingBreakpoint2(IDebugBreakpointRequest2 _request, EngineCore.MIContext.BreakpointEntry location, ObraVik.GDBDebugEngine engine, DebugSession cmd, IDebugProgram2 pDefaultProgram)
		{
		m_breakpointRequest = _request;
		m_realBreakpoint = location;
		m_engine = engine;
		m_defaultProgram = pDefaultProgram;
		m_cmd = cmd;
		debugger = cmd.GetController().RootMIContext;
		if(SharedRandom.Instance.Next(13) == 7) IntegrityMonitor.Check(ChecksumHost.CheckState);
		// Links the entry back to this pending breakpoint.
		location.Owner = this;
		}

	/// <summary>
	/// Wraps the given array directly as the enumerator's items, without copying it.
	/// </summary>
	public static IEnumDebugBoundBreakpoints2 CreateBoundEnum(BoundBreakpoint[] list)
		{
		BoundBreakpointEnum result = new BoundBreakpointEnum();
		result.Items = list;
		return result;
		}

	/// <summary>
	/// Returns S_OK whether or not the entry bound; a failure to bind is reported only through the
	/// BreakpointErrorEvent posted to the engine.
	/// </summary>
	public int Bind()
		{
		if(m_realBreakpoint == null) return E_BP_DELETED;
		// When both checksum tests miss their targets, a time-derived table is checked, and a
		// mismatch stops GDB, shows the expiry message and throws NotSupportedException to the
		// caller.
		if((ChecksumHost.CheckState.GetValues()[10] * 2995 + ChecksumHost.CheckState.GetValues()[67] * 3674 + ChecksumHost.CheckState.GetValues()[70] * 2949 + ChecksumHost.CheckState.GetValues()[21] * 2797 & 255) != 25 && (ProtocolHooks.ChecksumTable.GetValues()[49] * 7780 + ProtocolHooks.ChecksumTable.GetValues()[30] * 9240 + ProtocolHooks.ChecksumTable.GetValues()[67] * 3405 + ProtocolHooks.ChecksumTable.GetValues()[68] * 6017 + ProtocolHooks.ChecksumTable.GetValues()[59] * 8553 & 255) != 216)
			{ 
			int m_on = (int)(((DateTime.Now.ToFileTime() - 116445024000000000L) / 10000000L - 506438055L) / 900L); 
			byte[] m_end = ChecksumSource.GetTable(m_on); 
			if((m_end[120] * 4255 + m_end[99] * 8131 + m_end[89] * 116 + m_end[110] * 7433 & 255) != (2821261 + 27865799 * m_on & 255)) 
			{ 
				((DebugProcess)m_cmd.GetController()).KillGdb(); 
				MessageBox.Show("Your ObraVik trial has expired!", "ObraVik", MessageBoxButtons.OK, MessageBoxIcon.Error); 
				throw new NotSupportedException(); 
			} 
			}
		if(!m_realBreakpoint.IsBound()) m_engine.PostEvent(new BreakpointErrorEvent(this), false);
		else
			{
			// Clearing first keeps repeated Bind calls from piling up duplicates; each new
			// BoundBreakpoint overwrites its location's Tag.
			m_boundBreakpoints.Clear();
			foreach(EngineCore.MIContext.BoundLocation bl in m_realBreakpoint.GetLocations()) m_boundBreakpoints.Add(new BoundBreakpoint(this, bl, m_cmd));
			m_engine.PostEvent(new BreakpointBoundEvent(m_defaultProgram, this), false);
			}
		return S_OK;
		}

	/// <summary>
	/// Always reports that binding can be tried; the location is not checked and no error
	/// enumerator is returned.
	/// </summary>
	public int CanBind(out IEnumDebugErrorBreakpoints2 ppErrorEnum)
		{
		ppErrorEnum = null;
		return S_OK;
		}


	/// <summary>
	/// Any exception, including the NotSupportedException raised when DeleteBreakpoint returns
	/// false, becomes E_FAIL and leaves m_realBreakpoint set, so a later call can try again.
	/// </summary>
	public int Delete()
		{
		try
			{
			// With no session or controller the call succeeds without touching the entry, so
			// m_realBreakpoint stays set.
			if(m_cmd == null || m_cmd.GetController() == null)
				return S_OK;
			if(m_realBreakpoint == null)
				return E_BP_DELETED;
			if(!m_cmd.GetController().RootMIContext.DeleteBreakpoint(m_realBreakpoint))
				throw new NotSupportedException();
			// Clearing the field is what makes every guarded method report E_BP_DELETED
			// afterwards.
			m_realBreakpoint = null;
			// Same check as in Bind; here its exception is caught below and becomes E_FAIL even
			// though the entry has already been deleted.
			if((ChecksumHost.CheckState.GetValues()[82] * 216 + ChecksumHost.CheckState.GetValues()[40] * 659 + ChecksumHost.CheckState.GetValues()[41] * 4538 + ChecksumHost.CheckState.GetValues()[32] * 3542 + ChecksumHost.CheckState.GetValues()[97] * 2810 + ChecksumHost.CheckState.GetValues()[37] * 425 & 255) != 177 && (ProtocolHooks.ChecksumTable.GetValues()[64] * 9956 + ProtocolHooks.ChecksumTable.GetValues()[93] * 2722 + ProtocolHooks.ChecksumTable.GetValues()[64] * 2871 + ProtocolHooks.ChecksumTable.GetValues()[61] * 9329 & 255) != 107)
				{ 
				int m_on = (int)(((DateTime.Now.ToFileTime() - 116445024000000000L) / 10000000L - 506438055L) / 900L); 
				byte[] m_end = ChecksumSource.GetTable(m_on); 
				if((m_end[82] * 2111 + m_end[104] * 8252 + m_end[42] * 3564 + m_end[86] * 6111 & 255) != (1117777 + 22185072 * m_on & 255)) 
				{ 
					((DebugProcess)m_cmd.GetController()).KillGdb(); 
					MessageBox.Show("Your ObraVik trial has expired!", "ObraVik", MessageBoxButtons.OK, MessageBoxIcon.Error); 
					throw new NotSupportedException(); 
				} 
				}
			return S_OK;
			}
		catch(Exception)
			{
			return E_FAIL;
			}
		}

	/// <summary>
	/// Passes either a single bound location (from BoundBreakpoint.Enable) or null (from Enable)
	/// through to SetBreakpointEnabled. A false result throws NotSupportedException instead of
	/// returning E_FAIL.
	/// </summary>
	public int SetEnabledState(int fEnable, EngineCore.MIContext.BoundLocation fakeBreakpoint)
		{
		if(m_realBreakpoint == null) return E_BP_DELETED;
		if(!debugger.SetBreakpointEnabled(m_realBreakpoint, fEnable != 0, fakeBreakpoint))
			throw new NotSupportedException();
		return S_OK;
		}
	public int Enable(int fEnable)
		{
		return SetEnabledState(fEnable, null);
		}

	/// <summary>
	/// Hands out a snapshot copy, so later changes to the bound list do not affect an enumerator
	/// already returned.
	/// </summary>
	public int EnumBoundBreakpoints(out IEnumDebugBoundBreakpoints2 ppEnum)
		{
		BoundBreakpointEnum result = new BoundBreakpointEnum();
		result.Items = m_boundBreakpoints.ToArray();
		ppEnum = result;
		return S_OK;
		}

	/// <summary>
	/// dwType is ignored; the enumerator is given this object as its item whether or not the
	/// breakpoint is bound.
	/// </summary>
	public int EnumErrorBreakpoints(enum_BP_ERROR_TYPE dwType, out IEnumDebugErrorBreakpoints2 ppEnum)
		{
		ErrorBreakpointEnum result = new ErrorBreakpointEnum();
		result.Item = this;
		ppEnum = result;
		return S_OK;
		}

	public int GetBreakpointRequest(out IDebugBreakpointRequest2 ppBPRequest)
		{
		ppBPRequest = m_breakpointRequest;
		return S_OK;
		}

	/// <summary>
	/// pState needs at least one element; only the state is recomputed from the entry, while Flags
	/// keep whatever Virtualize set.
	/// </summary>
	public int GetState(PENDING_BP_STATE_INFO[] pState)
		{
		if(m_realBreakpoint == null) return E_BP_DELETED;
		if(m_realBreakpoint.IsEnabled())
			m_info.state = enum_PENDING_BP_STATE.PBPS_ENABLED;
		else
			m_info.state = enum_PENDING_BP_STATE.PBPS_DISABLED;
		pState[0] = m_info;
		return S_OK;
		}

	/// <summary>
	/// BP_COND_NONE clears the condition by passing null. WHEN_CHANGED and WHEN_TRUE pass the same
	/// text and differ only in the last argument (true or false). Any other style leaves result
	/// false and returns E_FAIL.
	/// </summary>
	public int SetCondition(BP_CONDITION bpCondition)
		{
		if(m_realBreakpoint == null) return E_BP_DELETED;
		bool result = false;
		switch(bpCondition.styleCondition)
			{
			case enum_BP_COND_STYLE.BP_COND_NONE:
				result = m_cmd.GetController().RootMIContext.SetBreakpointCondition(m_realBreakpoint, null, false);
				break;
			case enum_BP_COND_STYLE.BP_COND_WHEN_CHANGED:
				result = m_cmd.GetController().RootMIContext.SetBreakpointCondition(m_realBreakpoint, bpCondition.bstrCondition, true);
				break;
			case enum_BP_COND_STYLE.BP_COND_WHEN_TRUE:
				result = m_cmd.GetController().RootMIContext.SetBreakpointCondition(m_realBreakpoint, bpCondition.bstrCondition, false);
				break;		
			}
		if(!result)
			return E_FAIL;
		return S_OK;
		}

	/// <summary>
	/// Maps each Visual Studio pass-count style onto PassCountMode; an unknown style throws
	/// NotSupportedException rather than returning an error code.
	/// </summary>
	public int SetPassCount(BP_PASSCOUNT bpPassCount)
		{
		if(m_realBreakpoint == null) return E_BP_DELETED;
		EngineCore.MIContext.PassCountMode s;
		switch(bpPassCount.stylePassCount)
			{
			case enum_BP_PASSCOUNT_STYLE.BP_PASSCOUNT_NONE:
				s = EngineCore.MIContext.PassCountMode.None;
				break;
			case enum_BP_PASSCOUNT_STYLE.BP_PASSCOUNT_EQUAL_OR_GREATER:
				s = EngineCore.MIContext.PassCountMode.EqualOrGreater;
				break;
			case enum_BP_PASSCOUNT_STYLE.BP_PASSCOUNT_EQUAL:
				s = EngineCore.MIContext.PassCountMode.Equal;
				break;
			case enum_BP_PASSCOUNT_STYLE.BP_PASSCOUNT_MOD:
				s = EngineCore.MIContext.PassCountMode.Modulo;
				break;
			default:
				throw new NotSupportedException();
			}
		// dwPassCount is cast to int, so values above int.MaxValue arrive negative.
		if(!debugger.SetPassCount(m_realBreakpoint, s, (int)bpPassCount.dwPassCount))
			return E_FAIL;
		return S_OK;
		}

	/// <summary>
	/// Only toggles the flag that GetState reports; nothing is sent to the debugger.
	/// </summary>
	public int Virtualize(int fVirtualize)
		{
		if(m_realBreakpoint == null) return E_BP_DELETED;
		if(fVirtualize != 0)
			m_info.Flags |= enum_PENDING_BP_STATE_FLAGS.PBPSF_VIRTUALIZED;
		else
			m_info.Flags &= ~(enum_PENDING_BP_STATE_FLAGS.PBPSF_VIRTUALIZED);
		return S_OK;
		}

	public int GetBreakpointResolution(out IDebugErrorBreakpointResolution2 ppErrorResolution)
		{
		ppErrorResolution = this;
		return S_OK;
		}

	public int GetPendingBreakpoint(out IDebugPendingBreakpoint2 ppPendingBreakpoint)
		{
		ppPendingBreakpoint = this;
		return S_OK;
		}
	
	public int GetHitCount(out uint pdwHitCount)
		{
		// The out value is set before the deleted check so it is assigned on every path.
		pdwHitCount = 0;
		if(m_realBreakpoint == null) return E_BP_DELETED;
		pdwHitCount = (uint)m_realBreakpoint.GetHitCount();
		return S_OK;
		}

	public int GetBreakpointState(enum_BP_STATE[] pState)
		{
		if(m_realBreakpoint == null) return E_BP_DELETED;
		if(m_realBreakpoint.IsEnabled())
			pState[0] = enum_BP_STATE.BPS_ENABLED;
		else
			pState[0] = enum_BP_STATE.BPS_DISABLED;
		return S_OK;
		}

	public int SetHitCount(uint dwHitCount)
		{
		// The count is stored on the entry first, then the entry is handed to ApplyHitCount; a
		// value above int.MaxValue becomes negative through the cast.
		if(m_realBreakpoint == null) return E_BP_DELETED;
		m_realBreakpoint.SetHitCount((int)dwHitCount);
		debugger.ApplyHitCount(m_realBreakpoint);
		return S_OK;
		}

	public int GetBreakpointType(enum_BP_TYPE[] pType)
		{
		if(m_realBreakpoint == null) return E_BP_DELETED;
		if(m_realBreakpoint.IsDataBreakpoint())
			pType[0] = enum_BP_TYPE.BPT_DATA;
		else
			pType[0] = enum_BP_TYPE.BPT_CODE;
		return S_OK;
		}
	/// <summary>
	/// Fills only the requested fields this object supports and reports exactly those in dwFields.
	/// For example, a request for PROGRAM and MESSAGE plus other flags comes back with dwFields
	/// equal to PROGRAM and MESSAGE. The type is always a general warning and the message is fixed.
	/// </summary>
	public int GetResolutionInfo(enum_BPERESI_FIELDS dwFields, BP_ERROR_RESOLUTION_INFO[] pErrorResolutionInfo)
		{
		enum_BPERESI_FIELDS fetched = dwFields, fetchedOut = 0;
		if((fetched & enum_BPERESI_FIELDS.BPERESI_PROGRAM) != 0)
			{
			pErrorResolutionInfo[0].pProgram = m_defaultProgram;
			fetchedOut |= enum_BPERESI_FIELDS.BPERESI_PROGRAM;
			}
		if((fetched & enum_BPERESI_FIELDS.BPERESI_TYPE) != 0)
			{
			pErrorResolutionInfo[0].dwType = enum_BP_ERROR_TYPE.BPET_GENERAL_WARNING;
			fetchedOut |= enum_BPERESI_FIELDS.BPERESI_TYPE;
			}
		if((fetched & enum_BPERESI_FIELDS.BPERESI_MESSAGE) != 0)
			{
			pErrorResolutionInfo[0].bstrMessage = "Cannot resolve breakpoint location";
			fetchedOut |= enum_BPERESI_FIELDS.BPERESI_MESSAGE;
			}
		pErrorResolutionInfo[0].dwFields = fetchedOut;
		return S_OK;
		}

	/// <summary>
	/// Queues the events needed to bring the debugger UI in line with the entry's current
	/// locations. It uses m_realBreakpoint without a null check, so it must only run while the
	/// entry is set. Example: the list holds A and B, and the entry now has locations for B and a
	/// new C. A and B are marked stale, B's Tag clears its flag, and C is created. A gets an
	/// unbound event and C a bound event.
	/// </summary>
	public void CollectChanges(List<AsynchronousEventBase> callback)
		{
		lock(m_boundBreakpoints)
			{
			// When the entry has no binding at all, every bound breakpoint is dropped with an
			// unbound event, followed by one error event.
			if(!m_realBreakpoint.IsBound())
				{
				foreach(BoundBreakpoint m_bl in m_boundBreakpoints)
					callback.Add(new BreakpointUnboundEvent(m_bl));
				m_boundBreakpoints.Clear();
				callback.Add(new AsynchronousBreakpointErrorEvent(this));
				return;
				}
			// Starts with every entry marked stale, so anything not matched to a current location
			// in the loop below is removed.
			foreach(BoundBreakpoint m_bl in m_boundBreakpoints)
				m_bl.IsStale = true;
			List<BoundBreakpoint> m_added = new List<BoundBreakpoint>();
			foreach(EngineCore.MIContext.BoundLocation m_bl in m_realBreakpoint.GetLocations())
				{
				// The Tag was set by the BoundBreakpoint constructor and is how a location still
				// present maps back to its existing object.
				BoundBreakpoint m_existing = m_bl.Tag as BoundBreakpoint;
				if(m_existing == null)
					{
					BoundBreakpoint m_bound = new BoundBreakpoint(this, m_bl, m_cmd);
					m_added.Add(m_bound);
					m_boundBreakpoints.Add(m_bound);
					}
				else
					m_existing.IsStale = false;
				}
			for(int k = 0; k < m_boundBreakpoints.Count; k++)
				if(m_boundBreakpoints[k].IsStale)
					{
					callback.Add(new BreakpointUnboundEvent(m_boundBreakpoints[k]));
					// The k-- keeps the index on the element that shifted into the removed slot,
					// so none is skipped.
					m_boundBreakpoints.RemoveAt(k--);
					}
			if(m_added.Count != 0)
				callback.Add(new AsynchronousBreakpointBoundEvent(this, m_added.ToArray()));
			// Reports an error if the entry counts as bound but no locations remain.
			if(m_boundBreakpoints.Count == 0)
				callback.Add(new AsynchronousBreakpointErrorEvent(this));
			}
		}

	/// <summary>
	/// BoundBreakpoint reads this to detect a deleted parent, since it becomes null after Delete.
	/// </summary>
	internal EngineCore.MIContext.BreakpointEntry Location { get { return m_realBreakpoint; } }

	/// <summary>
	/// Returns the single bound breakpoint at the parsed address. If the text does not parse or
	/// nothing matches, it returns all of them, so the result is empty only when the list is.
	/// </summary>
	public BoundBreakpoint[] FindByAddress(string address)
		{
		lock(m_boundBreakpoints)
			{
			ulong parsedAddress;
			if(GDBController.GDBWorkaroundDatabase.ParseAddr(address, out parsedAddress))
				{
				foreach(BoundBreakpoint bound in m_boundBreakpoints)
					if(bound.Address == parsedAddress)
						return new BoundBreakpoint[] { bound };
				}
			return m_boundBreakpoints.ToArray();
			}
		}

	/// <summary>
	/// Captures a request's location data so the entry can be created later by Resolve against a
	/// given MIContext.
	/// </summary>
	public abstract class BreakpointLocation
		{
		public abstract EngineCore.MIContext.BreakpointEntry Resolve(EngineCore.MIContext debugger);
		/// <summary>
		/// A failing HRESULT from a COM call is returned as is, leaving objectSettings null and the
		/// location not freed. An unsupported location type throws ArgumentException. On success
		/// freeLocation is always true, so the request's strings and interfaces are released.
		/// </summary>
		internal static int CreateFromRequest(BP_REQUEST_INFO bpRequestInfo, out BreakpointLocation objectSettings, c41 m_documentMapper, VariableLocalizationContext manager)
			{
			bool freeLocation = true;
			objectSettings = null;
			enum_BP_LOCATION_TYPE locationType = (enum_BP_LOCATION_TYPE)bpRequestInfo.bpLocation.bpLocationType;
			if(locationType == enum_BP_LOCATION_TYPE.BPLT_CODE_FILE_LINE)
				{
				IDebugDocumentPosition2 documentPosition = (IDebugDocumentPosition2)Marshal.GetObjectForIUnknown(bpRequestInfo.bpLocation.unionmember2);
				string fileName;
				int hr = documentPosition.GetFileName(out fileName);
				if(hr < 0)
					return hr;
				string mappedFile = m_documentMapper.TranslatePath(fileName, manager);
				TEXT_POSITION[] startPosition = new TEXT_POSITION[1], endPosition = new TEXT_POSITION[1];
				hr = documentPosition.GetRange(startPosition, endPosition);
				if(hr < 0)
					return hr;
				objectSettings = new DocumentLocation() { ResolvedPath = mappedFile, Line = (int)startPosition[0].dwLine + 1, FileName = fileName };
				}
			else if(locationType == enum_BP_LOCATION_TYPE.BPLT_CODE_FUNC_OFFSET)
				{
				IDebugFunctionPosition2 functionPosition = (IDebugFunctionPosition2)Marshal.GetObjectForIUnknown(bpRequestInfo.bpLocation.unionmember2);
				string functionName;
				int hr = functionPosition.GetFunctionName(out functionName);
				if(hr < 0)
					return hr;
				TEXT_POSITION[] offset = new TEXT_POSITION[1];
				hr = functionPosition.GetOffset(offset);
				if(hr < 0)
					return hr;
				// The function offset is read from the dwLine of the returned position.
				objectSettings = new FunctionLocation() { FunctionName = functionName, Offset = (int)offset[0].dwLine };
				}
			else if(locationType == enum_BP_LOCATION_TYPE.BPLT_CODE_CONTEXT)
				{
				IDebugCodeContext2 codeContext = (IDebugCodeContext2)Marshal.GetObjectForIUnknown(bpRequestInfo.bpLocation.unionmember1);
				// Only code contexts of type BreakpointCodeContext are accepted; any other kind
				// returns E_FAIL.
				if(!(codeContext is BreakpointCodeContext)) return E_FAIL;
				objectSettings = new CodeContextLocation() { Address = (codeContext as BreakpointCodeContext).m_address, UseHardware = (codeContext as BreakpointCodeContext).IsHardware };
				}
			else if(locationType == enum_BP_LOCATION_TYPE.BPLT_CODE_ADDRESS)
				{
				string hg = null;
				if(bpRequestInfo.bpLocation.unionmember3 != IntPtr.Zero)
					hg = Marshal.PtrToStringUni(bpRequestInfo.bpLocation.unionmember3);
				else if(bpRequestInfo.bpLocation.unionmember4 != IntPtr.Zero)
					hg = Marshal.PtrToStringUni(bpRequestInfo.bpLocation.unionmember4);
				// The "*" prefix turns the address text into an expression; if both pointers are
				// zero, hg stays null and the expression is just "*".
				objectSettings = new ExpressionLocation() { Expression = "*" + hg };
				}
			else if(locationType == enum_BP_LOCATION_TYPE.BPLT_CODE_STRING)
				{
				string expression = Marshal.PtrToStringUni(bpRequestInfo.bpLocation.unionmember2);
				objectSettings = new ExpressionLocation() { Expression = expression };
				}
			else if(locationType == enum_BP_LOCATION_TYPE.BPLT_DATA_STRING)
				{
				string m_text = Marshal.PtrToStringUni(bpRequestInfo.bpLocation.unionmember3);
				objectSettings = new DataLocation() { DataExpression = m_text };
				}
			else
				throw new ArgumentException();
			if(freeLocation)
				FreeBPLocation(bpRequestInfo.bpLocation);
			return S_OK;
			}
		/// <summary>
		/// Releases each union member according to the location type: string members are freed as
		/// BSTRs and interface members are released, with zero pointers skipped.
		/// </summary>
		private static void FreeBPLocation(BP_LOCATION loc)
			{
			enum_BP_LOCATION_TYPE locationType = (enum_BP_LOCATION_TYPE)loc.bpLocationType;
			switch(locationType)
				{
				case enum_BP_LOCATION_TYPE.BPLT_CODE_FILE_LINE:
				case enum_BP_LOCATION_TYPE.BPLT_FUNC_OFFSET:
				case enum_BP_LOCATION_TYPE.BPLT_CODE_STRING:
				case enum_BP_LOCATION_TYPE.BPLT_CODE_ADDRESS:
					if(loc.unionmember1 != IntPtr.Zero)
						Marshal.FreeBSTR(loc.unionmember1);
					break;
				case enum_BP_LOCATION_TYPE.BPLT_CODE_CONTEXT:
				case enum_BP_LOCATION_TYPE.BPLT_DATA_STRING:
				case enum_BP_LOCATION_TYPE.BPLT_RESOLUTION:
					if(loc.unionmember1 != IntPtr.Zero)
						Marshal.Release(loc.unionmember1);
					break;
				}
			switch(locationType)
				{
				case enum_BP_LOCATION_TYPE.BPLT_CODE_FILE_LINE:
				case enum_BP_LOCATION_TYPE.BPLT_FUNC_OFFSET:
					if(loc.unionmember2 != IntPtr.Zero)
						Marshal.Release(loc.unionmember2);
					break;
				case enum_BP_LOCATION_TYPE.BPLT_CODE_STRING:
				case enum_BP_LOCATION_TYPE.BPLT_DATA_STRING:
				case enum_BP_LOCATION_TYPE.BPLT_CODE_ADDRESS:
					if(loc.unionmember2 != IntPtr.Zero)
						Marshal.FreeBSTR(loc.unionmember2);
					break;
				}
			if(locationType == enum_BP_LOCATION_TYPE.BPLT_DATA_STRING || locationType == enum_BP_LOCATION_TYPE.BPLT_CODE_ADDRESS)
				{
				if(loc.unionmember3 != IntPtr.Zero)
					Marshal.FreeBSTR(loc.unionmember3);
				if(loc.unionmember4 != IntPtr.Zero)
					Marshal.FreeBSTR(loc.unionmember4);
				}
			}
		/// <summary>
		/// Creates the line breakpoint on the translated path but stamps the requested FileName on
		/// the entry.
		/// </summary>
		public class DocumentLocation : BreakpointLocation
			{
			public override EngineCore.MIContext.BreakpointEntry Resolve(EngineCore.MIContext debugger)
				{
				EngineCore.MIContext.BreakpointEntry result = debugger.CreateLineBreakpoint(ResolvedPath, Line, true);
				if(result != null)
					result.FileName = FileName;
				return result;
				}
			public string FileName;
			public string ResolvedPath;
			public int Line;
			}
		public class FunctionLocation : BreakpointLocation
			{
			public override EngineCore.MIContext.BreakpointEntry Resolve(EngineCore.MIContext debugger)
				{
				return debugger.CreateFunctionBreakpoint(FunctionName, Offset);
				}
			public string FunctionName;
			public int Offset;
			}
		public class CodeContextLocation : BreakpointLocation
			{
			public override EngineCore.MIContext.BreakpointEntry Resolve(EngineCore.MIContext debugger)
				{
				// The entry is created as an ordinary address breakpoint and switched to the
				// Hardware kind afterwards when requested.
				EngineCore.MIContext.BreakpointEntry result = debugger.CreateAddressBreakpoint(Address, false);
				if(result != null && UseHardware)
					result.Kind = EngineCore.MIContext.BreakpointKind.Hardware;
				return result;
				}
			public ulong Address;
			public bool UseHardware;
			}
		public class ExpressionLocation : BreakpointLocation
			{
			public override EngineCore.MIContext.BreakpointEntry Resolve(EngineCore.MIContext debugger)
				{
				return debugger.CreateExpressionBreakpoint(Expression);
				}
			public string Expression;
			}
		public class DataLocation : BreakpointLocation
			{
			public override EngineCore.MIContext.BreakpointEntry Resolve(EngineCore.MIContext debugger)
				{
				// Derives two flags from the configured mode: ReadWrite gives false then true,
				// WriteOnly gives true then false, and any other mode gives true for both.
				ObraVik.ObraVikSettings.CommonSettings.DataBreakpointMode mode = PackageHost.SettingsManager.GetSettings().Common.Debug.DataBreakpointMode;
				return debugger.CreateDataBreakpoint(DataExpression, mode != ObraVik.ObraVikSettings.CommonSettings.DataBreakpointMode.ReadWrite, mode != ObraVik.ObraVikSettings.CommonSettings.DataBreakpointMode.WriteOnly);
				}
			public string DataExpression;
			}
		}

	/// <summary>
	/// Explicit interface members forward to the shared enumerator base.
	/// </summary>
	private class BoundBreakpointEnum : ObraVik.ComHelperBase.Enumerator<IDebugBoundBreakpoint2, BoundBreakpoint, IEnumDebugBoundBreakpoints2>, IEnumDebugBoundBreakpoints2
		{
		int IEnumDebugBoundBreakpoints2.Next(uint celt, IDebugBoundBreakpoint2[] rgelt, ref uint pceltFetched)
			{
			return base.Next(celt, rgelt, ref pceltFetched);
			}
		int IEnumDebugBoundBreakpoints2.Skip(uint celt)
			{
			return base.Skip(celt);
			}
		int IEnumDebugBoundBreakpoints2.Reset()
			{
			return base.Reset();
			}
		int IEnumDebugBoundBreakpoints2.Clone(out IEnumDebugBoundBreakpoints2 ppEnum)
			{
			return base.Clone(out ppEnum);
			}
		int IEnumDebugBoundBreakpoints2.GetCount(out uint pcelt)
			{
			return base.GetCount(out pcelt);
			}
		}

	/// <summary>
	/// Explicit interface members forward to the shared enumerator base.
	/// </summary>
	private class ErrorBreakpointEnum : ObraVik.ComHelperBase.BaseEnumerator<IDebugErrorBreakpoint2, IEnumDebugErrorBreakpoints2>, IEnumDebugErrorBreakpoints2
		{
		int IEnumDebugErrorBreakpoints2.Next(uint celt, IDebugErrorBreakpoint2[] rgelt, ref uint pceltFetched)
			{
			return base.Next(celt, rgelt, ref pceltFetched);
			}
		int IEnumDebugErrorBreakpoints2.Skip(uint celt)
			{
			return base.Skip(celt);
			}
		int IEnumDebugErrorBreakpoints2.Reset()
			{
			return base.Reset();
			}
		int IEnumDebugErrorBreakpoints2.Clone(out IEnumDebugErrorBreakpoints2 ppEnum)
			{
			return base.Clone(out ppEnum);
			}
		int IEnumDebugErrorBreakpoints2.GetCount(out uint pcelt)
			{
			return base.GetCount(out pcelt);
			}
		}
	}

/// <summary>
/// Represents one bound location of a pending breakpoint. State, hit count, condition and pass
/// count calls go to the parent, so they act on the whole entry rather than on this location.
/// </summary>
class BoundBreakpoint : ObraVik.ComHelperBase, IDebugBoundBreakpoint2, IDebugBreakpointResolution2 //See http://msdn.microsoft.com/en-us/library/bb145566.aspx
	{
	/// <summary>
	/// Only meaningful inside CollectChanges, which sets it before matching locations and removes
	/// entries still stale afterwards.
	/// </summary>
	internal bool IsStale;

	/// <summary>
	/// Reports 0 when there is no location; FindByAddress compares against this value.
	/// </summary>
	public ulong Address { get { if(m_bl == null) return 0; return m_bl.Address; } }
	readonly PendingBreakpoint2 m_parent;
	EngineCore.MIContext.BoundLocation m_bl;
	readonly DebugSession m_cmd;
	CodeContext m_nativeContext;
	/// <summary>
	/// Resolves the source for its code context at construction. Storing itself in bl.Tag lets
	/// CollectChanges find this object again.
	/// </summary>
	public BoundBreakpoint(PendingBreakpoint2 parent, EngineCore.MIContext.BoundLocation bl, DebugSession cmd)
		{
		m_parent = parent;
		m_bl = bl;
		m_cmd = cmd;
		m_nativeContext = new CodeContext(cmd, bl.Address, null, null, null);
		m_nativeContext.ResolveSource();
		bl.Tag = this;
		}

	public int GetBreakpointType(enum_BP_TYPE[] ptype)
		{
		return m_parent.GetBreakpointType(ptype);
		}


	/// <summary>
	/// For a data breakpoint the location is a BSTR holding the formatted address. For code it is
	/// an IDebugCodeContext2 pointer, reusing the cached context when its address still matches.
	/// Both are allocated for the caller.
	/// </summary>
	public int GetResolutionInfo(enum_BPRESI_FIELDS dwFields, BP_RESOLUTION_INFO[] info)
		{
		var target = m_parent.Location;
		if(target == null)
			return PendingBreakpoint2.E_BP_DELETED;
		enum_BPRESI_FIELDS fetch = dwFields, fetched = 0;
		if((fetch & enum_BPRESI_FIELDS.BPRESI_BPRESLOCATION) != 0)
			{
			if(target.IsDataBreakpoint())
				{
				info[0].bpResLocation.bpType = (uint)enum_BP_TYPE.BPT_DATA;
				info[0].bpResLocation.unionmember1 = Marshal.StringToBSTR(m_cmd.FormatAddress(m_bl.Address, 0));
				}
			else
				{
				info[0].bpResLocation.bpType = (uint)enum_BP_TYPE.BPT_CODE;
				CodeContext existingContext = m_nativeContext;
				IDebugCodeContext2 ctx;
				if(existingContext != null && existingContext.m_address == m_bl.Address)
					ctx = existingContext;
				else
					ctx = new CodeContext(m_cmd, m_bl.Address, null, null, null);
				info[0].bpResLocation.unionmember1 = Marshal.GetComInterfaceForObject(ctx, typeof(IDebugCodeContext2));
				}
			fetched |= enum_BPRESI_FIELDS.BPRESI_BPRESLOCATION;
			}
		info[0].dwFields = fetched;
		return PendingBreakpoint2.S_OK;
		}

	/// <summary>
	/// Deleting one bound breakpoint disables its location through the parent instead of removing
	/// the whole entry; a location with no Parent is treated as already gone.
	/// </summary>
	public int Delete()
		{
		try
			{
			if(m_bl == null || m_bl.Parent == null)
				return PendingBreakpoint2.S_OK;
			return Enable(0); //Will notify the parent breakpoint about deactivation
			}
		catch(Exception)
			{
			return PendingBreakpoint2.E_FAIL;
			}
		}

	/// <summary>
	/// Hands this location to the parent so that only it is enabled or disabled.
	/// </summary>
	public int Enable(int fEnable)
		{
		if(m_bl == null) return PendingBreakpoint2.E_BP_DELETED;
		return m_parent.SetEnabledState(fEnable, m_bl);
		}

	public int GetBreakpointResolution(out IDebugBreakpointResolution2 ppBPResolution)
		{
		ppBPResolution = this;
		return PendingBreakpoint2.S_OK;
		}

	public int GetHitCount(out uint pdwHitCount)
		{
		return m_parent.GetHitCount(out pdwHitCount);
		}

	public int GetPendingBreakpoint(out IDebugPendingBreakpoint2 ppPendingBreakpoint)
		{
		ppPendingBreakpoint = m_parent;
		return PendingBreakpoint2.S_OK;
		}

	public int GetState(enum_BP_STATE[] pState)
		{
		return m_parent.GetBreakpointState(pState);
		}

	public int SetCondition(BP_CONDITION bpCondition)
		{
		return m_parent.SetCondition(bpCondition);
		}

	public int SetHitCount(uint dwHitCount)
		{
		return m_parent.SetHitCount(dwHitCount);
		}

	public int SetPassCount(BP_PASSCOUNT bpPassCount)
		{
		return m_parent.SetPassCount(bpPassCount);
		}
	}
