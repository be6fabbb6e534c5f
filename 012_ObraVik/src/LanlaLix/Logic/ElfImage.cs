/*
 * Reads an entire ELF file into memory and decodes its header, section headers, section contents
 * and symbol tables, honouring the file's word size and byte order. The ElfImage constructor first
 * fills SectionHeaders with each section's bytes, then names the sections from the names section,
 * and only then builds ElfSymbols for the first static and the first dynamic symbol table. That
 * order matters because a symbol table reads its linked string section, and the Functions filter
 * reads section flags. Relocation entries are not stored; they are decoded lazily from a section's
 * bytes when they are enumerated.
 */
namespace LanlaLix.Logic
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Text;

	/// <summary>
	/// The ELF constants that the reader and its callers use.
	/// </summary>
	public static class ElfDefinitions
	{
		public enum SymbolType : byte
		{
			NoType = 0,
			Object = 1,
			Function = 2,
			Section = 3,
			File = 4,
		}

		/// <summary>
		/// These are the ELF section type numbers for the symbol table, relocations with addend, no
		/// file content, relocations without addend and the dynamic symbol table.
		/// </summary>
		public const uint SHT_SYMTAB = 2, SHT_RELA = 4, SHT_NOBITS = 8, SHT_REL = 9, SHT_DYNSYM = 11;
		public const ulong SHF_EXECINSTR = 4;
		/// <summary>
		/// Section index 0 marks an undefined symbol; indices from 0xff00 up are reserved special
		/// values, not real sections.
		/// </summary>
		public const ushort SHN_UNDEF = 0, SHN_LORESERVE = 0xff00;
	}

	/// <summary>
	/// A symbol table of an ELF image (.symtab or .dynsym), in table order.
	/// </summary>
	public class ElfSymbols
	{
		public enum SymbolCategory
		{
			All,
			/// <summary>Symbols defined in an executable section (functions, and the labels inside code)</summary>
			Functions,
		}

		public struct Symbol
		{
			public string Name;
			public ulong Address;
			public ulong Size;
			public ElfDefinitions.SymbolType Type;
			public ushort SectionIndex;
			/// <summary>The symbol's number in its table: relocation entries refer to it by that number</summary>
			public int Value;
		}

		public readonly Symbol[] Symbols;
		readonly ElfImage _Image;

		/// <summary>
		/// Entries are 16 bytes in 32-bit files and 24 in 64-bit ones, and their fields are ordered
		/// differently. A 32-bit entry runs name, value, size, info, other, index, while a 64-bit
		/// one runs name, info, other, index, value, size. Trailing bytes too few for a whole entry
		/// are dropped by the integer division.
		/// </summary>
		internal ElfSymbols(ElfImage image, ElfImage.Section table)
		{
			_Image = image;
			// The string table is the section that the table's Link field names.
			byte[] names = image.SectionHeaders[table.Header.Link].Content;
			int entrySize = image.Header.Is64Bit ? 24 : 16;
			Symbols = new Symbol[table.Content.Length / entrySize];
			for (int i = 0; i < Symbols.Length; i++)
			{
				int p = i * entrySize;
				Symbol sym = new Symbol { Value = i };
				sym.Name = ElfImage.ReadString(names, (int)image.ReadUInt32(table.Content, p));
				byte info;
				if (image.Header.Is64Bit)
				{
					info = table.Content[p + 4];
					sym.SectionIndex = image.ReadUInt16(table.Content, p + 6);
					sym.Address = image.ReadUInt64(table.Content, p + 8);
					sym.Size = image.ReadUInt64(table.Content, p + 16);
				}
				else
				{
					sym.Address = image.ReadUInt32(table.Content, p + 4);
					sym.Size = image.ReadUInt32(table.Content, p + 8);
					info = table.Content[p + 12];
					sym.SectionIndex = image.ReadUInt16(table.Content, p + 14);
				}
				// The type is the low 4 bits of the info byte; the upper bits are the binding. For
				// example, 0x12 gives binding 1 with type 2, Function.
				sym.Type = (ElfDefinitions.SymbolType)(info & 0x0f);
				Symbols[i] = sym;
			}
		}

		public IEnumerable<Symbol> Enumerate(SymbolCategory category)
		{
			foreach (var sym in Symbols)
			{
				if (category == SymbolCategory.Functions)
				{
					// For Functions, a symbol is skipped when it is undefined, has a reserved
					// index, or has an index beyond the section table.
					if (sym.SectionIndex == ElfDefinitions.SHN_UNDEF || sym.SectionIndex >= ElfDefinitions.SHN_LORESERVE || sym.SectionIndex >= _Image.SectionHeaders.Length)
						continue;
					// The symbol's section must be executable, which is what separates code labels
					// from data.
					if ((_Image.SectionHeaders[sym.SectionIndex].Header.Flags & ElfDefinitions.SHF_EXECINSTR) == 0)
						continue;
					if (sym.Type == ElfDefinitions.SymbolType.Section || sym.Type == ElfDefinitions.SymbolType.File)
						continue;
				}
				yield return sym;
			}
		}
	}

	/// <summary>
	/// An ELF file (32 or 64 bit, either byte order) read into memory: its header, sections and symbol tables.
	/// </summary>
	public class ElfImage
	{
		public struct FileHeader
		{
			public bool Is64Bit;
			public bool BigEndian;
			public ushort Type;
			public ushort Machine;
			public ulong EntryPoint;
			/// <summary>The processor-specific flags (for ARM: the EABI version and the floating-point ABI)</summary>
			public uint Flags;
		}

		public struct SectionHeader
		{
			public uint Type;
			public ulong Flags;
			public ulong Address;
			public ulong Offset;
			public ulong Size;
			public uint Link;
			public uint Info;
			public ulong EntrySize;
		}

		public class Section
		{
			public string Name;
			public SectionHeader Header;
			/// <summary>The section's bytes in the file (empty for sections that take no file space, such as .bss)</summary>
			public byte[] Content;
		}

		public struct RelocationEntry
		{
			public ulong Offset;
			public int SymbolIndex;
			public uint Type;
			public long Addend;
		}

		public readonly FileHeader Header;
		public readonly Section[] SectionHeaders;
		readonly ElfSymbols _Symbols, _DynamicSymbols;

		public ElfImage(string path)
		{
			byte[] data = File.ReadAllBytes(path);
			// 52 bytes is the size of a 32-bit ELF header, and the first four bytes must be 0x7f
			// followed by "ELF".
			if (data.Length < 52 || data[0] != 0x7f || data[1] != 'E' || data[2] != 'L' || data[3] != 'F')
				throw new Exception(path + " is not an ELF file");
			// Byte 4 equal to 2 means 64-bit and byte 5 equal to 2 means big-endian; any other
			// value is read as 32-bit or little-endian.
			Header.Is64Bit = data[4] == 2;
			Header.BigEndian = data[5] == 2;
			Header.Type = ReadUInt16(data, 16);
			Header.Machine = ReadUInt16(data, 18);

			ulong sectionTable;
			int sectionEntrySize, sectionCount, namesIndex;
			// The header fields sit at different offsets in the two classes, because the 64-bit
			// address fields are twice as wide.
			if (Header.Is64Bit)
			{
				Header.EntryPoint = ReadUInt64(data, 24);
				sectionTable = ReadUInt64(data, 40);
				Header.Flags = ReadUInt32(data, 48);
				sectionEntrySize = ReadUInt16(data, 58);
				sectionCount = ReadUInt16(data, 60);
				namesIndex = ReadUInt16(data, 62);
			}
			else
			{
				Header.EntryPoint = ReadUInt32(data, 24);
				sectionTable = ReadUInt32(data, 32);
				Header.Flags = ReadUInt32(data, 36);
				sectionEntrySize = ReadUInt16(data, 46);
				sectionCount = ReadUInt16(data, 48);
				namesIndex = ReadUInt16(data, 50);
			}

			// A section table offset of 0 means the file has no section table, so no sections are
			// read whatever the count says.
			SectionHeaders = new Section[sectionTable == 0 ? 0 : sectionCount];
			uint[] nameOffsets = new uint[SectionHeaders.Length];
			for (int i = 0; i < SectionHeaders.Length; i++)
			{
				// checked makes an offset that overflows int throw OverflowException instead of
				// wrapping.
				int p = checked((int)sectionTable + i * sectionEntrySize);
				SectionHeader h = new SectionHeader();
				nameOffsets[i] = ReadUInt32(data, p);
				h.Type = ReadUInt32(data, p + 4);
				if (Header.Is64Bit)
				{
					h.Flags = ReadUInt64(data, p + 8);
					h.Address = ReadUInt64(data, p + 16);
					h.Offset = ReadUInt64(data, p + 24);
					h.Size = ReadUInt64(data, p + 32);
					h.Link = ReadUInt32(data, p + 40);
					h.Info = ReadUInt32(data, p + 44);
					h.EntrySize = ReadUInt64(data, p + 56);
				}
				else
				{
					h.Flags = ReadUInt32(data, p + 8);
					h.Address = ReadUInt32(data, p + 12);
					h.Offset = ReadUInt32(data, p + 16);
					h.Size = ReadUInt32(data, p + 20);
					h.Link = ReadUInt32(data, p + 24);
					h.Info = ReadUInt32(data, p + 28);
					h.EntrySize = ReadUInt32(data, p + 36);
				}

				// NOBITS sections such as .bss get empty content. A section that reaches past the
				// end of the file makes Array.Copy throw.
				byte[] content = new byte[h.Type == ElfDefinitions.SHT_NOBITS ? 0 : (int)h.Size];
				Array.Copy(data, checked((int)h.Offset), content, 0, content.Length);
				SectionHeaders[i] = new Section { Header = h, Content = content };
			}

			// Names are resolved in a second pass because the names section may come after the
			// sections it names. If the names index is out of range, every Name stays null.
			for (int i = 0; i < SectionHeaders.Length; i++)
				if (namesIndex < SectionHeaders.Length)
					SectionHeaders[i].Name = ReadString(SectionHeaders[namesIndex].Content, (int)nameOffsets[i]);

			foreach (var sec in SectionHeaders)
			{
				// Only the first table of each kind is kept.
				if (sec.Header.Type == ElfDefinitions.SHT_SYMTAB && _Symbols == null)
					_Symbols = new ElfSymbols(this, sec);
				else if (sec.Header.Type == ElfDefinitions.SHT_DYNSYM && _DynamicSymbols == null)
					_DynamicSymbols = new ElfSymbols(this, sec);
			}
		}

		/// <summary>
		/// The symbols of the static table (.symtab), or of the dynamic one (.dynsym). A stripped image has
		/// no static table and gives none.
		/// </summary>
		public IEnumerable<ElfSymbols.Symbol> EnumerateSymbols(ElfSymbols.SymbolCategory category, bool dynamicTable)
		{
			ElfSymbols table = dynamicTable ? _DynamicSymbols : _Symbols;
			return table?.Enumerate(category) ?? Enumerable.Empty<ElfSymbols.Symbol>();
		}

		/// <summary>
		/// The entries of a relocation section's content. A SHT_REL section's entries have no addend; the
		/// content of any other section is read as SHT_RELA entries.
		/// </summary>
		public IEnumerable<RelocationEntry> EnumerateRelaSectionEntries(byte[] content, int offset, int size)
		{
			// The section type is found by matching the content array by reference. Content that
			// belongs to no section gives null, which is not SHT_REL, so it is read with addends.
			bool withAddend = SectionHeaders.FirstOrDefault(s => s.Content == content)?.Header.Type != ElfDefinitions.SHT_REL;
			int wordSize = Header.Is64Bit ? 8 : 4;
			int entrySize = wordSize * (withAddend ? 3 : 2);
			// The loop stops when a whole entry no longer fits, so a partial entry at the end is
			// ignored.
			for (int p = offset; p + entrySize <= offset + size; p += entrySize)
			{
				RelocationEntry entry = new RelocationEntry();
				if (Header.Is64Bit)
				{
					entry.Offset = ReadUInt64(content, p);
					ulong info = ReadUInt64(content, p + 8);
					// In 64-bit entries the symbol index is the high 32 bits of the info word and
					// the type is the low 32.
					entry.SymbolIndex = (int)(info >> 32);
					entry.Type = (uint)info;
					if (withAddend)
						entry.Addend = (long)ReadUInt64(content, p + 16);
				}
				else
				{
					entry.Offset = ReadUInt32(content, p);
					uint info = ReadUInt32(content, p + 4);
					// In 32-bit entries the symbol index is the upper 24 bits and the type is the
					// low 8 bits. For example, info 0x502 gives symbol 5 with type 2.
					entry.SymbolIndex = (int)(info >> 8);
					entry.Type = info & 0xff;
					if (withAddend)
						entry.Addend = (int)ReadUInt32(content, p + 8);
				}
				yield return entry;
			}
		}

		internal ushort ReadUInt16(byte[] data, int offset)
		{
			return (ushort)ReadValue(data, offset, 2);
		}

		internal uint ReadUInt32(byte[] data, int offset)
		{
			return (uint)ReadValue(data, offset, 4);
		}

		internal ulong ReadUInt64(byte[] data, int offset)
		{
			return ReadValue(data, offset, 8);
		}

		/// <summary>
		/// The bytes are assembled in the file's order. The bytes 34 12 give 0x1234 when
		/// little-endian and 0x3412 when big-endian.
		/// </summary>
		ulong ReadValue(byte[] data, int offset, int size)
		{
			ulong value = 0;
			for (int i = 0; i < size; i++)
			{
				int shift = Header.BigEndian ? (size - 1 - i) * 8 : i * 8;
				value |= (ulong)data[offset + i] << shift;
			}
			return value;
		}

		internal static string ReadString(byte[] table, int offset)
		{
			// A null table, or an offset at or past its end, gives "". A string with no
			// terminating 0 runs to the end of the table.
			if (table == null || offset >= table.Length)
				return "";
			int end = Array.IndexOf(table, (byte)0, offset);
			if (end < 0)
				end = table.Length;
			return Encoding.UTF8.GetString(table, offset, end - offset);
		}
	}
}
