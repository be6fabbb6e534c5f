using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

public partial class EngineCore
{
	Status m_status;
	DisassemblyCache m_sourceCache;

	/// <summary>What is known of the debugged target</summary>
	public class Status
	{
		/// <summary>Size of a pointer in bytes</summary>
		public int AddressSize = IntPtr.Size;
	}

	/// <summary>The program a session debugs</summary>
	public class LaunchSettings
	{
		public string Name;
		public string ExecutablePath;
		public int ProcessId;
	}

	/// <summary>An address with the source line it belongs to, when known</summary>
	public class SourceLocation
	{
		public ulong Address;
		public string File;
		public int Line;
	}

	public class SourceLine
	{
		public string fileName;
		public int line;
	}

	/// <summary>One disassembled instruction</summary>
	public class Instruction
	{
		public ulong m_address;
		public string m_function;
		public int offset;
		/// <summary>The mnemonic and its operands, split; raw_opcode is the whole text</summary>
		public string opcode, parameters, raw_opcode;
		/// <summary>The machine code, when gdb gave it</summary>
		public byte[] bytes;
	}

	public class ModuleSymbols
	{
		/// <summary>The source lines of the instructions of one function</summary>
		public class LineMap
		{
			public readonly Dictionary<ulong, SourceLine[]> LinesByAddress = new Dictionary<ulong, SourceLine[]>();
		}
	}

	/// <summary>The target's pointer size, asked of gdb once the program is loaded</summary>
	public Status GetStatus()
	{
		if (m_status == null)
		{
			var status = new Status();
			string size = EvaluateExpression("sizeof(void*)", -1, -1, true);
			int value;
			if (int.TryParse(size, out value) && value > 0)
				status.AddressSize = value;
			else
				return status;
			m_status = status;
		}
		return m_status;
	}

	/// <summary>Evaluates an expression in a thread and frame (-1: the current ones); null on an error</summary>
	public string EvaluateExpression(string expression, int threadId, int frame, bool silent)
	{
		string command = "-data-evaluate-expression";
		if (threadId >= 0)
			command += " --thread " + threadId;
		if (frame >= 0)
			command += " --frame " + frame;
		var result = ExecuteMI(command + " " + Quote(expression), context: MainCommands.EvaluateExpressionCookie);
		if (result == null || result.Class != "done")
			return null;
		return result.Results.GetString("value");
	}

	/// <summary>Moves the current thread's next instruction to address (the debugger's "set next statement")</summary>
	public bool SetProgramCounter(ulong address)
	{
		var result = ExecuteMI("-interpreter-exec console \"set var $pc = 0x" + address.ToString("x") + "\"");
		return result != null && result.Class == "done";
	}

	/// <summary>
	/// Reads count bytes. Returns null when they cannot all be read; status is 0 on success, else the
	/// number of bytes that could not be read.
	/// </summary>
	public byte[] ReadMemory(ulong address, int count, out uint status)
	{
		status = (uint)Math.Max(count, 1);
		if (count <= 0)
		{
			status = 0;
			return new byte[0];
		}
		var result = ExecuteMI("-data-read-memory-bytes 0x" + address.ToString("x") + " " + count);
		if (result == null || result.Class != "done")
			return null;

		var data = new byte[count];
		int filled = 0;
		foreach (var block in result.Results["memory"]?.Values ?? new MIValue[0])
		{
			ulong begin = ParseNumber(block.GetString("begin"));
			string contents = block.GetString("contents") ?? "";
			for (int i = 0; i + 1 < contents.Length; i += 2)
			{
				ulong at = begin + (ulong)(i / 2) - address;
				if (at < (ulong)count)
				{
					data[at] = byte.Parse(contents.Substring(i, 2), NumberStyles.HexNumber);
					filled++;
				}
			}
		}
		if (filled < count)
		{
			status = (uint)(count - filled);
			return null;
		}
		status = 0;
		return data;
	}

	public bool WriteMemoryBytes(ulong address, byte[] data, int count)
	{
		var hex = new StringBuilder();
		for (int i = 0; i < count && i < data.Length; i++)
			hex.Append(data[i].ToString("x2"));
		var result = ExecuteMI("-data-write-memory-bytes 0x" + address.ToString("x") + " " + hex);
		return result != null && result.Class == "done";
	}

	/// <summary>Set, the engine disassembles nothing (the GDB Session window's setting for targets where it is slow)</summary>
	public bool DisableDisassembly;

	/// <summary>Disassembles length bytes from address</summary>
	public Instruction[] DisassembleMemory(ulong address, int length)
	{
		return SourceCache.DisassembleRange(address, address + (ulong)Math.Max(length, 1));
	}

	/// <summary>Disassembly and source lines of code, with the instructions read so far (for stepping backwards)</summary>
	public DisassemblyCache SourceCache => m_sourceCache ?? (m_sourceCache = new DisassemblyCache(this));

	public class DisassemblyCache
	{
		readonly EngineCore m_engine;
		readonly SortedList<ulong, Instruction> m_known = new SortedList<ulong, Instruction>();

		internal DisassemblyCache(EngineCore engine)
		{
			m_engine = engine;
		}

		/// <summary>The instructions in [start, end)</summary>
		public Instruction[] DisassembleRange(ulong start, ulong end)
		{
			if (m_engine.DisableDisassembly)
				return null;
			var result = m_engine.ExecuteMI(string.Format("-data-disassemble -s 0x{0:x} -e 0x{1:x} -- 2", start, end));
			if (result == null || result.Class != "done")
				return null;
			var list = new List<Instruction>();
			foreach (var insn in result.Results["asm_insns"]?.Values ?? new MIValue[0])
			{
				var instruction = new Instruction
				{
					m_address = ParseNumber(insn.GetString("address")),
					m_function = insn.GetString("func-name"),
					offset = insn.GetInt("offset"),
					raw_opcode = insn.GetString("inst") ?? "",
				};
				string text = instruction.raw_opcode.Trim();
				int space = text.IndexOfAny(new[] { ' ', '\t' });
				instruction.opcode = space < 0 ? text : text.Substring(0, space);
				instruction.parameters = space < 0 ? "" : text.Substring(space).Trim();
				string opcodes = insn.GetString("opcodes");
				if (!string.IsNullOrEmpty(opcodes))
				{
					var bytes = new List<byte>();
					foreach (var part in opcodes.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
						bytes.Add(byte.Parse(part, NumberStyles.HexNumber));
					instruction.bytes = bytes.ToArray();
				}
				list.Add(instruction);
			}
			lock (m_known)
				foreach (var instruction in list)
					m_known[instruction.m_address] = instruction;
			return list.ToArray();
		}

		/// <summary>Up to count instructions from address; x86 instructions are at most 15 bytes long</summary>
		public Instruction[] Disassemble(ulong address, int count)
		{
			var all = DisassembleRange(address, address + (ulong)(Math.Max(count, 1) * 15));
			if (all == null || all.Length <= count)
				return all;
			var result = new Instruction[count];
			Array.Copy(all, result, count);
			return result;
		}

		/// <summary>The source lines of the instructions of a function between start and end</summary>
		public ModuleSymbols.LineMap GetLineMap(string function, ulong start, ulong end)
		{
			var result = m_engine.ExecuteMI(string.Format("-data-disassemble -s 0x{0:x} -e 0x{1:x} -- 1", start, end));
			if (result == null || result.Class != "done")
				return null;
			var map = new ModuleSymbols.LineMap();
			foreach (var line in result.Results["asm_insns"]?.Values ?? new MIValue[0])
			{
				var sourceLine = new SourceLine { fileName = line.GetString("fullname") ?? line.GetString("file"), line = line.GetInt("line") };
				foreach (var insn in line["line_asm_insn"]?.Values ?? new MIValue[0])
				{
					ulong address = ParseNumber(insn.GetString("address"));
					SourceLine[] existing;
					map.LinesByAddress[address] = map.LinesByAddress.TryGetValue(address, out existing) ? Append(existing, sourceLine) : new[] { sourceLine };
				}
			}
			return map;
		}

		static SourceLine[] Append(SourceLine[] lines, SourceLine line)
		{
			var result = new SourceLine[lines.Length + 1];
			lines.CopyTo(result, 0);
			result[lines.Length] = line;
			return result;
		}

		/// <summary>
		/// Moves address back over instructions read before, as far as they are known without gaps;
		/// count (negative) gets what is left. True when nothing is left.
		/// </summary>
		public bool TryStepBack(ref ulong address, ref long count)
		{
			lock (m_known)
			{
				int index = m_known.IndexOfKey(address);
				while (index > 0 && count < 0)
				{
					var previous = m_known.Values[index - 1];
					if (previous.bytes == null || previous.m_address + (ulong)previous.bytes.Length != address)
						break;
					address = previous.m_address;
					index--;
					count++;
				}
			}
			return count == 0;
		}
	}
}
