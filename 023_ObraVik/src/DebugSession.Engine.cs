using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ObraVik;
using ObraVikExpressions;
using ObraVikExtensibility;

/// <summary>The output of a program (or a gdb server) that a console window shows</summary>
public class ConsoleSource
{
	public delegate void DataHandler(ConsoleSource sender, string text);

	DataHandler m_handlers;
	readonly StringBuilder m_text = new StringBuilder();

	/// <summary>Adds a handler for the text that arrives from now on</summary>
	public void AddDataHandler(DataHandler handler)
	{
		lock (m_text)
			m_handlers += handler;
	}

	public void RemoveDataHandler(DataHandler handler)
	{
		lock (m_text)
			m_handlers -= handler;
	}

	/// <summary>Everything written so far</summary>
	public string GetText()
	{
		lock (m_text)
			return m_text.ToString();
	}

	internal void Write(string text)
	{
		DataHandler handlers;
		lock (m_text)
		{
			m_text.Append(text);
			handlers = m_handlers;
		}
		handlers?.Invoke(this, text);
	}
}

/// <summary>The console of the gdb server a session starts</summary>
public class ServerConsoleInfo
{
	public ConsoleSource Output;
}

/// <summary>The exception the program threw last</summary>
public class ExceptionRecord
{
	public string TypeName, Signal;

	public string GetDescription() => TypeName != null ? "Exception of type " + TypeName + " was thrown" : Signal;
}

public partial class DebugSession
{
	readonly ConsoleSource m_programOutput = new ConsoleSource();
	ValueCallback<ConsoleSource> m_logCallback;
	VariableLocalizationContext m_variables;
	ServerConsoleInfo m_serverConsole;
	readonly Dictionary<int, uint> m_suspendCounts = new Dictionary<int, uint>();

	/// <summary>Whether memory windows open the engine's own memory view (null: ask once)</summary>
	public bool? ExtendedMemoryReadingSupport;

	/// <summary>Once-per-session steps of the frame and thread queries (see DebugThread)</summary>
	public int FramesRequested;
	public bool NativeDataDelivered, ThreadsQueried;

	/// <summary>An extension's engine for a high-level language, and the cookie it gave for the last frame list</summary>
	public class FilterEntry
	{
		public IHighLevelLanguageEngine Factory;
		public object FrameListCookie;
	}

	/// <summary>The high-level language engines of the session's extensions, by priority</summary>
	public readonly List<FilterEntry> HighLevelLanguageBreakpointFactories = new List<FilterEntry>();

	/// <summary>How "step into specific" finds the calls of the target's instruction set</summary>
	public StepIntoSpecificRules StepIntoRules => StepIntoSpecificRules.ForArchitecture(m_engine?.GetArchitecture() ?? NativeEngine.TargetArchitecture.other);

	/// <summary>The value formats of the expression windows</summary>
	public readonly m5 ValueFormats = new m5();

	/// <summary>The expression filters (natvis-like visualizers) of the session</summary>
	public readonly ExpressionFilterSet ExpressionFilters = new ExpressionFilterSet();

	/// <summary>The program's output, written as gdb passes it on</summary>
	public ConsoleSource GetProgramOutput() => m_programOutput;

	/// <summary>The console of the session's gdb server; null when it starts none</summary>
	public ServerConsoleInfo GetStartInfo() => m_serverConsole;

	/// <summary>callback gets the program's console when the program starts and null when it has ended</summary>
	public void SetLogCallback(ValueCallback<ConsoleSource> callback)
	{
		m_logCallback = callback;
	}

	/// <summary>The variables of the debugged project's paths</summary>
	public VariableLocalizationContext GetSessionSettings()
	{
		if (m_variables == null)
		{
			string settingsFile = m_settings?.SavedFileName;
			m_variables = settingsFile == null ? new SingleThreadedVariableLocalizationContext() : new VariableLocalizationContext(settingsFile, m_settings);
		}
		return m_variables;
	}

	/// <summary>The mapping between the IDE's source paths and gdb's (as the settings have it now: the GDB Session window edits it)</summary>
	public c41 GetPathMapper()
	{
		return new c41(m_settings?.Project?.CustomSourceDirectories, GetSessionSettings());
	}

	/// <summary>How far the program's image was moved from its link address; gdb reports addresses relocated already</summary>
	public ulong GetImageOffset() => 0;

	/// <summary>The moved addresses of the program's segments; none, gdb reports addresses relocated already</summary>
	public ulong[] GetSlideAddresses() => null;

	/// <summary>An address as the IDE shows it: hex, as wide as a pointer of the target; digits &gt; 0 asks for that many digits</summary>
	public string FormatAddress(ulong address, int digits)
	{
		if (digits <= 0)
			digits = (m_engine?.GetStatus().AddressSize ?? IntPtr.Size) * 2;
		return "0x" + address.ToString("x" + digits);
	}

	/// <summary>Suspends (delta 1) or resumes (delta -1) a thread as the Threads window does; count is its suspend count after</summary>
	public void AdjustSuspendCount(int threadId, int delta, out uint count)
	{
		lock (m_suspendCounts)
		{
			m_suspendCounts.TryGetValue(threadId, out count);
			count = (uint)Math.Max(0, (int)count + delta);
			m_suspendCounts[threadId] = count;
		}
	}

	/// <summary>The exception or signal the program stopped at last; null when it has not</summary>
	public ExceptionRecord GetLastException() => m_engine?.LastException;

	/// <summary>Writes the program's modules and their symbol state to a file (the debugger's "save dump")</summary>
	public void DumpModulesAndSymbols(string path)
	{
		var modules = m_engine?.GetModules();
		if (modules == null)
			throw new InvalidOperationException("No program is being debugged");
		using (var writer = new StreamWriter(path))
			foreach (var module in modules)
				writer.WriteLine("0x{0:x} 0x{1:x} {2} {3}", module.LoadAddress, module.LoadAddress + module.SizeBytes, module.HasSymbols ? "symbols" : "no-symbols", module.Path);
	}

	/// <summary>Pseudo-variables the engine answers itself ($exception: the exception the program stopped at); null for any other expression</summary>
	public IExpression FindReplacementExpression(string expression)
	{
		var exception = expression == "$exception" ? GetLastException() : null;
		return exception == null ? null : new VirtualExpressionNode(expression, exception.GetDescription());
	}

	void OnProgramStarted()
	{
		m_logCallback?.Invoke(m_programOutput);
	}

	void OnProgramEnded()
	{
		m_logCallback?.Invoke(null);
	}
}
