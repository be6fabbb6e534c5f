using System;
using System.Collections;
using System.Collections.Generic;

namespace ObraVikExtensibility
{
	/// <summary>
	/// Stores the result of a GDB command.
	/// </summary>
	public struct GDBCommandResult
	{
		/// <summary>
		/// The main result line of the GDB command.
		/// </summary>
		public string MainStatus;
		/// <summary>
		/// Any further lines GDB printed for the command.
		/// </summary>
		public List<string> AdditionalOutput;
	}

	/// <summary>
	/// Represents a fully prepared GDB session that supports the standard GDB commands.
	/// </summary>
	public interface IGDBSession
	{
		/// <summary>
		/// Executes the specified GDB command and places the output in a Visual Studio output window.
		/// Prior error messages are cleared from the output window.
		/// </summary>
		GDBCommandResult ExecuteCommand(string command);

		/// <summary>
		/// Executes the specified GDB command with format building and places the output in a Visual Studio output window.
		/// Prior error messages are cleared from the output window.
		/// </summary>
		GDBCommandResult ExecuteCommand(string format, params object[] arguments);

		/// <summary>
		/// Outputs an error to the Visual Studio output window.
		/// Prior error messages are NOT cleared from the output window.
		/// </summary>
		void DisplayError(string format, params object[] arguments);

		/// <summary>
		/// Executes a command that causes the application to resume execution.
		/// </summary>
		bool ExecuteResumingCommand(string command);

		/// <summary>
		/// Attempts to create a high-level breakpoint on the GDB instance for the engine implementing this method.
		/// </summary>
		/// <param name="gdbStyleLocation">Breakpoint location in the GDB style.</param>
		/// <param name="handler">Object that will be notified when the breakpoint is hit.</param>
		IHighLevelBreakpoint SetBreakpoint(string gdbStyleLocation, BreakpointHandler handler);

		/// <summary>
		/// Provides access to the low-level stack frames for a current thread (integer ID).
		/// This function should only be used for identification of the high-level stack frame by engine.
		/// </summary>
		IStackFrame[] GetRawStackFrames(int threadID);
	}

	/// <summary>
	/// Evaluates expressions against the debugged program, outside any particular stack frame.
	/// </summary>
	public interface IGlobalExpressionEvaluator
	{
		/// <summary>
		/// Returns GDB's text form of the value without reading it as a number.
		/// </summary>
		string EvaluateRawExpression(string expression);
		/// <summary>
		/// Returns null when the result is not an integer or cannot be evaluated.
		/// </summary>
		ulong? EvaluateIntegralExpression(string expression);

		/// <summary>
		/// Gives access to the session so callers can run GDB commands directly.
		/// </summary>
		IGDBSession GDBSession { get; }
	}

	/// <summary>
	/// Represents a breakpoint managed by the high-level engine that is supported by custom handlers.
	/// </summary>
	public interface IHighLevelLanguageBreakpoint
	{
		/// <summary>
		/// Breakpoint location: the file path and the line number.
		/// </summary>
		KeyValuePair<string, int> Location { get; }
		/// <summary>
		/// Can be switched on and off without deleting the breakpoint.
		/// </summary>
		bool Enabled { get; set; }
		/// <summary>
		/// Removes the breakpoint for good, while Enabled only suspends it.
		/// </summary>
		void Delete();

		/// <summary>
		/// Indicates whether the breakpoint is currently bound.
		/// </summary>
		bool IsBound { get; }

		/// <summary>
		/// Indicates whether the breakpoint can be reconstructed by ObraVik after a restart of the application.
		/// </summary>
		bool SupportsBackgroundAccess { get; }
	}

	/// <summary>
	/// Allows to drive the virtual thread selection and highlevel breakpoint creation by a function implemented in a high-level language engine.
	/// </summary>
	public interface IHighLevelLanguageEngine
	{
		/// <summary>
		/// Returns a filter that must match a new request for the handler to be invoked.
		/// The first value in the pair is a cookie that the underlying ObraVik logic will call the routines below with.
		/// </summary>
		KeyValuePair<object, List<string>> ExpressionFilterAndTriggers { get; }

		/// <summary>
		/// ObraVik will ask all engines for their priority,
		/// after which all frames from the engines would be asked in the order of their reported priority. This system allows to filter results from the less privileged
		/// engines for the same frame.
		/// </summary>
		int Priority { get; }

		/// <summary>
		/// Filters the stack frames. The plugin can return a cookie that would be passed to other routines (e.g., FilterResumingCommand)
		/// </summary>
		void FilterStackFrames(IStackFrameFilterContext ctx, List<IStackFrame> frames, out object cookie);

		/// <summary>
		/// Is invoked before sending a resume/step command to GDB. The plugin can select to tweak it.
		/// </summary>
		void FilterResumingCommand(IGDBSession session, ref string command, ref bool isStep, object frameListCookie);

		/// <summary>
		/// Is invoked when the GDB session is starting.
		/// Hook your initial commands here.
		/// </summary>
		void OnSessionStarting(IGDBSession session);
		/// <summary>
		/// Returns null when the engine cannot bind a breakpoint at this file and line; the path
		/// uses POSIX separators.
		/// </summary>
		IHighLevelLanguageBreakpoint TryCreateBreakpoint(string posixFilePath, int line);
	}

	/// <summary>
	/// Assembles information about a stack frame.
	/// </summary>
	public interface IStackFrame
	{
		/// <summary>
		/// Returns the file name and line number of the frame.
		/// </summary>
		KeyValuePair<string, int> FileAndLine { get; }

		/// <summary>
		/// Returns the name of the function that the frame belongs to.
		/// </summary>
		string FunctionName { get; }

		/// <summary>
		/// Returns the index of the stack frame (0 for lower frames).
		/// </summary>
		int Level { get; }

		/// <summary>
		/// Returns the normal stack frame address (return address for calls, PC for the top frame).
		/// </summary>
		ulong Address { get; }

		/// <summary>
		/// Returns full path or a base name of the module that this stack frame belongs to (if known). Otherwise, NULL.
		/// </summary>
		string ModuleName { get; }

		/// <summary>
		/// Identifies whether the stack frame is a pseudo-frame.
		/// </summary>
		bool IsPseudoFrame { get; }

		/// <summary>
		/// Returns the name and the globally unique identifier of the language that the underlying frame was compiled with.
		/// </summary>
		KeyValuePair<string, Guid> GetLanguageNameAndGUID();

		/// <summary>
		/// Creates a high-level evaluator object in your high-level language engine for this frame.
		/// </summary>
		/// <param name="pszCode">Code in the source language used by the underlying frame.</param>
		/// <param name="originalCode">Code in the source language used by the high-level engine.</param>
		/// <param name="error">Receives an error message.</param>
		object CreateExpressionObject(string pszCode, string originalCode, out string error);

		/// <summary>
		/// Enumerates the local variables, function arguments and registers of the frame.
		/// </summary>
		IEnumerable GetLocals();
	}

	/// <summary>
	/// Passed to stack frame filters and breakpoint handlers so they can create evaluators for
	/// frames.
	/// </summary>
	public interface IStackFrameFilterContext
	{
		/// <summary>
		/// Creates an evaluator object for the specified stack frame.
		/// </summary>
		/// <param name="frame">The stack frame.</param>
		object CreateEvaluator(IStackFrame frame);
	}
}
