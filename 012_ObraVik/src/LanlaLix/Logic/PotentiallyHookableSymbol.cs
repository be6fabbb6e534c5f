/*
 * Loads the function symbols of an ELF file and decides for each whether it can be hooked. Symbols
 * are first ruled out by entry point, reserved name or even address. Any symbol still unclassified
 * becomes hookable once a REL or RELA entry refers to it. The sorted list then takes its default
 * selection from the include and exclude lists.
 */
namespace LanlaLix.Logic
{
	using System.Linq;
	using System.Collections.Generic;


	public enum HookabilityStatus
	{
		Hookable,
		UnhookableEntryPoint,       //We cannot hook entry point stored in the ELF header
		UnhookableNoRelocations,    //If there are no relocations for this symbol, chances are that the compiler has inlined it and the instance can be discarded
		UnhookableReservedName,		//These names are used by other profiler components and therefore should not be supported
		UnhookableNonThumb,			//Address without the odd bit is the function entry point
	};

	public class PotentiallyHookableSymbol
	{
		public string Name { get; set; }
		public ulong Address { get; set; }
		public HookabilityStatus Hookability { get; set; }
		public bool Selected { get; set; }	//For instrumentation mode
		public string UserFriendlyName { get; set; }

		/// <summary>
		/// Short reason text for display. Hookable and UnhookableNonThumb fall to the default and
		/// give an empty string.
		/// </summary>
		public string HookabilityString
		{
			get
			{
				switch (Hookability)
				{
					case HookabilityStatus.UnhookableEntryPoint:
						return "entry point";
					case HookabilityStatus.UnhookableReservedName:
						return "profiler infrastructure";
					case HookabilityStatus.UnhookableNoRelocations:
						return "no relocations found";
					default:
						return "";
				}
			}
		}

		public static List<PotentiallyHookableSymbol> LoadHookableSymbols(string elfFilePath, IEnumerable<string> explicitlyIncluded, IEnumerable<string> explicitlyExcluded)
		{
			DemanglingHelper demangler = DemanglingHelper.TryGet();

			ElfImage elf = new ElfImage(elfFilePath);

			Dictionary<int, PotentiallyHookableSymbol> result = new Dictionary<int, PotentiallyHookableSymbol>();

			// Only symbols of type Function are kept. They are keyed by sym.Value so the
			// relocation pass can find them by each entry's SymbolIndex, and a later symbol with
			// the same key replaces an earlier one.
			foreach (var sym in elf.EnumerateSymbols(ElfSymbols.SymbolCategory.Functions, false))
			{
				HookabilityStatus h = HookabilityStatus.UnhookableNoRelocations;
				if (sym.Type == ElfDefinitions.SymbolType.Function)
				{
					// Checks run in order: entry point, then reserved name, then even address. For
					// example, 0x08000100 becomes UnhookableNonThumb, while an ordinary symbol at
					// 0x08000101 stays UnhookableNoRelocations until a relocation is seen.
					if (sym.Address == elf.Header.EntryPoint)
						h = HookabilityStatus.UnhookableEntryPoint;
					else if (!ReservedSymbolNames.IsRegularFunctionName(sym.Name, null))
						h = HookabilityStatus.UnhookableReservedName;
					else if ((sym.Address & 1) == 0)
						h = HookabilityStatus.UnhookableNonThumb;

					var newDesc = new PotentiallyHookableSymbol() { Name = sym.Name, Address = sym.Address, Hookability = h };
					if (string.IsNullOrEmpty(newDesc.Name))
						newDesc.UserFriendlyName = "??";
					else newDesc.UserFriendlyName = demangler?.DemangleOrDefault(newDesc.Name) ?? newDesc.Name;

					result[sym.Value] = newDesc;
				}
			}

			foreach (var sh in elf.SectionHeaders)
				if (sh.Header.Type == 9 || sh.Header.Type == 4)    //REL or RELA section
				{
					foreach (var r in elf.EnumerateRelaSectionEntries(sh.Content, 0, sh.Content.Length))
					{
						PotentiallyHookableSymbol sym;
						if (result.TryGetValue(r.SymbolIndex, out sym))
							if (sym.Hookability == HookabilityStatus.UnhookableNoRelocations)
								sym.Hookability = HookabilityStatus.Hookable;
					}
				}

			List<PotentiallyHookableSymbol> resultList = result.Values.ToList();
			resultList.Sort((a, b) => { return a.UserFriendlyName.CompareTo(b.UserFriendlyName); });

			// Exclusions are stored before inclusions, so a name on both lists ends up true and is
			// selected.
			Dictionary<string, bool> explicitlyIncludedOrExcluded = new Dictionary<string, bool>();
			if (explicitlyExcluded != null)
				foreach (var s in explicitlyExcluded)
					explicitlyIncludedOrExcluded[s] = false;

			if (explicitlyIncluded != null)
				foreach (var s in explicitlyIncluded)
					explicitlyIncludedOrExcluded[s] = true;

			// The lookup uses the raw name, not the demangled one. Unlisted hookable symbols
			// default to selected, and non-hookable ones keep Selected false.
			foreach (var s in resultList)
			{
				if (s.Hookability == HookabilityStatus.Hookable)
				{
					bool v;
					if (!explicitlyIncludedOrExcluded.TryGetValue(s.Name, out v))
						v = true;
					s.Selected = v;
				}
			}

			return resultList;
		}
	}
}
