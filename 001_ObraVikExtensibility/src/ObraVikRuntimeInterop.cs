using System;

namespace ObraVikExtensibility
{
	/// <summary>
	/// Enumerates the types of parsed high-level events emitted by high-level engines.
	/// </summary>
	public enum ParsedHighLevelEventType
	{		
		/// <summary>
		/// Not a valid event.
		/// </summary>
		None,

		/// <summary>
		/// Indicates that the debugger supports entering this event and wants to break at it. 
		/// ObraVik will pretend as if the event processed in a valid manner and return control to the user.
		/// </summary>
		Stop,

		/// <summary>
		/// A C++ exception handled within the CRT of the library debugged by this engine.
		/// </summary>
		HandledException,

		/// <summary>
		/// The program's main() function was reached.
		/// </summary>
		EntryPoint,
	}

	/// <summary>
	/// Stores information about a high-level breakpoint event.
	/// </summary>
	public struct ParsedHighLevelEvent
	{
		/// <summary>
		/// A value of None marks the event as not valid, which is also what a default-constructed
		/// struct contains.
		/// </summary>
		public ParsedHighLevelEventType Type;
	}
}
