using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using ObraVikExtensibility;

/// <summary>
/// An address in the debugged program, as the debugger hands it back to the engine (memory
/// windows, disassembly, breakpoints at an address).
/// </summary>
public class BreakpointCodeContext : ObraVik.ComHelperBase, IDebugMemoryContext2
{
	protected readonly DebugSession m_session;
	public ulong m_address;
	/// <summary>A breakpoint set at this context uses a hardware breakpoint</summary>
	public bool IsHardware;

	public BreakpointCodeContext(DebugSession session, ulong address)
	{
		m_session = session;
		m_address = address;
	}

	protected virtual BreakpointCodeContext At(ulong address) => new BreakpointCodeContext(m_session, address);

	public int GetName(out string pbstrName)
	{
		pbstrName = m_session.FormatAddress(m_address, 0);
		return VSConstants.S_OK;
	}

	public virtual int GetInfo(enum_CONTEXT_INFO_FIELDS dwFields, CONTEXT_INFO[] pinfo)
	{
		pinfo[0].dwFields = 0;
		if ((dwFields & (enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS | enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSABSOLUTE)) != 0)
		{
			pinfo[0].bstrAddress = pinfo[0].bstrAddressAbsolute = m_session.FormatAddress(m_address, 0);
			pinfo[0].dwFields |= dwFields & (enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS | enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSABSOLUTE);
		}
		if ((dwFields & (enum_CONTEXT_INFO_FIELDS.CIF_FUNCTION | enum_CONTEXT_INFO_FIELDS.CIF_FUNCTIONOFFSET)) != 0)
		{
			ulong offset = 0;
			string function = m_session.GetController()?.LookupSymbol(m_address, out offset);
			if (function != null)
			{
				pinfo[0].bstrFunction = function;
				pinfo[0].posFunctionOffset.dwLine = (uint)offset;
				pinfo[0].dwFields |= dwFields & (enum_CONTEXT_INFO_FIELDS.CIF_FUNCTION | enum_CONTEXT_INFO_FIELDS.CIF_FUNCTIONOFFSET);
			}
		}
		return VSConstants.S_OK;
	}

	public int Add(ulong dwCount, out IDebugMemoryContext2 ppMemCxt)
	{
		ppMemCxt = At(m_address + dwCount);
		return VSConstants.S_OK;
	}

	public int Subtract(ulong dwCount, out IDebugMemoryContext2 ppMemCxt)
	{
		ppMemCxt = At(m_address - dwCount);
		return VSConstants.S_OK;
	}

	public int Compare(enum_CONTEXT_COMPARE Compare, IDebugMemoryContext2[] rgpMemoryContextSet, uint dwMemoryContextSetLen, out uint pdwMemoryContext)
	{
		for (uint i = 0; i < dwMemoryContextSetLen; i++)
		{
			var other = rgpMemoryContextSet[i] as BreakpointCodeContext;
			if (other == null)
				continue;
			bool match;
			switch (Compare)
			{
				case enum_CONTEXT_COMPARE.CONTEXT_EQUAL: match = m_address == other.m_address; break;
				case enum_CONTEXT_COMPARE.CONTEXT_LESS_THAN: match = m_address < other.m_address; break;
				case enum_CONTEXT_COMPARE.CONTEXT_GREATER_THAN: match = m_address > other.m_address; break;
				case enum_CONTEXT_COMPARE.CONTEXT_LESS_THAN_OR_EQUAL: match = m_address <= other.m_address; break;
				case enum_CONTEXT_COMPARE.CONTEXT_GREATER_THAN_OR_EQUAL: match = m_address >= other.m_address; break;
				case enum_CONTEXT_COMPARE.CONTEXT_SAME_FUNCTION:
				case enum_CONTEXT_COMPARE.CONTEXT_SAME_SCOPE:
					ulong offset, otherOffset;
					var gdb = m_session.GetController();
					match = gdb != null && gdb.LookupSymbol(m_address, out offset) is string function && function == gdb.LookupSymbol(other.m_address, out otherOffset);
					break;
				default: match = false; break;
			}
			if (match)
			{
				pdwMemoryContext = i;
				return VSConstants.S_OK;
			}
		}
		pdwMemoryContext = 0;
		return VSConstants.S_FALSE;
	}
}

/// <summary>
/// An address with its source position: a frame's, a disassembled line's or a bound
/// breakpoint's. The source line is asked of gdb when none was given.
/// </summary>
public class CodeContext : BreakpointCodeContext, IDebugCodeContext2, IDebugDocumentContext2
{
	readonly IStackFrame m_frame;
	readonly NativeEngine.ModuleRecord m_module;
	EngineCore.SourceLocation m_location;
	bool m_resolved;
	/// <summary>The address is a call instruction (a step-into target)</summary>
	public bool m_bIsCallSite;

	static readonly Guid CppLanguageGuid = new Guid("3a12d0b7-c26c-11d0-b442-00a0244a1dd2");

	/// <summary>The first and last address of the function around an address; 0 where unknown</summary>
	public struct CookedAddress
	{
		public ulong functionStartAddress, lastFunctionAddress;
	}

	/// <summary>The source lines a disassembled instruction belongs to</summary>
	public class CodeSpan : EngineCore.SourceLocation
	{
		public string func, file;
		public ulong baseAddr, addr;
		public int startLine, endLine;
	}

	public CodeContext(DebugSession session, ulong address, IStackFrame frame, NativeEngine.ModuleRecord module, EngineCore.SourceLocation location)
		: base(session, address)
	{
		m_frame = frame;
		m_module = module;
		m_location = location;
	}

	protected override BreakpointCodeContext At(ulong address) => new CodeContext(m_session, address, null, m_module, null);

	/// <summary>Finds the source line now (a bound breakpoint shows it at once)</summary>
	public void ResolveSource()
	{
		if (m_resolved)
			return;
		m_resolved = true;
		if (m_frame != null && m_frame.FileAndLine.Key != null)
			m_location = new EngineCore.SourceLocation { Address = m_address, File = m_frame.FileAndLine.Key, Line = m_frame.FileAndLine.Value };
		else if (m_location == null || (m_location.File == null && !(m_location is CodeSpan)))
		{
			string file;
			int line;
			var gdb = m_session.GetController();
			if (gdb != null && gdb.TryGetLineOfAddress(m_address, out file, out line))
				m_location = new EngineCore.SourceLocation { Address = m_address, File = file, Line = line };
		}
	}

	string FileName
	{
		get
		{
			ResolveSource();
			string file = (m_location as CodeSpan)?.file ?? m_location?.File;
			return file == null ? null : m_session.GetPathMapper().MapPath(file, m_session.GetImageOffset(), m_session.GetSlideAddresses(), false);
		}
	}

	int FirstLine => (m_location as CodeSpan)?.startLine ?? m_location?.Line ?? 0;
	int LastLine => (m_location as CodeSpan)?.endLine ?? m_location?.Line ?? 0;

	/// <summary>The function's range, from the disassembly of the whole function around the address</summary>
	public CookedAddress CalculateCookedAddress()
	{
		var result = new CookedAddress();
		var gdb = m_session.GetController();
		var instructions = gdb?.DisassembleFunction(m_address);
		if (instructions != null && instructions.Length > 0)
		{
			result.functionStartAddress = instructions[0].m_address;
			result.lastFunctionAddress = instructions[instructions.Length - 1].m_address;
		}
		return result;
	}

	public int GetDocumentContext(out IDebugDocumentContext2 ppSrcCxt)
	{
		ppSrcCxt = FileName == null ? null : this;
		return ppSrcCxt == null ? VSConstants.S_FALSE : VSConstants.S_OK;
	}

	public int GetLanguageInfo(ref string pbstrLanguage, ref Guid pguidLanguage)
	{
		pbstrLanguage = "C++";
		pguidLanguage = CppLanguageGuid;
		return VSConstants.S_OK;
	}

	public int GetDocument(out IDebugDocument2 ppDocument)
	{
		ppDocument = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetName(enum_GETNAME_TYPE gnType, out string pbstrFileName)
	{
		pbstrFileName = FileName;
		if (pbstrFileName != null && gnType == enum_GETNAME_TYPE.GN_BASENAME)
			pbstrFileName = System.IO.Path.GetFileName(pbstrFileName);
		return pbstrFileName == null ? VSConstants.E_FAIL : VSConstants.S_OK;
	}

	public int EnumCodeContexts(out IEnumDebugCodeContexts2 ppEnumCodeCxts)
	{
		ppEnumCodeCxts = new CodeContextEnumerator { Items = new[] { this } };
		return VSConstants.S_OK;
	}

	public int GetStatementRange(TEXT_POSITION[] pBegPosition, TEXT_POSITION[] pEndPosition) => GetSourceRange(pBegPosition, pEndPosition);

	public int GetSourceRange(TEXT_POSITION[] pBegPosition, TEXT_POSITION[] pEndPosition)
	{
		if (FileName == null)
			return VSConstants.E_FAIL;
		// The debugger counts lines from 0.
		pBegPosition[0] = new TEXT_POSITION { dwLine = (uint)Math.Max(FirstLine - 1, 0), dwColumn = 0 };
		pEndPosition[0] = new TEXT_POSITION { dwLine = (uint)Math.Max(LastLine - 1, 0), dwColumn = 0 };
		return VSConstants.S_OK;
	}

	public int Compare(enum_DOCCONTEXT_COMPARE Compare, IDebugDocumentContext2[] rgpDocContextSet, uint dwDocContextSetLen, out uint pdwDocContext)
	{
		for (uint i = 0; i < dwDocContextSetLen; i++)
		{
			var other = rgpDocContextSet[i] as CodeContext;
			bool sameDocument = other != null && string.Equals(other.FileName, FileName, StringComparison.OrdinalIgnoreCase);
			if (sameDocument && (Compare == enum_DOCCONTEXT_COMPARE.DOCCONTEXT_SAME_DOCUMENT || other.FirstLine == FirstLine))
			{
				pdwDocContext = i;
				return VSConstants.S_OK;
			}
		}
		pdwDocContext = 0;
		return VSConstants.S_FALSE;
	}

	public int Seek(int nCount, out IDebugDocumentContext2 ppDocContext)
	{
		ppDocContext = null;
		return VSConstants.E_NOTIMPL;
	}

	class CodeContextEnumerator : ObraVik.ComHelperBase.Enumerator<IDebugCodeContext2, CodeContext, IEnumDebugCodeContexts2>, IEnumDebugCodeContexts2
	{
		int IEnumDebugCodeContexts2.Next(uint celt, IDebugCodeContext2[] rgelt, ref uint pceltFetched) => Next(celt, rgelt, ref pceltFetched);
		int IEnumDebugCodeContexts2.Skip(uint celt) => Skip(celt);
		int IEnumDebugCodeContexts2.Reset() => Reset();
		int IEnumDebugCodeContexts2.Clone(out IEnumDebugCodeContexts2 ppEnum) => Clone(out ppEnum);
		int IEnumDebugCodeContexts2.GetCount(out uint pcelt) => GetCount(out pcelt);
	}
}
