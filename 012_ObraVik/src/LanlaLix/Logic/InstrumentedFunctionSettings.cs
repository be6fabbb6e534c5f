/*
 * Instrumentation settings: function lists to include or exclude, a selected-only switch, and
 * explicit memory end addresses.
 */
namespace LanlaLix.Logic
{
	public class InstrumentedFunctionSettings
	{
		public string[] IncludedFunctions;
		public string[] ExcludedFunctions;
		public bool InstrumentSelectedFunctionsOnly { get; set; }
		public ulong ExplicitEndOfFLASH { get; set; }
		public ulong ExplicitEndOfRAM { get; set; }
	};
}
