using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BSPEngine;
using GalleRio;
using ObraVik;
using ObraVik.Backend.Subsystems.Build;
using ObraVik.Backend.Subsystems.Debugging;

/// <summary>
/// What the add-in and its tool windows read of a session: the context of the debugged project, the machine gdb
/// runs on, gdb's own messages, the target's memory, and the live-watch engine of an embedded session.
/// </summary>
public partial class DebugSession
{
	ContextInfo m_context;
	SessionMemoryAccessor m_memoryAccessor;

	/// <summary>The context of the debugged project (of no project for a Quick Debug preset)</summary>
	public ContextInfo Context => m_context ?? (m_context = new ContextInfo(m_settings ?? new ObraVikProjectSettings2(), null, m_options, m_host, false));

	/// <summary>The machine the program is debugged on</summary>
	public HostConnection GetDebugHost() => new HostConnection(ProjectHost.Create(Context.GetDeploymentHost()));

	/// <summary>What gdb says itself (its log stream: warnings, errors), shown in the ObraVik Output window</summary>
	public readonly ConsoleSource VirtualOutput = new ConsoleSource();

	/// <summary>What reads an embedded target's memory while it runs (the debug method's live memory engine); null for other sessions</summary>
	public IBackgroundMemoryAccessor GetLiveWatchSession()
	{
		return ((Context.DebugSubsystem as EmbeddedDebugSubsystem)?.CreateCurrentWDEngine(Context.ProjectSettings, null, false) as LoadedBSP.LoadedDebugMethod)?.LiveMemoryEngine;
	}

	/// <summary>What the memory windows read and write the program's memory through while it is stopped</summary>
	public IBackgroundMemoryAccessor GetMemoryAccessor() => m_memoryAccessor ?? (m_memoryAccessor = new SessionMemoryAccessor(this));

	/// <summary>The settings of an Android packaging project (.androidproj): its app, debugged through adb</summary>
	public static ObraVikProjectSettings2 GetAndroidDeploymentSettings(string projectPath)
	{
		return new ObraVikProjectSettings2(Path.ChangeExtension(projectPath, ".vgdbsettings"))
		{
			Build = new DummyBuildSubsystemSettings { AbsoluteTargetPath = Path.GetDirectoryName(projectPath) },
			Debug = new AndroidDebugSubsystemSettings(),
		};
	}

	/// <summary>The settings a launch debugs (its first settings file's), as a context that starts the program reads them</summary>
	public static ObraVikProjectSettings2 AdjustSettingsForDebugging(GDBSessionLaunchOptions options)
	{
		if (!(options?.AllSettingsFiles?.Length > 0))
			throw new Exception("The launch options name no project settings file");
		return ProjectSettingsLoader.LoadOrThrow(options.AllSettingsFiles[0], false);
	}

	/// <summary>The program's memory through the session's gdb, readable while the program is stopped</summary>
	class SessionMemoryAccessor : IBackgroundMemoryAccessor
	{
		readonly DebugSession m_session;
		readonly Dictionary<int, MemoryWindowPreferences> m_preferences = new Dictionary<int, MemoryWindowPreferences>();

		public SessionMemoryAccessor(DebugSession session)
		{
			m_session = session;
			var engine = session.GetController();
			engine?.AddStopHandler((gdb, args) =>
			{
				ContentsReadableChanged?.Invoke(this, EventArgs.Empty);
				ContentsInvalidated?.Invoke(this, EventArgs.Empty);
				if (args.Reason == StopReason.ProcessExited)
					SessionExiting?.Invoke(this, EventArgs.Empty);
			});
		}

		NativeEngine Engine => m_session.GetController() ?? throw new InvalidOperationException("The session has ended");

		public event EventHandler ContentsInvalidated, ContentsReadableChanged, SessionExiting;

		public bool SupportsLiveMode => false;
		public bool SupportsAnnotation => false;
		public int AddressSizeInBytes => Engine.GetStatus().AddressSize;

		public bool IsContentsReadable(bool useLiveMode) => !useLiveMode && m_session.GetController()?.IsStopped() == true;

		public IMemoryReadOperation ReadAsync(ulong address, int byteCount, bool useLiveEngine, bool retrieveRegionAnnotations)
		{
			return new ReadOperation(Engine, address, byteCount);
		}

		public ulong EvaluateAddressExpression(string expr, bool takeAddressMode)
		{
			string value = Engine.EvaluateExpression(takeAddressMode ? "&(" + expr + ")" : expr, -1, 0, true);
			if (value == null)
				throw new Exception("Cannot evaluate " + expr);
			// gdb shows a pointer as "(type *) 0x1234 <symbol>": its number is the first hexadecimal word.
			foreach (string word in value.Split(' '))
				if (word.StartsWith("0x"))
					return EngineCore.ParseNumber(word);
			return EngineCore.ParseNumber(value);
		}

		public MemoryWindowPreferences GetPreferences(int number)
		{
			lock (m_preferences)
				return m_preferences.TryGetValue(number, out MemoryWindowPreferences preferences) ? preferences : null;
		}

		public void SetPreferences(int number, MemoryWindowPreferences value)
		{
			lock (m_preferences)
				m_preferences[number] = value;
		}

		public void WriteSync(ulong address, byte[] bytes, bool useLiveEngine)
		{
			if (!Engine.WriteMemoryBytes(address, bytes, bytes.Length))
				throw new Exception(string.Format("Cannot write memory at 0x{0:x}", address));
			ContentsInvalidated?.Invoke(this, EventArgs.Empty);
		}

		public void RequestBreakIn(string message)
		{
			Logging.Logger.Log(message);
			Engine.InterruptGdb();
		}

		public string AnnotateAddress(ulong start)
		{
			string symbol = Engine.LookupSymbol(start, out ulong offset);
			return symbol == null ? null : offset == 0 ? symbol : symbol + "+" + offset;
		}

		static string TypeOf(MemoryWindowDataWidth width)
		{
			switch (width)
			{
				case MemoryWindowDataWidth.TwoBytes: return "unsigned short";
				case MemoryWindowDataWidth.FourBytes: return "unsigned int";
				case MemoryWindowDataWidth.EightBytes: return "unsigned long long";
				case MemoryWindowDataWidth.Float: return "float";
				case MemoryWindowDataWidth.Double: return "double";
				default: return "unsigned char";
			}
		}

		public void AddToVisualWatch(ulong start, int count, MemoryWindowDataWidth dataWidth, MemoryWindowDataFormat dataFormat)
		{
			PackageHost.SettingsManager?.GetBackend()?.AddVisualWatch(string.Format("*({0} (*)[{1}])0x{2:x}", TypeOf(dataWidth), count, start));
		}

		public void AddToLiveVariables(ulong start, MemoryWindowDataWidth dataWidth, MemoryWindowDataFormat dataFormat)
		{
			string name = string.Format("*({0} *)0x{1:x}", TypeOf(dataWidth), start);
			ScalarVariableType type;
			switch (dataWidth)
			{
				case MemoryWindowDataWidth.TwoBytes: type = ScalarVariableType.UInt16; break;
				case MemoryWindowDataWidth.FourBytes: type = ScalarVariableType.UInt32; break;
				case MemoryWindowDataWidth.EightBytes: type = ScalarVariableType.UInt64; break;
				case MemoryWindowDataWidth.Float: type = ScalarVariableType.Float32; break;
				case MemoryWindowDataWidth.Double: type = ScalarVariableType.Float64; break;
				default: type = ScalarVariableType.UInt8; break;
			}
			PackageHost.SettingsManager?.GetBackend()?.TryFocusOnLiveVariable(name, name, start, type);
		}

		/// <summary>No region of memory is annotated (SupportsAnnotation is false)</summary>
		public void GoToLocation(AnnotatedMemoryRegion annotation)
		{
		}

		/// <summary>A read through gdb, run on a worker thread; Done is raised when Result is there (null when it failed)</summary>
		class ReadOperation : IMemoryReadOperation
		{
			readonly NativeEngine m_engine;
			volatile bool m_cancelled;

			public ReadOperation(NativeEngine engine, ulong address, int count)
			{
				m_engine = engine;
				Address = address;
				RequestedLength = count;
			}

			public ulong Address { get; }
			public int RequestedLength { get; }
			public byte[] Result { get; private set; }
			public int SkippedBytes => 0;
			public object Tag { get; set; }
			public AnnotatedMemoryRegion[] RegionAnnotations => null;
			public event EventHandler Done;

			public void Start()
			{
				ThreadPool.QueueUserWorkItem(state =>
				{
					Result = m_engine.ReadMemory(Address, RequestedLength, out uint status);
					if (!m_cancelled)
						Done?.Invoke(this, EventArgs.Empty);
				});
			}

			public void Cancel()
			{
				m_cancelled = true;
			}
		}
	}
}
