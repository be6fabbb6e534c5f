using System.Collections;
using System.Collections.Generic;

namespace ObraVikExtensibility
{
	/// <summary>
	/// Stores parameters affecting the tool selected for debugging.
	/// </summary>
	public enum DebugTool
	{
		/// <summary>
		/// The standard GDB command that needs to be run.
		/// </summary>
		GDB,

		/// <summary>
		/// gdbserver.exe.
		/// </summary>
		GDBServer,
	}

	/// <summary>
	/// Provides an interface for selection of virtual threads on a custom target.
	/// </summary>
	/// <example>
	/// Simple virtual thread provider emulating the standard Remote SSH connection in ObraVik.	
	/// <code>
	/// public class ObraVikExampleVirtualThreads : IVirtualThreadProvider
	/// {
	/// 	class VirtualLocal : IVirtualThread
	/// 	{
	/// 		public string Name { get { return "Local"; } }
	/// 		public int UniqueID { get { return 0; } }
	/// 		public bool IsCurrentlyExecuting { get { return true; } }
	/// 		public IEnumerable<KeyValuePair<string, ulong>> GetSavedRegisters() { return new KeyValuePair<string, ulong>[0]; }
	/// 	}
	/// 
	/// 	public IVirtualThread[] GetVirtualThreads(IGlobalExpressionEvaluator expressionEvaluator)
	/// 	{
	/// 		return new IVirtualThread[] { new VirtualLocal() };
	/// 	}
	/// }
	/// </code>
	/// </example>
	public interface IVirtualThreadProvider
	{
		/// <summary>
		/// Returns the virtual threads currently present on the target.
		/// </summary>
		IVirtualThread[] GetVirtualThreads(IGlobalExpressionEvaluator expressionEvaluator);
	}

	/// <summary>
	/// Represents a virtual thread on a target.
	/// </summary>
	/// <example>
	/// Simple virtual thread provider emulating the standard Remote SSH connection in ObraVik.	
	/// <code>
	/// public class ObraVikExampleVirtualThread : IVirtualThreadProvider
	/// {
	/// 	class VirtualLocal : IVirtualThread
	/// 	{
	/// 		public string Name { get { return "Local"; } }
	/// 		public int UniqueID { get { return 0; } }
	/// 		public bool IsCurrentlyExecuting { get { return true; } }
	/// 		public IEnumerable<KeyValuePair<string, ulong>> GetSavedRegisters() { return new KeyValuePair<string, ulong>[0]; }
	/// 	}
	/// 
	/// 	public IVirtualThread[] GetVirtualThreads(IGlobalExpressionEvaluator expressionEvaluator)
	/// 	{
	/// 		return new IVirtualThread[] { new VirtualLocal() };
	/// 	}
	/// }
	/// </code>	
	///</example>
	public interface IVirtualThread
	{
		/// <summary>
		/// A display name for the virtual thread.
		/// </summary>
		string Name { get; }

		/// <summary>
		/// A unique ID of the virtual thread.
		/// </summary>
		int UniqueID { get; }

		/// <summary>
		/// Identifies whether this thread is reported as executing by the remote system.
		/// </summary>
		bool IsCurrentlyExecuting { get; }

		/// <summary>
		/// Returns a list of KeyValuePair(RegisterName, RegisterValue) pairs for each saved register record from the suspended context of the thread.
		/// This is useful for integration with systems that locate the current thread via a thread-local storage or other mechanism.
		/// This method will only be called when GetActiveVirtualThreadId() is not implemented (see IVirtualThreadProvider2).
		/// </summary>
		IEnumerable<KeyValuePair<string, ulong>> GetSavedRegisters();
	}

	/// <summary>
	/// An improved interface for selection of virtual threads on a custom target.
	/// </summary>
	public interface IVirtualThreadProvider2 : IVirtualThreadProvider
	{
		/// <summary>
		/// Locates the virtual thread marked by the target plugin as active.
		/// If this function is not implemented, the default ObraVik approach will be used (based on Priority/GetSavedRegisters).
		/// </summary>
		int? GetActiveVirtualThreadId(IGlobalExpressionEvaluator evaluator);

		/// <summary>
		/// Returns the contents of the toolbar shown in the virtual thread dialog in Visual Studio.
		/// </summary>
		IEnumerable CreateToolbarContents();

		/// <summary>
		/// Loads the configuration of the virtual thread selector for the current target.
		/// The configuration is stored in the project file and can be restored independently
		/// of the current state of the selector object.
		/// </summary>
		void SetConfiguration(Dictionary<string, string> savedConfiguration);

		/// <summary>
		/// Returns the new configuration of the virtual thread selector.
		/// Will only be called when the configuration has changed, but the accuracy
		/// of this notification is not guaranteed (false positives are possible).
		/// </summary>
		Dictionary<string, string> GetConfigurationIfChanged();
	}

	/// <summary>
	/// An extended interface providing additional information about virtual threads.
	/// </summary>
	public interface IVirtualThread2 : IVirtualThread
	{
		/// <summary>
		/// Priority of this thread (usually a number, but can be 'idle' or something custom).
		/// The default active thread selection is based on this property, unless ActiveVirtualThreadID
		/// was specified by the target.
		/// </summary>
		string Priority { get; }
	}
}
