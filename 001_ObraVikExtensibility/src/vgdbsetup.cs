using System;
using Microsoft.Win32;
using ObraVikExpressions;

namespace ObraVikExtensibility
{
    /// <summary>
    /// The flags that may be used to restrict the level of details displayed in a frame name as per IVirtualStackFrame.GetName
    /// </summary>

    public enum FrameNameFlags
    {
        /// <summary>
        /// No flags - return the name in the simplest format (a function name without arguments)
        /// </summary>
        None = 0,
        /// <summary>
        /// Try to include the name of the .elf module in the frame name
        /// </summary>
        IncludeModuleName = 1,
        /// <summary>
        /// Try to include the function arguments in the frame name
        /// </summary>
        IncludeArgs = 2
    }

    /// <summary>
    /// Represents a stack frame in GDB's call stack
    /// </summary>
    public interface IGDBFrame
    {
        /// <summary>
        /// Gets the 0-based frame index from GDB with 0 being the innermost frame of the callstack 
        /// </summary>
        int FrameNumber { get; }
        /// <summary>
        /// Gets the code address for the current execution position in this frame
        /// </summary>
        ulong CodeAddress { get; }
    }

    /// <summary>
    /// Represents source code (or intermediate output such as LLVM IR) for a function or line
    /// </summary>
    public struct VirtualSourceLocation
    {
        /// <summary>
        ///  The name of one of the files in the current project. 
        ///  
        ///  This can be a build intermediate (e.g. a .laytr file or LLVM .ll file) or a .C source file.
        /// </summary>
        public string FileName;

        /// <summary>
        /// 1-based index of the line within the file.
        /// </summary>
        public int OneBasedLine;

        /// <summary>
        /// If true, the path is in GDB format: UNIX-style, colons mapped to underscores etc.
        /// </summary>
        public bool PathIsInGDBFormat;
    }

    /// <summary>
    /// Implements a string-based entry in the call stack that may be attributed to another source code fragment (e.g. LLVM IR produced by a Rust compiler)
    /// </summary>
    public interface IVirtualStackFrame
    {
        /// <summary>
        /// Gets the formatted name of the stack frame (function name, etc)
        /// </summary>
        /// <param name="flags">Flags controlling the level of details in the name</param>
        /// <returns>The function name</returns>
        string GetName(FrameNameFlags flags);

        /// <summary>
        /// Gets a special source location that identifies the .c/.cpp file that is associated with the stack frame.
        /// </summary>
        VirtualSourceLocation Location { get;}

        /// <summary>
        /// Performs expression evaluation using language-specific syntax. For example, this may convert Rust variables into C-compatible datatypes.
        /// </summary>
        /// <param name="expression">Expression (in ObraVik "expression format")</param>
        /// <returns>IExpression corresponding to the evaluation result</returns>
        IExpression EvaluateExpression (string expression);
    }

    /// <summary>
    /// Implements a factory that may convert IGDBFrame into a IVirtualStackFrame for C/C++ debugging.
    /// </summary>
    public interface IVirtualFrameProvider
    {
        /// <summary>
        /// Analyzes a GDB stack frame and tries to convert it into a more friendly form. If this provider is not able to process the given function, it should return null.
        /// </summary>
        /// <param name="frame">The GDB frame to convert</param>
        /// <param name="session">Instance of IGDBSession that may be used to communicate with GDB.</param>
        IVirtualStackFrame TryVirtualizeGDBFrame(IGDBFrame frame, IGDBSession session);
    }
}
