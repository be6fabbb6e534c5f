using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GDBController;
using DebuggerTypes;

/// <summary>
/// The engine of a native program under gdb: threads, stack frames and their arguments,
/// registers, modules, stepping and attaching. What gdb answers only in console text (symbols of
/// an address, the address of a line) is read with the patterns of the GDB workaround database.
/// </summary>
public partial class NativeEngine : DebugProcess
{
	GDBWorkaroundDatabase m_workarounds;
	readonly Dictionary<string, ModuleRecord> m_modules = new Dictionary<string, ModuleRecord>();
	readonly ExpressionErrorCache m_expressionErrors = new ExpressionErrorCache();
	string[] m_registerNames;

	public NativeEngine(string gdbPath, string gdbArguments, string gdbDirectory)
		: base(gdbPath, gdbArguments, gdbDirectory)
	{
	}

	public enum SteppingMode
	{
		StepInto,
		StepOver,
		StepOut,
		StepIntoInstruction,
		StepOverInstruction,
	}

	public enum TargetArchitecture
	{
		x86,
		x64,
		arm,
		other,
	}

	/// <summary>A thread as gdb lists it</summary>
	public class ThreadRecord
	{
		public int Id;
		/// <summary>gdb's description of the thread ("Thread 0x7ffff7d8a740 (LWP 1234)")</summary>
		public string TargetId;
		public string Name;
		/// <summary>Where the thread is ("main at t.c:5")</summary>
		public string Location;
		/// <summary>"stopped" or "running"</summary>
		public string State;
		/// <summary>The priority last shown for it</summary>
		public string Priority;

		/// <summary>The name to show: the thread's own name, or gdb's description where the name is only the program's (descriptionToken)</summary>
		public string GetDisplayName(string descriptionToken)
		{
			return Name == null || Name == descriptionToken ? TargetId : Name;
		}
	}

	public class FrameArgument
	{
		public string Name, Value;
	}

	/// <summary>A stack frame as gdb lists it</summary>
	public class FrameRecord
	{
		public int Level;
		public ulong Address;
		public string Function, File, FullPath;
		public int Line;
		/// <summary>The module the address is in; null when unknown</summary>
		public ModuleRecord Module;
		/// <summary>The arguments, when they were asked for</summary>
		public List<FrameArgument> Arguments;
	}

	/// <summary>An executable or shared library loaded into the program</summary>
	public class ModuleRecord
	{
		public string ModuleName, Path, VersionString, SymbolsUrl;
		public ulong LoadAddress, SizeBytes;
		public bool HasSymbols;
		/// <summary>The IDE object that shows the module</summary>
		public object Tag;

		public ulong FunctionEndAddress() => LoadAddress + SizeBytes;
	}

	/// <summary>Errors gdb gave for expressions, per frame and thread, so that the IDE does not ask again until the program runs</summary>
	public class ExpressionErrorCache
	{
		readonly Dictionary<string, string> m_errors = new Dictionary<string, string>();

		static string Key(string expression, int level, int threadId) => threadId + ":" + level + ":" + expression;

		public bool TryGetError(string expression, int level, int threadId, out string error)
		{
			lock (m_errors)
				return m_errors.TryGetValue(Key(expression, level, threadId), out error);
		}

		public void Remember(string expression, int level, int threadId, string error)
		{
			lock (m_errors)
				m_errors[Key(expression, level, threadId)] = error;
		}

		public void Clear()
		{
			lock (m_errors)
				m_errors.Clear();
		}
	}

	public ExpressionErrorCache ExpressionErrors => m_expressionErrors;

	/// <summary>The reply patterns for the running gdb, from the workaround files beside the program or the built-in ones</summary>
	public GDBWorkaroundDatabase Workarounds
	{
		get
		{
			if (m_workarounds == null)
			{
				var version = ExecuteConsoleCommand("show version", out string error);
				var info = new GDBVersionInfo { VersionString = version != null && version.Count > 0 ? Regex.Replace(version[0], "^GNU gdb (\\([^)]*\\) )?", "") : "", IsLLDB = false };
				m_workarounds = GDBWorkaroundDatabase.Load(Path.Combine(Path.GetDirectoryName(typeof(NativeEngine).Assembly.Location), "GDBWorkarounds"), info);
			}
			return m_workarounds;
		}
	}

	protected override void OnAsyncRecord(MIRecord record)
	{
		if (record.Kind == '*' && record.Class == "running")
			m_expressionErrors.Clear();
		if (record.Kind == '=' && (record.Class == "library-loaded" || record.Class == "library-unloaded"))
			OnLibraryEvent(record.Class == "library-loaded", record.Results);
		base.OnAsyncRecord(record);
	}

	void OnLibraryEvent(bool loaded, MIValue library)
	{
		string path = library.GetString("target-name") ?? library.GetString("id");
		if (path == null)
			return;
		lock (m_modules)
		{
			if (!loaded)
			{
				m_modules.Remove(path);
				return;
			}
			m_modules[path] = ToModule(library, path);
		}
	}

	static ModuleRecord ToModule(MIValue library, string path)
	{
		var module = new ModuleRecord { Path = path, ModuleName = System.IO.Path.GetFileName(path), HasSymbols = library.GetString("symbols-loaded") == "1" };
		var range = library["ranges"]?.Values;
		if (range != null)
			foreach (var r in range)
			{
				module.LoadAddress = ParseNumber(r.GetString("from"));
				module.SizeBytes = ParseNumber(r.GetString("to")) - module.LoadAddress;
				break;
			}
		return module;
	}

	/// <summary>The program and its shared libraries</summary>
	public List<ModuleRecord> GetModules()
	{
		UpdateProgramRange();
		var result = ExecuteMI("-file-list-shared-libraries");
		if (result != null && result.Class == "done")
			lock (m_modules)
				foreach (var library in result.Results["shared-libraries"]?.Values ?? new MIValue[0])
				{
					string path = library.GetString("target-name") ?? library.GetString("id");
					if (path != null && !m_modules.ContainsKey(path))
						m_modules[path] = ToModule(library, path);
					else if (path != null)
						m_modules[path].HasSymbols = library.GetString("symbols-loaded") == "1";
				}

		var modules = new List<ModuleRecord>();
		if (ProgramModule != null)
			modules.Add(ProgramModule);
		lock (m_modules)
			modules.AddRange(m_modules.Values);
		return modules;
	}

	/// <summary>The program itself, with the address range of its code once it runs</summary>
	public ModuleRecord ProgramModule { get; private set; }

	/// <summary>Loads the program's file into gdb; throws with gdb's message when it cannot</summary>
	public void LoadProgram(string path)
	{
		var result = ExecuteMI("-file-exec-and-symbols " + Quote(path.Replace('\\', '/')));
		if (result == null)
			throw new Exception("GDB did not answer");
		if (result.Class != "done")
			throw new FileNotFoundException(path + ": " + result.GetError(), path);
		ProgramModule = new ModuleRecord { Path = path, ModuleName = Path.GetFileName(path), HasSymbols = true };
	}

	/// <summary>The program and its process (0 until it runs)</summary>
	public EngineCore.LaunchSettings GetProcessInfo()
	{
		return new EngineCore.LaunchSettings { Name = ProgramModule?.ModuleName, ExecutablePath = ProgramModule?.Path, ProcessId = ProcessId };
	}

	/// <summary>The module whose code contains address; null when none does</summary>
	public ModuleRecord FindModuleAt(ulong address)
	{
		foreach (var module in GetModules())
			if (address >= module.LoadAddress && address < module.LoadAddress + module.SizeBytes)
				return module;
		return null;
	}

	void UpdateProgramRange()
	{
		if (ProgramModule == null || ProgramModule.SizeBytes != 0 || !IsStopped())
			return;
		// "info files" lists the sections of the program; its code spans them.
		var lines = ExecuteConsoleCommand("info files", out string error);
		if (lines == null)
			return;
		ulong start = ulong.MaxValue, end = 0;
		foreach (var line in lines)
		{
			var match = Regex.Match(line, @"^\s*(0x[0-9a-f]+) - (0x[0-9a-f]+) is \.(text|init|fini|plt)");
			if (!match.Success || line.Contains(" in /"))
				continue;
			start = Math.Min(start, ParseNumber(match.Groups[1].Value));
			end = Math.Max(end, ParseNumber(match.Groups[2].Value));
		}
		if (end > start)
		{
			ProgramModule.LoadAddress = start;
			ProgramModule.SizeBytes = end - start;
		}
	}

	/// <summary>The threads of the program</summary>
	public ThreadRecord[] GetThreads()
	{
		var result = ExecuteMI("-thread-info");
		if (result == null || result.Class != "done")
			return null;
		var threads = new List<ThreadRecord>();
		foreach (var thread in result.Results["threads"]?.Values ?? new MIValue[0])
		{
			var frame = thread["frame"];
			string location = frame == null ? null : frame.GetString("func") + (frame.GetString("file") != null ? " at " + frame.GetString("file") + ":" + frame.GetString("line") : "");
			threads.Add(new ThreadRecord { Id = thread.GetInt("id"), TargetId = thread.GetString("target-id"), Name = thread.GetString("name"), State = thread.GetString("state"), Location = location });
		}
		return threads.ToArray();
	}

	/// <summary>Lets the target rename a thread (an RTOS shows its own task names); gdb's names stay as they are</summary>
	public virtual void TranslateThreadName(int threadId, ref string name)
	{
	}

	/// <summary>Selects the first thread gdb lists</summary>
	public bool SwitchToFirstThread(out string error)
	{
		var threads = GetThreads();
		if (threads == null || threads.Length == 0)
		{
			error = "The program has no threads";
			return false;
		}
		var result = ExecuteMI("-thread-select " + threads[0].Id);
		error = result == null ? "GDB did not answer" : result.GetError();
		return error == null;
	}

	/// <summary>The frames of a thread (levels low to high; -1 for all), with argument names and values when asked</summary>
	public FrameRecord[] GetFrames(int threadId, bool withArguments, bool withValues, int lowLevel, int highLevel)
	{
		string range = lowLevel >= 0 && highLevel >= lowLevel ? " " + lowLevel + " " + highLevel : "";
		var result = ExecuteMI("-stack-list-frames --thread " + threadId + range);
		if (result == null || result.Class != "done")
			return null;

		var frames = new List<FrameRecord>();
		foreach (var frame in result.Results["stack"]?.Values ?? new MIValue[0])
		{
			ulong address = ParseNumber(frame.GetString("addr"));
			frames.Add(new FrameRecord
			{
				Level = frame.GetInt("level"),
				Address = address,
				Function = frame.GetString("func"),
				File = frame.GetString("file"),
				FullPath = frame.GetString("fullname"),
				Line = frame.GetInt("line"),
				Module = FindLoadedModule(address, frame.GetString("from")),
			});
		}

		if (withArguments && frames.Count > 0)
		{
			var args = ExecuteMI("-stack-list-arguments --thread " + threadId + (withValues ? " --simple-values" : " --no-values") + range);
			if (args != null && args.Class == "done")
				foreach (var frame in args.Results["stack-args"]?.Values ?? new MIValue[0])
				{
					var record = frames.Find(f => f.Level == frame.GetInt("level"));
					if (record == null)
						continue;
					record.Arguments = new List<FrameArgument>();
					foreach (var arg in frame["args"]?.Values ?? new MIValue[0])
						record.Arguments.Add(new FrameArgument { Name = arg.Text ?? arg.GetString("name"), Value = arg.GetString("value") });
				}
		}
		return frames.ToArray();
	}

	ModuleRecord FindLoadedModule(ulong address, string libraryPath)
	{
		lock (m_modules)
		{
			if (libraryPath != null && m_modules.TryGetValue(libraryPath, out ModuleRecord library))
				return library;
			foreach (var module in m_modules.Values)
				if (address >= module.LoadAddress && address < module.LoadAddress + module.SizeBytes)
					return module;
		}
		return libraryPath == null ? ProgramModule : null;
	}

	/// <summary>
	/// Steps a thread (-1: the current one). With wait, returns once gdb has accepted the step;
	/// the end of the step is reported to the stop handlers.
	/// </summary>
	public bool TryEvaluate(SteppingMode mode, int threadId, bool wait, out string error)
	{
		string command;
		switch (mode)
		{
			case SteppingMode.StepInto: command = "-exec-step"; break;
			case SteppingMode.StepOver: command = "-exec-next"; break;
			case SteppingMode.StepOut: command = "-exec-finish"; break;
			case SteppingMode.StepIntoInstruction: command = "-exec-step-instruction"; break;
			default: command = "-exec-next-instruction"; break;
		}
		if (threadId >= 0)
			command += " --thread " + threadId;
		return RunProgram(command, wait ? DefaultCommandTimeout : 1000, out error);
	}

	/// <summary>Attaches gdb to a running process; output is what gdb said</summary>
	public bool AttachToProcess(int processId, out string output)
	{
		if (!RunAndWaitForSilentStop("-target-attach " + processId, out output))
			return false;
		MarkAttached(processId);
		return true;
	}

	/// <summary>The registers of a frame, named, with values in the radix (16 or 10)</summary>
	public List<KeyValuePair<string, string>> GetRegisters(int threadId, int level, int radix)
	{
		if (m_registerNames == null)
		{
			var names = ExecuteMI("-data-list-register-names");
			if (names == null || names.Class != "done")
				return null;
			var list = new List<string>();
			foreach (var name in names.Results["register-names"]?.Values ?? new MIValue[0])
				list.Add(name.Text);
			m_registerNames = list.ToArray();
		}

		var values = ExecuteMI("-data-list-register-values --thread " + threadId + " --frame " + level + (radix == 16 ? " x" : " N"));
		if (values == null || values.Class != "done")
			return null;
		var result = new List<KeyValuePair<string, string>>();
		foreach (var value in values.Results["register-values"]?.Values ?? new MIValue[0])
		{
			int number = value.GetInt("number", -1);
			if (number >= 0 && number < m_registerNames.Length && m_registerNames[number] != "")
				result.Add(new KeyValuePair<string, string>(m_registerNames[number], value.GetString("value")));
		}
		return result;
	}

	/// <summary>The family of the target's processor</summary>
	public TargetArchitecture GetArchitecture()
	{
		var lines = ExecuteConsoleCommand("show architecture", out string error);
		string text = lines == null ? "" : string.Join(" ", lines);
		if (text.Contains("arm") || text.Contains("aarch64"))
			return TargetArchitecture.arm;
		if (text.Contains("x86-64"))
			return TargetArchitecture.x64;
		if (text.Contains("i386"))
			return TargetArchitecture.x86;
		return TargetArchitecture.other;
	}

	/// <summary>The source files of the program and its libraries as gdb names them (its full paths)</summary>
	public List<string> GetSourceFiles()
	{
		var result = ExecuteMI("-file-list-exec-source-files");
		return (result?.Results["files"]?.Values ?? new MIValue[0]).Select(file => file.GetString("fullname") ?? file.GetString("file")).Distinct().ToList();
	}

	/// <summary>Whether a name is a register of the target (the IDE may show it without gdb's "$")</summary>
	public bool IsRegisterName(string name)
	{
		if (m_registerNames == null)
			GetRegisters(1, 0, 16);
		return m_registerNames != null && !string.IsNullOrEmpty(name) && Array.IndexOf(m_registerNames, name) >= 0;
	}

	/// <summary>Commands of a startup script that the engine runs itself so that it knows the program's state: run and continue</summary>
	public bool TryHandleSpecialCommand(string command)
	{
		switch ((command ?? "").Trim())
		{
			case "run":
			case "r":
				StartProgram(null);
				return true;
			case "continue":
			case "c":
				Resume();
				return true;
			default:
				return false;
		}
	}

	/// <summary>The function that contains address and the offset from its start; null when no symbol does</summary>
	public string LookupSymbol(ulong address, out ulong offset)
	{
		var template = Workarounds.FindSymbolByAddr;
		var lines = ExecuteConsoleCommand(string.Format(template.CommandFormat ?? "info symbol 0x{0:x}", address), out string error);
		offset = 0;
		if (lines == null || lines.Count == 0)
			return null;
		return template.Parse(address, string.Join("\n", lines), out offset);
	}

	/// <summary>The first address of a source line, and the address where the line ends</summary>
	public bool TryGetLineAddress(string file, int line, out ulong address, out ulong endAddress)
	{
		var template = Workarounds.GetLineAddr;
		var lines = ExecuteConsoleCommand(string.Format(template.CommandFormat ?? "info line {0}:{1}", file.Replace('\\', '/'), line), out string error);
		address = endAddress = 0;
		return lines != null && lines.Count > 0 && template.Parse(string.Join("\n", lines), out address, out endAddress) && address != 0;
	}

	/// <summary>What gdb printed while it looked for a module's symbols</summary>
	public string GetSymbolSearchLog(ModuleRecord module)
	{
		var lines = ExecuteConsoleCommand("info sharedlibrary " + Regex.Escape(module.ModuleName ?? ""), out string error);
		return lines == null ? error : string.Join("\n", lines);
	}

	public bool LoadSymbols(ModuleRecord module)
	{
		var lines = ExecuteConsoleCommand("sharedlibrary " + Regex.Escape(module.ModuleName ?? ""), out string error);
		if (lines == null)
			return false;
		GetModules();
		return true;
	}
}

public partial class NativeEngine
{
	SignalSettings m_signals;

	/// <summary>Which signals stop the program (the debugger's "GDB Signals" exceptions)</summary>
	public SignalSettings Exceptions => m_signals ?? (m_signals = new SignalSettings(this));

	public class SignalSettings
	{
		readonly NativeEngine m_engine;
		readonly Dictionary<string, string> m_defaults = new Dictionary<string, string>();

		internal SignalSettings(NativeEngine engine)
		{
			m_engine = engine;
		}

		/// <summary>true stops at the signal, false lets it pass silently, null restores gdb's own handling</summary>
		public void SetExceptionMode(string signal, bool? stop)
		{
			if (string.IsNullOrEmpty(signal) || !signal.StartsWith("SIG"))
				return;
			string error;
			if (!m_defaults.ContainsKey(signal))
			{
				// "SIGSEGV       Yes	Yes	Yes		Segmentation fault"
				var lines = m_engine.ExecuteConsoleCommand("info signals " + signal, out error);
				var match = lines == null ? null : lines.Select(l => Regex.Match(l, "^" + signal + @"\s+(Yes|No)\s+(Yes|No)\s+(Yes|No)")).FirstOrDefault(m => m.Success);
				if (match == null)
					return;
				m_defaults[signal] = (match.Groups[1].Value == "Yes" ? "stop" : "nostop") + " " + (match.Groups[2].Value == "Yes" ? "print" : "noprint") + " " + (match.Groups[3].Value == "Yes" ? "pass" : "nopass");
			}
			string handling = stop == null ? m_defaults[signal] : stop.Value ? "stop print" : "nostop noprint";
			m_engine.ExecuteConsoleCommand("handle " + signal + " " + handling, out error);
		}

		/// <summary>Restores gdb's own handling of every signal changed</summary>
		public void RemoveAllExceptionBreakpoints()
		{
			foreach (var signal in m_defaults.Keys.ToArray())
				SetExceptionMode(signal, null);
		}

		DebuggerTypes.SignalInfo[] m_initial;

		/// <summary>Every signal and how gdb handles it; changedOnly: those handled otherwise than when first asked</summary>
		public DebuggerTypes.SignalInfo[] GetAllSignals(bool changedOnly = false)
		{
			var template = m_engine.Workarounds.InfoSignals;
			var signals = template.Parse(m_engine.ExecuteConsoleCommand(template.ListCommand ?? "info signals", out string error) ?? new List<string>());
			if (m_initial == null)
				m_initial = signals;
			return signals.Where(s => !changedOnly || !m_initial.Any(i => i.Name == s.Name && i.Stop == s.Stop && i.Print == s.Print && i.Pass == s.Pass)).ToArray();
		}

		/// <summary>Has gdb handle the signals as the configuration says; skipUnchanged leaves out those gdb handles so already</summary>
		public void ApplySignalConfiguration(IEnumerable<DebuggerTypes.SignalInfo> configuration, bool skipUnchanged)
		{
			var current = skipUnchanged ? GetAllSignals() : new DebuggerTypes.SignalInfo[0];
			foreach (var signal in configuration)
				if (!current.Any(s => s.Name == signal.Name && s.Stop == signal.Stop && s.Print == signal.Print && s.Pass == signal.Pass))
					m_engine.ExecuteConsoleCommand("handle " + signal.Name + (signal.Stop ? " stop" : " nostop") + (signal.Print ? " print" : " noprint") + (signal.Pass ? " pass" : " nopass"), out string error);
		}
	}
}

/// <summary>The engine of a process that gdb attached to rather than started</summary>
public class AttachedEngineCore : NativeEngine
{
	public AttachedEngineCore(string gdbPath, string gdbArguments, string gdbDirectory)
		: base(gdbPath, gdbArguments, gdbDirectory)
	{
	}
}

/// <summary>Looks up symbols and source lines of addresses</summary>
public interface MemoryReader
{
	string LookupSymbol(ulong address, out ulong offset);
	bool TryGetLineAddress(string file, int line, out ulong address, out ulong endAddress);
}

public partial class NativeEngine : MemoryReader
{
}
