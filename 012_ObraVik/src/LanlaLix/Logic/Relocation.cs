namespace LanlaLix.Logic
{
	/// <summary>
	/// Redirection of an ELF image's references from one symbol to another: how the RTOS profiles'
	/// analysis hooks (ELFHook) put the profiler's functions in place of the RTOS's.
	/// </summary>
	public class Relocation
	{
		public class Rule
		{
			public string SourceSymbol;
			public string DestinationSymbol;
			/// <summary>Shown when the image has no SourceSymbol to redirect</summary>
			public string FailureHint;
		}
	}
}
