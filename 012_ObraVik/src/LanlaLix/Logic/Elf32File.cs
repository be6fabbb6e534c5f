namespace LanlaLix.Logic
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// An ELF image opened for the dynamic analysis, with what it tells of the target it was built for.
	/// </summary>
	public class ElfFileBase : ElfImage, IDisposable
	{
		/// <summary>The target of the image, as the RTOS profiles are matched against it</summary>
		public struct TargetSettings
		{
			/// <summary>The ELF machine ID (e_machine: 40 for ARM)</summary>
			public int MachineID;
			public uint Flags;
		}

		public class ExtendedData
		{
			public TargetSettings ArmSettings;
		}

		public readonly ExtendedData LSLExtData;

		public ElfFileBase(string path)
			: base(path)
		{
			LSLExtData = new ExtendedData { ArmSettings = new TargetSettings { MachineID = Header.Machine, Flags = Header.Flags } };
		}

		/// <summary>The image is read into memory as it is opened: nothing stays open</summary>
		public void Dispose()
		{
		}
	}

	/// <summary>
	/// The ELF program of an embedded project (32-bit ARM images, though any ELF file is read).
	/// </summary>
	public class Elf32File : ElfFileBase
	{
		public enum RelocationSearchOption
		{
			/// <summary>Every relocation record of the image: data references and calls alike</summary>
			IncludeActualRelocsAndCalls,
		}

		public struct RelatedSymbol
		{
			public string RawName;
			public ulong Address;
			public bool IsDefined;
			/// <summary>How many relocation records name the symbol</summary>
			public int ReferenceCount;
		}

		public Elf32File(string path)
			: base(path)
		{
		}

		/// <summary>
		/// The symbols of the static symbol table that relocation records refer to (the program keeps them when
		/// it is linked with --emit-relocs), defined ones, undefined ones or both.
		/// </summary>
		public IEnumerable<RelatedSymbol> GetRelocationRelatedSymbols(RelocationSearchOption option, bool includeDefined, bool includeUndefined)
		{
			var symbols = EnumerateSymbols(ElfSymbols.SymbolCategory.All, false).ToArray();
			var counts = new Dictionary<int, int>();
			foreach (var sh in SectionHeaders)
				if (sh.Header.Type == ElfDefinitions.SHT_REL || sh.Header.Type == ElfDefinitions.SHT_RELA)
					if (sh.Header.Link < SectionHeaders.Length && SectionHeaders[sh.Header.Link].Header.Type == ElfDefinitions.SHT_SYMTAB)
						foreach (var r in EnumerateRelaSectionEntries(sh.Content, 0, sh.Content.Length))
						{
							counts.TryGetValue(r.SymbolIndex, out int count);
							counts[r.SymbolIndex] = count + 1;
						}

			foreach (var pair in counts)
			{
				if (pair.Key <= 0 || pair.Key >= symbols.Length)
					continue;
				var sym = symbols[pair.Key];
				if (string.IsNullOrEmpty(sym.Name) || sym.Type == ElfDefinitions.SymbolType.Section)
					continue;
				bool defined = sym.SectionIndex != ElfDefinitions.SHN_UNDEF;
				if (defined ? includeDefined : includeUndefined)
					yield return new RelatedSymbol { RawName = sym.Name, Address = sym.Address, IsDefined = defined, ReferenceCount = pair.Value };
			}
		}
	}
}
