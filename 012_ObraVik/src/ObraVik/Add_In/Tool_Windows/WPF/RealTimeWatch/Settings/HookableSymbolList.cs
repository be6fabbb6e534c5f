/*
 * A list of candidate symbols that also carries the explicit FLASH/RAM end addresses and the
 * selected-only flag, so one page property holds all instrumented-function input.
 */
using LanlaLix.Logic;
using System.Collections.Generic;

namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch.Settings
{
	public class HookableSymbolList : List<PotentiallyHookableSymbol>
	{
		public ulong ExplicitEndOfFLASH { get; set; }
		public ulong ExplicitEndOfRAM { get; set; }
		public bool InstrumentSelectedFunctionsOnly { get; set; }

		public HookableSymbolList(List<PotentiallyHookableSymbol> list) : base(list)
		{ }
	}
}
