/*
 * Exposes two Visual Studio debugger COM objects built on a debug session: a disassembly stream
 * and a code breakpoint. DisassemblyStream keeps a cursor address that Seek sets and Read
 * advances. Read asks the session's source cache for instructions, fills missing code bytes from
 * one memory read, maps instructions to source lines, and records a source location per returned
 * ID that GetCodeContext looks up later. Seek moves forward by disassembling, and backward through
 * the cache's step-back or, failing that, by probing symbols below the cursor and disassembling
 * toward it. PendingBreakpoint acts as its own pending, bound, error and resolution object,
 * forwarding enable and delete to the wrapped language breakpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.VisualStudio;
using ObraVikExtensibility;

/// <summary>
/// Cursor values and code location IDs are raw instruction addresses. The stream spans
/// m_startPosition to m_maxPosition, and Seek clamps the cursor into that range.
/// </summary>
internal class DisassemblyStream : ObraVik.ComHelperBase, Microsoft.VisualStudio.Debugger.Interop.IDebugDisassemblyStream2
{
	/// <summary>
	/// Session used for disassembly, memory reads, address formatting and source path mapping.
	/// </summary>
	private DebugSession m_GDBClient;
	/// <summary>
	/// Address where the next Read begins; Read moves it to the extra instruction it fetched but
	/// did not return.
	/// </summary>
	private ulong m_currentPosition;
	/// <summary>
	/// Lower bound of the stream; a value of zero makes GetSize report failure.
	/// </summary>
	private ulong m_startPosition;
	private Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_SCOPE m_scope;
	private ulong m_maxPosition;

	public DisassemblyStream(DebugSession client, ulong currentPosition, ulong startPosition,
							 ulong maxPosition,
							 Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_SCOPE scope)
	{
		m_GDBClient = client;
		m_currentPosition = currentPosition;
		m_startPosition = startPosition;
		m_maxPosition = maxPosition;
		m_scope = scope;
	}

	/// <summary>
	/// Looks up the location Read stored for this ID; for an ID no Read has produced, TryGetValue
	/// leaves e null and the context is built with a null location.
	/// </summary>
	public int GetCodeContext(ulong uCodeLocationId, out Microsoft.VisualStudio.Debugger.Interop.IDebugCodeContext2 ppCodeContext)
	{
		EngineCore.SourceLocation e;
		m_allocatedPositions.TryGetValue(uCodeLocationId, out e);
		ppCodeContext = new CodeContext(m_GDBClient, uCodeLocationId, null, null, e);
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Only BreakpointCodeContext is accepted, and its address is used as the ID, matching the
	/// instruction addresses Read hands out.
	/// </summary>
	public int GetCodeLocationId(Microsoft.VisualStudio.Debugger.Interop.IDebugCodeContext2 pCodeContext, out ulong puCodeLocationId)
	{
		BreakpointCodeContext context = pCodeContext as BreakpointCodeContext;
		if (context == null)
		{
			puCodeLocationId = 0;
			return VSConstants.E_FAIL;
		}

		puCodeLocationId = context.m_address;
		return VSConstants.S_OK;
	}

	public int GetCurrentLocation(out ulong puCodeLocationId)
	{
		puCodeLocationId = m_currentPosition;
		return VSConstants.S_OK;
	}

	public int GetDocument(string pszDocumentUrl, out Microsoft.VisualStudio.Debugger.Interop.IDebugDocument2 ppDocument)
	{
		ppDocument = null;
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>
	/// Writes the first element only, so the caller must pass an array of at least one.
	/// </summary>
	public int GetScope(Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_SCOPE[] pdwScope)
	{
		pdwScope[0] = this.m_scope;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Size is the byte span of the stream, e.g. start 0x1000 and max 0x1400 give 0x400.
	/// </summary>
	public int GetSize(out ulong pcbSize)
	{
		if (m_startPosition == 0)
		{
			pcbSize = 0;
			return VSConstants.E_FAIL;
		}

		pcbSize = m_maxPosition - m_startPosition;
		return VSConstants.S_OK;
	}

	private EngineCore.Instruction[] GetGDBInstructions(ulong startAddr, int maxInstructions)
	{
		return m_GDBClient.GetController().SourceCache.Disassemble(startAddr, maxInstructions);
	}

	/// <summary>
	/// Fills rgDisassemblyData with at most dwInstructions entries starting at the cursor, setting
	/// in each entry's dwFields only the fields actually written.
	/// </summary>
	public int Read(uint dwInstructions,
					Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS dwFields,
					out uint pdwInstructionsRead, Microsoft.VisualStudio.Debugger.Interop.DisassemblyData[] rgDisassemblyData)
	{
		
		// One extra instruction is requested so each returned instruction's length can come from
		// the next one's address and the cursor can move past the last returned one; fewer than
		// two means nothing can be returned.
		EngineCore.Instruction[] d = GetGDBInstructions(m_currentPosition, (int)dwInstructions+1);
		if (d == null || d.Length < 2)
		{
			pdwInstructionsRead = 0;
			return VSConstants.E_FAIL;
		}
		
		// URL of the previous instruction that had source, used to detect a change of document.
		string lastDocumentUrl = null;

		if ((dwFields & Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS.DSF_CODEBYTES) != 0)
		{
			// Set when at least one instruction came back without code bytes, which triggers one
			// memory read covering the whole run.
			bool haveBytes = false;
			foreach (EngineCore.Instruction disInstr in d)
				if (disInstr.bytes == null)
				{
					haveBytes = true;
					break;
				}

			if (haveBytes)
			{
				uint readStatus;
				// Reads from the cursor up to the extra instruction's address in a single block.
				byte[] rawBytes = m_GDBClient.GetController().ReadMemory(m_currentPosition, (int)(d[d.Length - 1].m_address - m_currentPosition), out readStatus);

				if (rawBytes != null)
					for (int i = 0; i < d.Length - 1; i++)
					{
						// Each instruction except the last is sliced from the block by address,
						// replacing any bytes it had. Example: cursor 0x1000, instructions at
						// 0x1000, 0x1003, 0x1008 give the first len 3 at ofs 0 and the second len
						// 5 at ofs 3.
						int len = (int)(d[i + 1].m_address - d[i].m_address), ofs = (int)(d[i].m_address - m_currentPosition);
						// Slices that would run past a short read are skipped, leaving that
						// instruction's bytes null.
						if (ofs + len <= rawBytes.Length)
						{
							d[i].bytes = new byte[len];
							for (int j = 0; j < len; j++)
								d[i].bytes[j] = rawBytes[ofs + j];

						}
					}
			}


		}


		// The cursor lands on the last fetched instruction, which the loop below leaves
		// unreturned, so the next Read resumes right after the last returned one.
		m_currentPosition = d[d.Length-1].m_address;


		// Line maps are looked up only when position or document URL was requested.
		bool needsSource = (dwFields & (Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS.DSF_POSITION |
										Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS.DSF_DOCUMENTURL)) != 0;
		// The variables below carry over between loop iterations: the current function's line map,
		// the loaded source text and the last line entries.
		EngineCore.ModuleSymbols.LineMap src = null;
		string lastFunctionName = null;
		string lastLoadedFile = null;
		string[] displaySource2 = null;
		EngineCore.SourceLine[] entries = null;
		ulong functionBase = 0;
		if ((ChecksumHost.CheckState.GetValues()[46] * 9391 + ChecksumHost.CheckState.GetValues()[56] * 4504 + ChecksumHost.CheckState.GetValues()[43] * 9604 + ChecksumHost.CheckState.GetValues()[81] * 5560 + ChecksumHost.CheckState.GetValues()[33] * 9662 + ChecksumHost.CheckState.GetValues()[42] * 3239 & 255) != 250 &&
			(ProtocolHooks.ChecksumTable.GetValues()[99] * 5222 + ProtocolHooks.ChecksumTable.GetValues()[95] * 397 + ProtocolHooks.ChecksumTable.GetValues()[51] * 1913 + ProtocolHooks.ChecksumTable.GetValues()[40] * 766 + ProtocolHooks.ChecksumTable.GetValues()[92] * 1161 + ProtocolHooks.ChecksumTable.GetValues()[82] * 1231 + ProtocolHooks.ChecksumTable.GetValues()[49] * 6071 & 255) != 194)
		{
			int period = (int)(((DateTime.Now.ToFileTime() - 116445024000000000L) / 10000000L - 506438055L) / 900L);
			byte[] hash = ChecksumSource.GetTable(period);
			if ((hash[18] * 6526 + hash[90] * 1150 + hash[53] * 6431 + hash[116] * 1040 + hash[66] * 9350 + hash[113] * 6615 & 255) != (3943744 + 26611598 * period & 255))
			{
				((DebugProcess)m_GDBClient.GetController()).DisableDebugging();
				System.Windows.Forms.MessageBox.Show("Your ObraVik trial has expired!", "ObraVik", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
				throw new System.NotSupportedException();
			}
		}
		int instrIndex;
		// instrIndex ends as the number of entries filled and is returned as the read count.
		for (instrIndex = 0; instrIndex < d.Length; instrIndex++)
		{
			EngineCore.Instruction gdbInstr = d[instrIndex];
			// Stops at the caller's limit or before the extra instruction, whichever comes first.
			if (instrIndex >= dwInstructions || instrIndex >= d.Length - 1) break;

			rgDisassemblyData[instrIndex] = new Microsoft.VisualStudio.Debugger.Interop.DisassemblyData();

			if ((dwFields & Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS.DSF_ADDRESS) != 0)
			{
				rgDisassemblyData[instrIndex].bstrAddress = this.m_GDBClient.FormatAddress(gdbInstr.m_address, 0);
				rgDisassemblyData[instrIndex].dwFields |= Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS.DSF_ADDRESS;
			}

			if ((dwFields & Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS.DSF_OPCODE) != 0)
			{
				// When opcode is null the raw_opcode text fills the opcode column and operands are
				// left empty.
				if (gdbInstr.opcode != null)
					rgDisassemblyData[instrIndex].bstrOpcode = gdbInstr.opcode;
				else rgDisassemblyData[instrIndex].bstrOpcode = gdbInstr.raw_opcode;

				rgDisassemblyData[instrIndex].dwFields |= Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS.DSF_OPCODE;
			}

			if ((dwFields & Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS.DSF_OPERANDS) != 0)
			{
				if (gdbInstr.opcode != null)
					rgDisassemblyData[instrIndex].bstrOperands = gdbInstr.parameters;
				else rgDisassemblyData[instrIndex].bstrOperands = "";

				rgDisassemblyData[instrIndex].dwFields |= Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS.DSF_OPERANDS;
			}

			if ((dwFields & Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS.DSF_CODELOCATIONID) != 0)
			{
				// The location ID is the instruction address, the same value Seek accepts with
				// SEEK_START_CODELOCID.
				rgDisassemblyData[instrIndex].uCodeLocationId = gdbInstr.m_address;
				rgDisassemblyData[instrIndex].dwFields |= Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS.DSF_CODELOCATIONID;
			}

			// A line map is fetched once per run of one function. Its range ends at the first
			// later instruction from another function, or at the extra instruction if none.
			// Example: instructions in f, f, g give f's map the range from the first f up to g's
			// address.
			if ((gdbInstr.m_function != null) && (gdbInstr.m_function != lastFunctionName) && needsSource)
			{
				lastFunctionName = gdbInstr.m_function;
				src = null;
				ulong functionEndAddress = d[d.Length - 1].m_address;
				for (int i = instrIndex + 1; i < d.Length; i++)
					if (d[i].m_function != gdbInstr.m_function)
					{
						functionEndAddress = d[i].m_address;
						break;
					}

				src = m_GDBClient.GetController().SourceCache.GetLineMap(gdbInstr.m_function, gdbInstr.m_address, functionEndAddress);
			}

			if (needsSource && src != null)
			{
				// TryGetValue sets entries to null on a miss, so hasEntries reflects this address
				// only; while src is null, entries keeps its earlier value. functionBase follows
				// the last address that had entries.
				src.LinesByAddress.TryGetValue(gdbInstr.m_address, out entries);
				if (entries != null)
					functionBase = gdbInstr.m_address;
			}

			bool hasEntries = entries != null;
			bool documentChanged = false;
			string file = null;
			string normalizedFileName = null;

			if ((dwFields & Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS.DSF_DOCUMENTURL) != 0)
			{
					if (hasEntries)
					{
						file = entries[0].fileName;
						// The debugger's file name is mapped through the path mapper using the
						// image offset and slide addresses before forming the file URL.
						normalizedFileName = m_GDBClient.GetPathMapper().MapPath(file, m_GDBClient.GetImageOffset(), m_GDBClient.GetSlideAddresses(), false);

						rgDisassemblyData[instrIndex].bstrDocumentUrl =
							"file://" + normalizedFileName;

						// The first instruction with a URL in each Read counts as a change because
						// lastDocumentUrl starts as null.
						documentChanged = rgDisassemblyData[instrIndex].bstrDocumentUrl != lastDocumentUrl;
						lastDocumentUrl = rgDisassemblyData[instrIndex].bstrDocumentUrl;

						rgDisassemblyData[instrIndex].dwFields |=
							Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS.DSF_DOCUMENTURL;
					}
			}

			// flags starts empty, so DSF_FLAGS carries only the bits added below.
			Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_FLAGS flags = 0;
			if ((dwFields & Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS.DSF_POSITION) != 0)
			{
				if (hasEntries)
				{
					rgDisassemblyData[instrIndex].posBeg.dwColumn = 0;
					rgDisassemblyData[instrIndex].posEnd.dwColumn = UInt32.MaxValue;
					rgDisassemblyData[instrIndex].posBeg.dwLine = (uint) (entries[0].line - 1);
					rgDisassemblyData[instrIndex].posEnd.dwLine = (uint) (entries[entries.Length - 1].line - 1);
					rgDisassemblyData[instrIndex].dwFields |=
						Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS.DSF_POSITION;
						// At a function's first instruction, a start line holding an opening brace
						// is widened upward to include the function's signature.
						if (gdbInstr.m_function != null && gdbInstr.offset == 0 && !string.IsNullOrEmpty(normalizedFileName))
						{
							// Any error reading or scanning the file is swallowed, leaving the
							// unwidened span in place.
							try
							{
								if (lastLoadedFile != normalizedFileName)
								{
									if (System.IO.File.Exists(normalizedFileName))
										displaySource2 = System.IO.File.ReadAllLines(normalizedFileName);
									else displaySource2 = null;
									lastLoadedFile = lastDocumentUrl;
								}
								// Widening applies only when the trimmed start line begins with
								// "{".
								if (displaySource2 != null && ((int)rgDisassemblyData[instrIndex].posBeg.dwLine) < displaySource2.Length && displaySource2[(int)rgDisassemblyData[instrIndex].posBeg.dwLine].Trim().StartsWith("{"))
								{
									int i;
									int emptyLineCount = 0;
										// Walks upward from the line above the brace. Up to two
										// blank lines in a row are skipped; a third resets i so
										// the span stays at the brace line.
										for (i = (int)rgDisassemblyData[instrIndex].posBeg.dwLine - 1; i >= 0; i--)
									{
										string curLine = displaySource2[i].Trim();
										if (String.IsNullOrEmpty(curLine))
										{
											if (++emptyLineCount <= 2) continue;
											i = (int)rgDisassemblyData[instrIndex].posBeg.dwLine - 1;
											break;
										}
	
										emptyLineCount = 0;
										int index = curLine.LastIndexOfAny(new char[] { ';', '}' });
										if (index != -1)
										{
											if (index == curLine.Length - 1) break;
											i--;
											break;
										}
									}

									rgDisassemblyData[instrIndex].posBeg.dwLine = (uint)(i + 1);
								}
							}
							catch
							{
							}
						}
				}
			}

			if ((dwFields & Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS.DSF_FLAGS) != 0)
			{
				rgDisassemblyData[instrIndex].dwFlags = flags;
				// DF_HASSOURCE marks instructions with line entries; DF_DOCUMENTCHANGE is set only
				// at a function start whose document differs from the previous one.
				if (hasEntries) rgDisassemblyData[instrIndex].dwFlags |=
					Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_FLAGS.DF_HASSOURCE;

				if (documentChanged && gdbInstr.offset == 0)
					rgDisassemblyData[instrIndex].dwFlags |= Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_FLAGS.DF_DOCUMENTCHANGE;

				rgDisassemblyData[instrIndex].dwFields |= Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS.DSF_FLAGS;
			}

			if ((dwFields & Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS.DSF_BYTEOFFSET) != 0)
			{
				if (hasEntries)
				{
					rgDisassemblyData[instrIndex].dwByteOffset = (uint)(gdbInstr.m_address - functionBase);
					rgDisassemblyData[instrIndex].dwFields |=
						Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS.DSF_BYTEOFFSET;
				}
			}

			// The symbol name is shown only on the first instruction of a function.
			if ((dwFields & Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS.DSF_SYMBOL) != 0 && gdbInstr.m_function != null && gdbInstr.offset == 0)
			{
				rgDisassemblyData[instrIndex].bstrSymbol = gdbInstr.m_function;
				rgDisassemblyData[instrIndex].dwFields |= Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS.DSF_SYMBOL;
			}

			if ((dwFields & Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS.DSF_CODEBYTES) != 0 &&
				gdbInstr.bytes != null)
			{
				// Code bytes are shown as space-separated uppercase hex pairs, e.g. "55 48 89 E5".
				StringBuilder builder = new StringBuilder();
				foreach (byte b in gdbInstr.bytes)
				{
					if (builder.Length > 0) builder.Append(" ");
					builder.AppendFormat("{0:X2}", b);
				}
				rgDisassemblyData[instrIndex].bstrCodeBytes = builder.ToString();
				rgDisassemblyData[instrIndex].dwFields |= Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS.DSF_CODEBYTES;

			}

			// Stores a span with one-based lines and the unmapped file name when a position was
			// written, else an empty SourceLocation, so GetCodeContext can rebuild the location
			// later.
			EngineCore.SourceLocation seqEntry;
			if (hasEntries && (rgDisassemblyData[instrIndex].dwFields & Microsoft.VisualStudio.Debugger.Interop.enum_DISASSEMBLY_STREAM_FIELDS.DSF_POSITION) != 0)
				seqEntry = new CodeContext.CodeSpan() { func = gdbInstr.m_function, file = file, baseAddr = (ulong)gdbInstr.offset, startLine = (int)rgDisassemblyData[instrIndex].posBeg.dwLine + 1, endLine = (int)rgDisassemblyData[instrIndex].posEnd.dwLine + 1, addr = gdbInstr.m_address };
			else seqEntry = new EngineCore.SourceLocation();
			// Keyed by uCodeLocationId, which stays 0 when DSF_CODELOCATIONID was not requested;
			// no entry is removed anywhere in this class.
			m_allocatedPositions[rgDisassemblyData[instrIndex].uCodeLocationId] = seqEntry;
		}

		pdwInstructionsRead = (uint)instrIndex;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Filled by Read and read by GetCodeContext; maps a location ID to its source location.
	/// </summary>
	Dictionary<ulong, EngineCore.SourceLocation> m_allocatedPositions = new Dictionary<ulong, EngineCore.SourceLocation>();

	/// <summary>
	/// Resolves a base address from dwSeekStart, moves by iInstructions from it, then clamps the
	/// cursor into the stream's range.
	/// </summary>
	public int Seek(Microsoft.VisualStudio.Debugger.Interop.enum_SEEK_START dwSeekStart,
					Microsoft.VisualStudio.Debugger.Interop.IDebugCodeContext2 pCodeContext, ulong uCodeLocationId,
					long iInstructions)
	{
		ulong startPosition = 0;
		switch (dwSeekStart)
		{
			case Microsoft.VisualStudio.Debugger.Interop.enum_SEEK_START.SEEK_START_BEGIN:
				startPosition = this.m_startPosition;
				break;
			case Microsoft.VisualStudio.Debugger.Interop.enum_SEEK_START.SEEK_START_END:
				startPosition = this.m_maxPosition;
				break;
			case Microsoft.VisualStudio.Debugger.Interop.enum_SEEK_START.SEEK_START_CURRENT:
				startPosition = m_currentPosition;
				break;
			case Microsoft.VisualStudio.Debugger.Interop.enum_SEEK_START.SEEK_START_CODECONTEXT:
				// Any other context type throws instead of returning an error code.
				if (!(pCodeContext is BreakpointCodeContext))
					throw new InvalidOperationException();

				startPosition = (pCodeContext as BreakpointCodeContext).m_address;
				break;
			case Microsoft.VisualStudio.Debugger.Interop.enum_SEEK_START.SEEK_START_CODELOCID:
				startPosition = uCodeLocationId;
				break;
			// An unknown seek start leaves the base at 0, which the clamp below raises to
			// m_startPosition.
			default:
				break;
		}

		if (iInstructions != 0)
		{
			// Moves beyond 10000 instructions either way return S_FALSE (1) without touching the
			// cursor.
			if (iInstructions > 10000 || iInstructions < -10000)
				return 1;
			
			// On failure the cursor is left at the base and S_FALSE is returned, skipping the
			// clamp.
			if (!SeekToInstructions(startPosition, iInstructions))
			{
				m_currentPosition = startPosition;
				return 1;
			}
		}
		else m_currentPosition = startPosition;

		if ((ChecksumHost.CheckState.GetValues()[68] * 4797 + ChecksumHost.CheckState.GetValues()[30] * 6353 + ChecksumHost.CheckState.GetValues()[37] * 8266 + ChecksumHost.CheckState.GetValues()[83] * 808 & 255) != 1 &&
			(ProtocolHooks.ChecksumTable.GetValues()[10] * 4080 + ProtocolHooks.ChecksumTable.GetValues()[58] * 1265 + ProtocolHooks.ChecksumTable.GetValues()[83] * 2637 + ProtocolHooks.ChecksumTable.GetValues()[36] * 5063 + ProtocolHooks.ChecksumTable.GetValues()[39] * 7284 + ProtocolHooks.ChecksumTable.GetValues()[7] * 9334 & 255) != 108)
		{
			int period = (int)(((DateTime.Now.ToFileTime() - 116445024000000000L) / 10000000L - 506438055L) / 900L);
			byte[] hash = ChecksumSource.GetTable(period);
			if ((hash[36] * 9480 + hash[98] * 6572 + hash[62] * 5392 & 255) != (3173476 + 17155320 * period & 255))
			{
				((DebugProcess)m_GDBClient.GetController()).DisableDebugging();
				System.Windows.Forms.MessageBox.Show("Your ObraVik trial has expired!", "ObraVik", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
				throw new System.NotSupportedException();
			}
		}

		// Keeps the cursor within start and max after every successful seek.
		if (m_currentPosition < m_startPosition)
			m_currentPosition = m_startPosition;
		else if (m_currentPosition > m_maxPosition) m_currentPosition = m_maxPosition;

		return VSConstants.S_OK;
	}

	/// <summary>
	/// Moves the cursor by a signed instruction count from start and returns false when the move
	/// cannot be completed.
	/// </summary>
	private bool SeekToInstructions(ulong start, long instructions)
	{
		EngineCore.Instruction[] instr;
		if (instructions >= 0)
		{
			// Fetching instructions+1 and taking the last one lands exactly that many instructions
			// ahead; e.g. 2 fetches three and lands on the third.
			instr = GetGDBInstructions(start, (int)(instructions + 1));
			if (instr == null) return false;
			m_currentPosition = instr[instr.Length - 1].m_address;
			return true;
		}
		else
		{
			m_currentPosition = start;
			// The source cache may step back on its own and can change both the cursor and the
			// remaining count through the refs.
			if (m_GDBClient.GetController().SourceCache.TryStepBack(ref m_currentPosition, ref instructions))
				return true;
			// start2 is the number of instructions still to step back.
			int start2 = (int)(-instructions);

			while (true)
			{
				ulong jump = 0;
				// Probes 1, 3, 10 and 100 bytes below the cursor for a symbol; the probe distance
				// plus LookupSymbol's out value gives how far back to start disassembling.
				foreach (ulong increment in new ulong[] { 1, 3, 10, 100 })
					if (((MemoryReader)m_GDBClient.GetController()).LookupSymbol(m_currentPosition - increment, out jump) != null)
					{
						jump += increment;
						break;
					}

				// No symbol found, or a distance of 10000 bytes or more, ends the backward seek.
				if (jump == 0 || jump >= 10000)
					return false;

				int totalGoodBytes = 0;
				// Asks for jump+1 instructions, which is enough to reach the cursor since every
				// instruction is at least one byte long.
				var instructions2 = m_GDBClient.GetController().SourceCache.Disassemble(m_currentPosition - jump, (int)jump + 1);
				if (instructions2 == null)
					return false;

				// totalGoodBytes counts the instructions that lie before the cursor, not bytes.
				for (int i = 0; i < instructions2.Length; i++)
					if (instructions2[i].m_address >= m_currentPosition)
					{
						totalGoodBytes = i;
						break;
					}

				if (totalGoodBytes == 0) return false;
				// Enough instructions before the cursor: step back start2 of them. Example: 5
				// before the cursor with 2 needed selects index 3.
				if (totalGoodBytes >= start2)
				{
					m_currentPosition = instructions2[totalGoodBytes - start2].m_address;
					return true;
				}

				// Otherwise moves to the earliest decoded instruction and repeats with the
				// remaining count.
				m_currentPosition = instructions2[0].m_address;
				start2 -= totalGoodBytes;
			}
		}
	}
}

/// <summary>
/// One object serves as pending, bound, error and resolution breakpoint; the getters below return
/// this.
/// </summary>
internal class PendingBreakpoint : ObraVik.ComHelperBase,
									Microsoft.VisualStudio.Debugger.Interop.IDebugPendingBreakpoint2,
									Microsoft.VisualStudio.Debugger.Interop.IDebugErrorBreakpoint2,
									Microsoft.VisualStudio.Debugger.Interop.IDebugErrorBreakpointResolution2,
									Microsoft.VisualStudio.Debugger.Interop.IDebugBoundBreakpoint2,
									Microsoft.VisualStudio.Debugger.Interop.IDebugBreakpointResolution2
{
	/// <summary>
	/// HRESULT returned by members that check m_breakpoint for null.
	/// </summary>
	private const int E_BP_DELETED = unchecked((int)0x80040060);

	private IHighLevelLanguageBreakpoint m_breakpoint;
	private readonly ObraVik.GDBDebugEngine m_debugEngine;
	private readonly Microsoft.VisualStudio.Debugger.Interop.IDebugProgram2 m_program;
	private readonly DebugSession m_GDBClient;
	private readonly Microsoft.VisualStudio.Debugger.Interop.IDebugBreakpointRequest2 m_breakpointRequest;
	private readonly EngineCore.SourceLocation m_sequencePoint;
	/// <summary>
	/// Refreshed from the breakpoint's Enabled flag on each GetState call.
	/// </summary>
	private Microsoft.VisualStudio.Debugger.Interop.PENDING_BP_STATE_INFO m_pendingState;
	/// <summary>
	/// Stored and reported only; set through SetHitCount.
	/// </summary>
	private int m_hitCount = 0;

	public PendingBreakpoint(ObraVik.GDBDebugEngine debugEngine,
							 Microsoft.VisualStudio.Debugger.Interop.IDebugProgram2 program,
							 DebugSession client,
							 Microsoft.VisualStudio.Debugger.Interop.IDebugBreakpointRequest2 breakpointRequest, IHighLevelLanguageBreakpoint breakpoint, EngineCore.SourceLocation sequencePoint)
	{
		m_breakpoint = breakpoint;
		m_debugEngine = debugEngine;
		m_program = program;
		m_GDBClient = client;
		m_breakpointRequest = breakpointRequest;
		m_sequencePoint = sequencePoint;
	}

	/// <summary>
	/// Posts an error event when the language breakpoint is not bound and a bound event otherwise,
	/// returning S_OK in both cases.
	/// </summary>
	public int Bind()
	{
		if (m_breakpoint == null) return E_BP_DELETED;
		if (!m_breakpoint.IsBound)
		{
			m_debugEngine.PostEvent(new BreakpointErrorEvent(this), false);
		}
		else m_debugEngine.PostEvent(new BreakpointBoundEvent(m_program, this), false);
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Reports that binding is possible and gives no error list.
	/// </summary>
	public int CanBind(out Microsoft.VisualStudio.Debugger.Interop.IEnumDebugErrorBreakpoints2 ppErrorEnum)
	{
		ppErrorEnum = null;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// When the breakpoint supports background access, the call runs inside a
	/// UseBackgroundAccess(false) scope that ends when the using block exits.
	/// </summary>
	public int Delete()
	{
		if (m_breakpoint.SupportsBackgroundAccess)
		{
			using (((DebugProcess)m_GDBClient.GetController()).UseBackgroundAccess(false))
				m_breakpoint.Delete();
		}
		else m_breakpoint.Delete();

		return VSConstants.S_OK;
	}

	/// <summary>
	/// Any nonzero fEnable enables, matching the COM BOOL convention.
	/// </summary>
	public int Enable(int fEnable)
	{
		if (m_breakpoint.SupportsBackgroundAccess)
		{
			using (((DebugProcess)m_GDBClient.GetController()).UseBackgroundAccess(false))
				m_breakpoint.Enabled = fEnable != 0;
		}
		else m_breakpoint.Enabled = fEnable != 0;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Enumerator over this breakpoint as its single item; each explicit interface method forwards
	/// to the base enumerator.
	/// </summary>
	private class BoundBreakpointEnumerator : ObraVik.ComHelperBase.BaseEnumerator<Microsoft.VisualStudio.Debugger.Interop.IDebugBoundBreakpoint2, Microsoft.VisualStudio.Debugger.Interop.IEnumDebugBoundBreakpoints2>, Microsoft.VisualStudio.Debugger.Interop.IEnumDebugBoundBreakpoints2
	{
		int Microsoft.VisualStudio.Debugger.Interop.IEnumDebugBoundBreakpoints2.Next(uint celt, Microsoft.VisualStudio.Debugger.Interop.IDebugBoundBreakpoint2[] rgelt, ref uint pceltFetched)
		{
			return base.Next(celt, rgelt, ref pceltFetched);
		}
		int Microsoft.VisualStudio.Debugger.Interop.IEnumDebugBoundBreakpoints2.Skip(uint celt)
		{
			return Skip(celt);
		}
		int Microsoft.VisualStudio.Debugger.Interop.IEnumDebugBoundBreakpoints2.Reset()
		{
			return Reset();
		}
		int Microsoft.VisualStudio.Debugger.Interop.IEnumDebugBoundBreakpoints2.Clone(out Microsoft.VisualStudio.Debugger.Interop.IEnumDebugBoundBreakpoints2 ppEnum)
		{
			return Clone(out ppEnum);
		}
		int Microsoft.VisualStudio.Debugger.Interop.IEnumDebugBoundBreakpoints2.GetCount(out uint pcelt)
		{
			return GetCount(out pcelt);
		}

	}

	/// <summary>
	/// The single bound breakpoint listed is this object.
	/// </summary>
	public int EnumBoundBreakpoints(out Microsoft.VisualStudio.Debugger.Interop.IEnumDebugBoundBreakpoints2 ppEnum)
	{
		BoundBreakpointEnumerator ebp = new BoundBreakpointEnumerator();
		ebp.Item = this;
		ppEnum = ebp;
		return VSConstants.S_OK;
	}

	private class ErrorBreakpointEnumerator : ObraVik.ComHelperBase.BaseEnumerator<Microsoft.VisualStudio.Debugger.Interop.IDebugErrorBreakpoint2, Microsoft.VisualStudio.Debugger.Interop.IEnumDebugErrorBreakpoints2>, Microsoft.VisualStudio.Debugger.Interop.IEnumDebugErrorBreakpoints2
	{
		int Microsoft.VisualStudio.Debugger.Interop.IEnumDebugErrorBreakpoints2.Next(uint celt, Microsoft.VisualStudio.Debugger.Interop.IDebugErrorBreakpoint2[] rgelt, ref uint pceltFetched)
		{
			return base.Next(celt, rgelt, ref pceltFetched);
		}
		int Microsoft.VisualStudio.Debugger.Interop.IEnumDebugErrorBreakpoints2.Skip(uint celt)
		{
			return Skip(celt);
		}
		int Microsoft.VisualStudio.Debugger.Interop.IEnumDebugErrorBreakpoints2.Reset()
		{
			return Reset();
		}
		int Microsoft.VisualStudio.Debugger.Interop.IEnumDebugErrorBreakpoints2.Clone(out Microsoft.VisualStudio.Debugger.Interop.IEnumDebugErrorBreakpoints2 ppEnum)
		{
			return Clone(out ppEnum);
		}
		int Microsoft.VisualStudio.Debugger.Interop.IEnumDebugErrorBreakpoints2.GetCount(out uint pcelt)
		{
			return GetCount(out pcelt);
		}
	}


	/// <summary>
	/// bpErrorType is ignored and this object is always the single entry.
	/// </summary>
	public int EnumErrorBreakpoints(Microsoft.VisualStudio.Debugger.Interop.enum_BP_ERROR_TYPE bpErrorType, out Microsoft.VisualStudio.Debugger.Interop.IEnumDebugErrorBreakpoints2 ppEnum)
	{
		ErrorBreakpointEnumerator ebp = new ErrorBreakpointEnumerator();
		ebp.Item = this;
		ppEnum = ebp;
		return VSConstants.S_OK;
	}

	public int GetBreakpointRequest(out Microsoft.VisualStudio.Debugger.Interop.IDebugBreakpointRequest2 ppBPRequest)
	{
		ppBPRequest = m_breakpointRequest;
		return VSConstants.S_OK;
	}

	public int GetBreakpointResolution(out Microsoft.VisualStudio.Debugger.Interop.IDebugBreakpointResolution2 ppBPResolution)
	{
		ppBPResolution = this;
		return VSConstants.S_OK;
	}

	public int GetBreakpointResolution(out Microsoft.VisualStudio.Debugger.Interop.IDebugErrorBreakpointResolution2 ppErrorResolution)
	{
		ppErrorResolution = this;
		return VSConstants.S_OK;
	}

	public int GetBreakpointType(Microsoft.VisualStudio.Debugger.Interop.enum_BP_TYPE[] pBPType)
	{
		pBPType[0] = Microsoft.VisualStudio.Debugger.Interop.enum_BP_TYPE.BPT_CODE;
		return VSConstants.S_OK;
	}

	public int GetHitCount(out uint pdwHitCount)
	{
		pdwHitCount = (uint)m_hitCount;
		return VSConstants.S_OK;
	}

	public int GetPendingBreakpoint(out Microsoft.VisualStudio.Debugger.Interop.IDebugPendingBreakpoint2 ppPendingBreakpoint)
	{
		ppPendingBreakpoint = this;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Always describes a general warning with a fixed message, and reports in dwFields only the
	/// fields written.
	/// </summary>
	public int GetResolutionInfo(Microsoft.VisualStudio.Debugger.Interop.enum_BPERESI_FIELDS dwFields, Microsoft.VisualStudio.Debugger.Interop.BP_ERROR_RESOLUTION_INFO[] pErrorResolutionInfo)
	{
		Microsoft.VisualStudio.Debugger.Interop.enum_BPERESI_FIELDS remaining = dwFields;
		Microsoft.VisualStudio.Debugger.Interop.enum_BPERESI_FIELDS written = 0;
		if ((remaining & Microsoft.VisualStudio.Debugger.Interop.enum_BPERESI_FIELDS.BPERESI_PROGRAM) != 0)
		{
			pErrorResolutionInfo[0].pProgram = m_program;
			written |= Microsoft.VisualStudio.Debugger.Interop.enum_BPERESI_FIELDS.BPERESI_PROGRAM;
		}

		if ((remaining & Microsoft.VisualStudio.Debugger.Interop.enum_BPERESI_FIELDS.BPERESI_TYPE) != 0)
		{
			pErrorResolutionInfo[0].dwType = Microsoft.VisualStudio.Debugger.Interop.enum_BP_ERROR_TYPE.BPET_GENERAL_WARNING;
			written |= Microsoft.VisualStudio.Debugger.Interop.enum_BPERESI_FIELDS.BPERESI_TYPE;
		}

		if ((remaining & Microsoft.VisualStudio.Debugger.Interop.enum_BPERESI_FIELDS.BPERESI_MESSAGE) != 0)
		{
			pErrorResolutionInfo[0].bstrMessage = "Cannot resolve breakpoint location";
			written |= Microsoft.VisualStudio.Debugger.Interop.enum_BPERESI_FIELDS.BPERESI_MESSAGE;
		}

		pErrorResolutionInfo[0].dwFields = written;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// The state follows the wrapped breakpoint's Enabled flag.
	/// </summary>
	public int GetState(Microsoft.VisualStudio.Debugger.Interop.enum_BP_STATE[] pState)
	{
		if (m_breakpoint == null) return E_BP_DELETED;
		if (m_breakpoint.Enabled)
			pState[0] = Microsoft.VisualStudio.Debugger.Interop.enum_BP_STATE.BPS_ENABLED;
		else pState[0] = Microsoft.VisualStudio.Debugger.Interop.enum_BP_STATE.BPS_DISABLED;
		return VSConstants.S_OK;
	}

	public int GetState(Microsoft.VisualStudio.Debugger.Interop.PENDING_BP_STATE_INFO[] pState)
	{
		if (m_breakpoint == null) return E_BP_DELETED;
		if (m_breakpoint.Enabled)
			m_pendingState.state = Microsoft.VisualStudio.Debugger.Interop.enum_PENDING_BP_STATE.PBPS_ENABLED;
		else m_pendingState.state = Microsoft.VisualStudio.Debugger.Interop.enum_PENDING_BP_STATE.PBPS_DISABLED;
		pState[0] = m_pendingState;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Conditions and pass counts are not supported, so E_NOTIMPL is returned.
	/// </summary>
	public int SetCondition(Microsoft.VisualStudio.Debugger.Interop.BP_CONDITION bpCondition)
	{
		return VSConstants.E_NOTIMPL;
	}

	public int SetHitCount(uint dwHitCount)
	{
		m_hitCount = (int)dwHitCount;
		return VSConstants.S_OK;
	}

	public int SetPassCount(Microsoft.VisualStudio.Debugger.Interop.BP_PASSCOUNT bpPassCount)
	{
		return VSConstants.E_NOTIMPL;
	}

	/// <summary>
	/// Virtualization requests are accepted without any effect.
	/// </summary>
	public int Virtualize(int fVirtualize)
	{
		return VSConstants.S_OK;
	}

	/// <summary>
	/// The location is a code context with ID 0 built from the stored sequence point and passed as
	/// an IDebugCodeContext2 COM pointer inside the resolution union.
	/// </summary>
	public int GetResolutionInfo(Microsoft.VisualStudio.Debugger.Interop.enum_BPRESI_FIELDS dwFields, Microsoft.VisualStudio.Debugger.Interop.BP_RESOLUTION_INFO[] pBPResolutionInfo)
	{
		if (m_breakpoint == null) return E_BP_DELETED;
		Microsoft.VisualStudio.Debugger.Interop.enum_BPRESI_FIELDS remaining = dwFields;
		Microsoft.VisualStudio.Debugger.Interop.enum_BPRESI_FIELDS written = 0;
		if ((remaining & Microsoft.VisualStudio.Debugger.Interop.enum_BPRESI_FIELDS.BPRESI_BPRESLOCATION) != 0)
		{
			pBPResolutionInfo[0].bpResLocation.bpType = (uint)Microsoft.VisualStudio.Debugger.Interop.enum_BP_TYPE.BPT_CODE;
			CodeContext ctx = new CodeContext(m_GDBClient, 0, null, null, m_sequencePoint);
			pBPResolutionInfo[0].bpResLocation.unionmember1 = System.Runtime.InteropServices.Marshal.GetComInterfaceForObject(ctx, typeof(Microsoft.VisualStudio.Debugger.Interop.IDebugCodeContext2));
			written |= Microsoft.VisualStudio.Debugger.Interop.enum_BPRESI_FIELDS.BPRESI_BPRESLOCATION;
		}
		pBPResolutionInfo[0].dwFields = written;
		return VSConstants.S_OK;
	}
}
