namespace LanlaLix.Logic
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// Names of functions that the profiler's own components define or call, which it cannot instrument.
	/// </summary>
	public static class ReservedSymbolNames
	{
		/// <summary>
		/// GCC's function-instrumentation hooks (-finstrument-functions): the instrumenting profiler supplies them.
		/// </summary>
		static readonly string[] s_ProfilerHooks = { "__cyg_profile_func_enter", "__cyg_profile_func_exit" };

		public static bool IsRegularFunctionName(string name, IEnumerable<string> otherReservedNames)
		{
			if (Array.IndexOf(s_ProfilerHooks, name) >= 0)
				return false;
			return otherReservedNames == null || !otherReservedNames.Contains(name);
		}
	}
}
