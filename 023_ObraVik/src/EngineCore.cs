using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

/// <summary>
/// The GDB/MI core under the AD7 engine: runs gdb with the MI interpreter, numbers every command
/// and waits for its result record, and hands gdb's asynchronous and stream records, and the lines
/// that are no MI output (the debugged program's own output), to the layers above.
/// DebugProcess adds run control on top of it and NativeEngine threads, frames and modules.
/// </summary>
public partial class EngineCore : IDisposable
{
	/// <summary>How long a command may take before it counts as frozen</summary>
	public const int DefaultCommandTimeout = 30000;

	Process m_gdb;
	StreamWriter m_input;
	int m_lastToken;
	readonly Dictionary<int, PendingCommand> m_pending = new Dictionary<int, PendingCommand>();
	readonly object m_writeLock = new object();
	readonly Queue<Action> m_events = new Queue<Action>();
	Thread m_eventThread;
	volatile bool m_exited;
	MIContext m_rootContext;

	class PendingCommand
	{
		public string Command;
		/// <summary>What the line handlers get with the command's lines</summary>
		public object Context;
		public MIRecord Result;
		public readonly ManualResetEvent Done = new ManualResetEvent(false);
	}

	/// <summary>The gdb executable and the arguments before the MI ones</summary>
	public readonly string GdbPath, GdbArguments, GdbDirectory;

	protected EngineCore(string gdbPath, string gdbArguments, string gdbDirectory)
	{
		GdbPath = string.IsNullOrEmpty(gdbPath) ? "gdb" : gdbPath;
		GdbArguments = gdbArguments;
		GdbDirectory = gdbDirectory;
		m_rootContext = new MIContext(this);
	}

	/// <summary>The breakpoints of the debugged program</summary>
	public MIContext RootMIContext => m_rootContext;

	/// <summary>
	/// Starts gdb. Throws when it cannot be started or does not answer its first command.
	/// </summary>
	public void StartGdb(IDictionary<string, string> environment)
	{
		var startInfo = new ProcessStartInfo(GdbPath, "--interpreter=mi -q " + (GdbArguments ?? ""))
		{
			UseShellExecute = false,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			CreateNoWindow = true,
			WorkingDirectory = GdbDirectory ?? "",
		};
		if (environment != null)
			foreach (var kv in environment)
				startInfo.EnvironmentVariables[kv.Key] = kv.Value;

		m_gdb = Process.Start(startInfo);
		m_input = m_gdb.StandardInput;
		m_input.AutoFlush = true;
		m_eventThread = new Thread(DispatchEvents) { IsBackground = true, Name = "GDB events" };
		m_eventThread.Start();
		new Thread(() => ReadLines(m_gdb.StandardOutput, false)) { IsBackground = true, Name = "GDB output" }.Start();
		new Thread(() => ReadLines(m_gdb.StandardError, true)) { IsBackground = true, Name = "GDB errors" }.Start();

		var version = ExecuteMI("-gdb-version");
		if (version == null || version.Class != "done")
			throw new Exception("GDB did not answer: " + GdbPath);
	}

	public bool IsGdbRunning() => m_gdb != null && !m_exited;

	public bool HasTerminated() => m_exited;

	/// <summary>
	/// Sends one MI command (without a token) and returns its result record; null when gdb is gone or the command was aborted.
	/// context goes to the line handlers with the command, the output gdb prints for it and its result.
	/// </summary>
	public MIRecord ExecuteMI(string command, int timeout = DefaultCommandTimeout, object context = null)
	{
		if (m_gdb == null || m_exited)
			return null;

		var cmd = new PendingCommand { Command = command, Context = context };
		int token;
		lock (m_writeLock)
		{
			token = ++m_lastToken;
			lock (m_pending)
				m_pending[token] = cmd;
			OnLine(LogDirection.Tx, LogType.Command, token + command, context);
			try
			{
				m_input.WriteLine(token + command);
			}
			catch (IOException)
			{
				lock (m_pending)
					m_pending.Remove(token);
				return null;
			}
		}

		var started = DateTime.Now;
		while (!cmd.Done.WaitOne(Math.Min(timeout, 1000)))
		{
			if (m_exited)
				break;
			TimeSpan elapsed = DateTime.Now - started;
			if (OnCommandWaiting(command, false, cmd.Done, elapsed) || elapsed.TotalMilliseconds >= timeout)
				break;
		}

		lock (m_pending)
			m_pending.Remove(token);
		return cmd.Result;
	}

	/// <summary>Sends a console command through the MI interpreter and returns what it printed, line by line; null on an error result</summary>
	public List<string> ExecuteConsoleCommand(string command, out string error)
	{
		var output = new StringBuilder();
		lock (m_consoleCollectors)
			m_consoleCollectors.Add(output);
		MIRecord result;
		try
		{
			result = ExecuteMI("-interpreter-exec console " + Quote(command));
		}
		finally
		{
			lock (m_consoleCollectors)
				m_consoleCollectors.Remove(output);
		}

		error = result == null ? "GDB did not answer" : result.GetError();
		if (error != null)
			return null;
		string text;
		lock (output)
			text = output.ToString();
		return new List<string>(text.TrimEnd('\n').Split('\n'));
	}

	readonly List<StringBuilder> m_consoleCollectors = new List<StringBuilder>();

	/// <summary>Quotes a command argument as a C string when it needs it</summary>
	public static string Quote(string text)
	{
		if (text == null)
			return "\"\"";
		if (text.Length > 0 && text.IndexOfAny(new[] { ' ', '"', '\\', '\t', '\n', '\'' }) < 0)
			return text;
		var sb = new StringBuilder("\"");
		foreach (char c in text)
		{
			if (c == '"' || c == '\\')
				sb.Append('\\');
			if (c == '\n')
				sb.Append("\\n");
			else
				sb.Append(c);
		}
		return sb.Append('"').ToString();
	}

	void ReadLines(StreamReader reader, bool isStderr)
	{
		try
		{
			string line;
			while ((line = reader.ReadLine()) != null)
			{
				if (isStderr)
				{
					OnLine(LogDirection.Rx, LogType.StdErr, line);
					continue;
				}

				MIRecord record = MIRecord.Parse(line);
				if (record == null)
				{
					if (line.Trim() != "(gdb)")
					{
						string output = line;
						OnLine(LogDirection.Rx, LogType.RawGdbOutput, output);
						Post(() => OnUnrecognizedLine(output));
					}
					continue;
				}

				if (record.Kind == '^')
				{
					PendingCommand cmd = null;
					lock (m_pending)
						if (record.Token >= 0 && m_pending.TryGetValue(record.Token, out cmd))
							m_pending.Remove(record.Token);
					OnLine(LogDirection.Rx, record.Class == "error" ? LogType.Error : record.Class == "running" ? LogType.Running : record.Class == "exit" ? LogType.Exit : LogType.Done, line, cmd?.Context);
					if (cmd != null)
					{
						cmd.Result = record;
						cmd.Done.Set();
					}
					continue;
				}

				if (record.IsStream)
				{
					if (record.Kind == '~')
						lock (m_consoleCollectors)
							foreach (var output in m_consoleCollectors)
								lock (output)
									output.Append(record.Text);
					OnLine(LogDirection.Rx, record.Kind == '~' ? LogType.LogText : record.Kind == '@' ? LogType.TargetOutput : LogType.LogOutput, line, CurrentContext());
					continue;
				}

				OnLine(LogDirection.Rx, LogType.RawGdbOutput, line);
				Post(() => OnAsyncRecord(record));
			}
		}
		catch (Exception ex)
		{
			ObraVik.DiagnosticsLog.ReportException(ex, "GDB output");
		}

		if (!isStderr)
		{
			m_exited = true;
			lock (m_pending)
				foreach (var cmd in m_pending.Values)
					cmd.Done.Set();
			Post(OnGdbExited);
			lock (m_events)
			{
				m_eventsEnded = true;
				Monitor.Pulse(m_events);
			}
		}
	}

	bool m_eventsEnded;

	/// <summary>Runs an action on the event thread, after the records gdb printed before it</summary>
	protected void Post(Action action)
	{
		lock (m_events)
		{
			m_events.Enqueue(action);
			Monitor.Pulse(m_events);
		}
	}

	void DispatchEvents()
	{
		for (;;)
		{
			Action action;
			lock (m_events)
			{
				while (m_events.Count == 0)
				{
					if (m_eventsEnded)
						return;
					Monitor.Wait(m_events);
				}
				action = m_events.Dequeue();
			}

			try
			{
				action();
			}
			catch (Exception ex)
			{
				ObraVik.DiagnosticsLog.ReportException(ex, "GDB event");
			}
		}
	}

	/// <summary>True while the caller runs on the thread that reports gdb's events</summary>
	protected bool IsEventThread => Thread.CurrentThread == m_eventThread;

	/// <summary>Every line sent to or received from gdb, as it was sent or printed, with the context of the command it belongs to</summary>
	protected virtual void OnLine(LogDirection direction, LogType type, string rawLine, object context = null)
	{
	}

	/// <summary>The context of the command gdb works on (the oldest one waiting for its result): what gdb prints before that result is the command's</summary>
	object CurrentContext()
	{
		lock (m_pending)
			return m_pending.Count == 0 ? null : m_pending[m_pending.Keys.Min()].Context;
	}

	/// <summary>Asynchronous records (*, +, =), on the event thread</summary>
	protected virtual void OnAsyncRecord(MIRecord record)
	{
		m_rootContext.OnAsyncRecord(record);
	}

	/// <summary>Output that is not MI: the debugged program writes to gdb's terminal</summary>
	protected virtual void OnUnrecognizedLine(string line)
	{
	}

	protected virtual void OnGdbExited()
	{
	}

	/// <summary>Called about once a second while a command waits for its result; returning true abandons the wait</summary>
	protected virtual bool OnCommandWaiting(string command, bool isInterrupt, EventWaitHandle completedEvent, TimeSpan elapsed)
	{
		return false;
	}

	/// <summary>Writes a line to gdb's input as it is (the lines a running console command reads)</summary>
	protected void WriteRaw(string line)
	{
		lock (m_writeLock)
			try
			{
				m_input?.WriteLine(line);
			}
			catch (IOException)
			{
			}
	}

	[System.Runtime.InteropServices.DllImport("libc", EntryPoint = "kill")]
	static extern int SendSignal(int pid, int signal);

	/// <summary>Interrupts what gdb itself is doing (a frozen command), as Ctrl+C in its console would</summary>
	public bool InterruptGdb()
	{
		try
		{
			return m_gdb != null && !m_exited && SendSignal(m_gdb.Id, 2) == 0;
		}
		catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
		{
			return false;
		}
	}

	/// <summary>True once the engine asked gdb to end (so its exit is no crash)</summary>
	protected bool ExitRequested { get; private set; }

	/// <summary>Ends gdb at once</summary>
	public void KillGdb()
	{
		ExitRequested = true;
		try
		{
			if (m_gdb != null && !m_gdb.HasExited)
				m_gdb.Kill();
		}
		catch (InvalidOperationException)
		{
		}
	}

	/// <summary>Asks gdb to exit, killing it when it does not</summary>
	public virtual void Dispose()
	{
		ExitRequested = true;
		if (m_gdb == null)
			return;
		if (!m_exited)
		{
			lock (m_writeLock)
				try
				{
					m_input.WriteLine("-gdb-exit");
				}
				catch (IOException)
				{
				}
			if (!m_gdb.WaitForExit(3000))
				KillGdb();
		}
		m_gdb.WaitForExit(3000);
	}

	/// <summary>Parses an address or number as gdb prints it (0x... or decimal)</summary>
	public static ulong ParseNumber(string text)
	{
		ulong value;
		GDBController.GDBWorkaroundDatabase.ParseAddr(text, out value);
		return value;
	}

	/// <summary>
	/// A value of an MI record: a constant (Text), a tuple {a=..,b=..} or a list [..] (Items,
	/// named results or plain values).
	/// </summary>
	public class MIValue
	{
		public string Text;
		public List<KeyValuePair<string, MIValue>> Items;
		public bool IsList;

		public MIValue this[string name]
		{
			get
			{
				if (Items != null)
					foreach (var item in Items)
						if (item.Key == name)
							return item.Value;
				return null;
			}
		}

		public string GetString(string name) => this[name]?.Text;

		public int GetInt(string name, int defaultValue = 0)
		{
			int value;
			return int.TryParse(GetString(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
		}

		/// <summary>The values of a list or tuple (for a list of results, the values of the results)</summary>
		public IEnumerable<MIValue> Values
		{
			get
			{
				if (Items != null)
					foreach (var item in Items)
						yield return item.Value;
			}
		}

		public override string ToString()
		{
			if (Items == null)
				return Text == null ? "" : Text;
			var sb = new StringBuilder(IsList ? "[" : "{");
			for (int i = 0; i < Items.Count; i++)
			{
				if (i > 0)
					sb.Append(",");
				if (Items[i].Key != null)
					sb.Append(Items[i].Key).Append("=");
				sb.Append(Items[i].Value.Items == null ? "\"" + Items[i].Value.Text + "\"" : Items[i].Value.ToString());
			}
			return sb.Append(IsList ? "]" : "}").ToString();
		}
	}

	/// <summary>
	/// One line of GDB/MI output: a result record (^), an asynchronous record (* exec, + status,
	/// = notify) with an optional command token, or a stream record (~ console, @ target, &amp; log).
	/// </summary>
	public class MIRecord
	{
		public char Kind;
		public int Token = -1;
		/// <summary>done, running, error, stopped, thread-created ...; null for stream records</summary>
		public string Class;
		/// <summary>The results after the class, as one tuple (never null for result and async records)</summary>
		public MIValue Results;
		/// <summary>The unescaped text of a stream record</summary>
		public string Text;

		public bool IsStream => Kind == '~' || Kind == '@' || Kind == '&';

		/// <summary>The message of an error result; null for any other record</summary>
		public string GetError() => Class == "error" ? (Results.GetString("msg") ?? "GDB error") : null;

		/// <summary>Parses one line; null when it is no MI record (the prompt, program output)</summary>
		public static MIRecord Parse(string line)
		{
			if (string.IsNullOrEmpty(line))
				return null;
			int pos = 0;
			while (pos < line.Length && char.IsDigit(line[pos]))
				pos++;
			if (pos >= line.Length)
				return null;

			var record = new MIRecord { Kind = line[pos] };
			if (pos > 0 && !int.TryParse(line.Substring(0, pos), out record.Token))
				return null;

			try
			{
				switch (record.Kind)
				{
					case '~':
					case '@':
					case '&':
						if (pos > 0)
							return null;
						pos++;
						record.Text = ParseCString(line, ref pos);
						return pos == line.Length ? record : null;
					case '^':
					case '*':
					case '+':
					case '=':
						pos++;
						int start = pos;
						while (pos < line.Length && line[pos] != ',')
							pos++;
						record.Class = line.Substring(start, pos - start);
						if (record.Class.Length == 0 || record.Class.IndexOfAny(new[] { ' ', '"', '{', '[' }) >= 0)
							return null;
						record.Results = new MIValue { Items = new List<KeyValuePair<string, MIValue>>() };
						while (pos < line.Length)
						{
							if (line[pos] != ',')
								return null;
							pos++;
							record.Results.Items.Add(ParseResult(line, ref pos));
						}
						return record;
					default:
						return null;
				}
			}
			catch (FormatException)
			{
				return null;
			}
		}

		static KeyValuePair<string, MIValue> ParseResult(string line, ref int pos)
		{
			int start = pos;
			while (pos < line.Length && line[pos] != '=')
			{
				if (line[pos] == ',' || line[pos] == '{' || line[pos] == '[' || line[pos] == '"' || line[pos] == '}' || line[pos] == ']')
					throw new FormatException();
				pos++;
			}
			if (pos >= line.Length)
				throw new FormatException();
			string name = line.Substring(start, pos - start);
			pos++;
			return new KeyValuePair<string, MIValue>(name, ParseValue(line, ref pos));
		}

		static MIValue ParseValue(string line, ref int pos)
		{
			if (pos >= line.Length)
				throw new FormatException();
			char c = line[pos];
			if (c == '"')
				return new MIValue { Text = ParseCString(line, ref pos) };
			if (c != '{' && c != '[')
				throw new FormatException();

			char end = c == '{' ? '}' : ']';
			var value = new MIValue { Items = new List<KeyValuePair<string, MIValue>>(), IsList = c == '[' };
			pos++;
			if (pos < line.Length && line[pos] == end)
			{
				pos++;
				return value;
			}

			for (;;)
			{
				// A list holds either values or results; a tuple only results.
				if (value.IsList && pos < line.Length && (line[pos] == '"' || line[pos] == '{' || line[pos] == '['))
					value.Items.Add(new KeyValuePair<string, MIValue>(null, ParseValue(line, ref pos)));
				else
					value.Items.Add(ParseResult(line, ref pos));

				if (pos >= line.Length)
					throw new FormatException();
				if (line[pos] == end)
				{
					pos++;
					return value;
				}
				if (line[pos] != ',')
					throw new FormatException();
				pos++;
			}
		}

		/// <summary>Reads a C string starting at the opening quote, with its escapes (\n, \t, \", \\, octal \nnn)</summary>
		public static string ParseCString(string line, ref int pos)
		{
			if (pos >= line.Length || line[pos] != '"')
				throw new FormatException();
			pos++;
			var bytes = new List<byte>();
			var utf8 = Encoding.UTF8;
			while (pos < line.Length)
			{
				char c = line[pos++];
				if (c == '"')
					return utf8.GetString(bytes.ToArray());
				if (c != '\\')
				{
					bytes.AddRange(utf8.GetBytes(c.ToString()));
					continue;
				}
				if (pos >= line.Length)
					break;
				c = line[pos++];
				switch (c)
				{
					case 'n': bytes.Add((byte)'\n'); break;
					case 't': bytes.Add((byte)'\t'); break;
					case 'r': bytes.Add((byte)'\r'); break;
					case 'a': bytes.Add(7); break;
					case 'b': bytes.Add(8); break;
					case 'f': bytes.Add(12); break;
					case 'v': bytes.Add(11); break;
					case 'e': bytes.Add(27); break;
					default:
						if (c >= '0' && c <= '7')
						{
							// Up to three octal digits give one byte; gdb escapes the bytes of non-ASCII text this way.
							int value = c - '0';
							for (int i = 0; i < 2 && pos < line.Length && line[pos] >= '0' && line[pos] <= '7'; i++)
								value = value * 8 + (line[pos++] - '0');
							bytes.Add((byte)value);
						}
						else
							bytes.AddRange(utf8.GetBytes(c.ToString()));
						break;
				}
			}
			throw new FormatException();
		}
	}
}
