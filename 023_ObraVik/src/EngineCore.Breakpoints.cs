using System;
using System.Collections.Generic;
using System.Threading;

public partial class EngineCore
{
	/// <summary>
	/// The breakpoints of one debugged program, as gdb numbers them. Entries follow gdb's
	/// breakpoint records (created, modified as libraries load, deleted); pass counts and
	/// "when changed" conditions are applied here when a breakpoint is hit.
	/// </summary>
	public class MIContext
	{
		readonly EngineCore m_engine;
		readonly Dictionary<int, BreakpointEntry> m_entries = new Dictionary<int, BreakpointEntry>();
		BreakpointsChangedHandler m_changedHandlers;

		public delegate void BreakpointsChangedHandler(List<BreakpointEntry> changed, BreakpointBatch batch, bool onEngineThread);

		internal MIContext(EngineCore engine)
		{
			m_engine = engine;
		}

		public enum BreakpointKind
		{
			Software,
			Hardware,
		}

		public enum PassCountMode
		{
			None,
			EqualOrGreater,
			Equal,
			Modulo,
		}

		/// <summary>One gdb breakpoint (or watchpoint) and the addresses it is bound to</summary>
		public class BreakpointEntry
		{
			internal int Number;
			/// <summary>The IDE object that created the breakpoint; null for the engine's own</summary>
			public object Owner;
			/// <summary>The source file as the IDE named it</summary>
			public string FileName;
			public BreakpointKind Kind;
			internal bool Enabled = true, IsData, Temporary;
			/// <summary>gdb's count of hits ("times"), and the part of it before the IDE last set the count</summary>
			internal int GdbTimes, HitCountOffset;
			internal PassCountMode PassMode;
			internal int PassCount;
			internal string ChangeExpression, LastChangeValue;
			internal readonly List<BoundLocation> Locations = new List<BoundLocation>();

			/// <summary>Whether gdb found at least one address for it</summary>
			public bool IsBound()
			{
				lock (Locations)
					return Locations.Count > 0;
			}

			public IEnumerable<BoundLocation> GetLocations()
			{
				lock (Locations)
					return Locations.ToArray();
			}

			public bool IsEnabled() => Enabled;

			public int GetHitCount() => GdbTimes - HitCountOffset;

			public void SetHitCount(int count) => HitCountOffset = GdbTimes - count;

			public bool IsDataBreakpoint() => IsData;
		}

		/// <summary>One address of a breakpoint</summary>
		public class BoundLocation
		{
			/// <summary>The breakpoint; null once it is deleted</summary>
			public BreakpointEntry Parent;
			public ulong Address;
			/// <summary>The IDE object that shows this location</summary>
			public object Tag;
			internal string Number;
		}

		public void AddBreakpointsChangedHandler(BreakpointsChangedHandler handler) => m_changedHandlers += handler;

		public BreakpointEntry CreateLineBreakpoint(string path, int line, bool notifyChanges)
		{
			return Insert("-f " + Quote(path.Replace('\\', '/') + ":" + line), false);
		}

		public BreakpointEntry CreateFunctionBreakpoint(string function, int offset)
		{
			if (offset == 0)
				return Insert("-f " + Quote(function), false);
			// An offset in lines from the function start: the breakpoint goes to the line it names.
			var entry = Insert("-f " + Quote(function), false);
			var lines = entry == null ? null : m_engine.ExecuteConsoleCommand("info line " + function, out string error);
			if (lines == null || lines.Count == 0)
				return entry;
			int lineNumber;
			var match = System.Text.RegularExpressions.Regex.Match(lines[0], "^Line ([0-9]+) of \"([^\"]+)\"");
			if (!match.Success || !int.TryParse(match.Groups[1].Value, out lineNumber))
				return entry;
			DeleteBreakpoint(entry);
			return CreateLineBreakpoint(match.Groups[2].Value, lineNumber + offset, false);
		}

		public BreakpointEntry CreateAddressBreakpoint(ulong address, bool hardware)
		{
			return Insert((hardware ? "-h " : "") + "*0x" + address.ToString("x"), false);
		}

		public BreakpointEntry CreateExpressionBreakpoint(string expression)
		{
			return Insert("-f " + Quote(expression), false);
		}

		/// <summary>A data breakpoint on an expression: both flags set watches reads, neither any access, only the second writes</summary>
		public BreakpointEntry CreateDataBreakpoint(string expression, bool notOnAnyAccess, bool notOnWrite)
		{
			string mode = !notOnAnyAccess ? "-a " : notOnWrite ? "-r " : "";
			var result = m_engine.ExecuteMI("-break-watch " + mode + Quote(expression));
			if (result == null || result.Class != "done")
				return null;
			var tuple = result.Results["wpt"] ?? result.Results["hw-awpt"] ?? result.Results["hw-rwpt"];
			var entry = new BreakpointEntry { Number = tuple.GetInt("number"), IsData = true };
			lock (m_entries)
				m_entries[entry.Number] = entry;
			// A watchpoint has no code address; its location stands for the watched expression.
			lock (entry.Locations)
				entry.Locations.Add(new BoundLocation { Parent = entry, Number = entry.Number.ToString() });
			return entry;
		}

		/// <summary>Sets a breakpoint on a function for the engine itself (not shown in the IDE)</summary>
		public bool TryCreateFunctionBreakpoint(string function, out string error, bool temporary)
		{
			var result = m_engine.ExecuteMI("-break-insert " + (temporary ? "-t " : "") + Quote(function));
			error = result == null ? "GDB did not answer" : result.GetError();
			if (error != null)
				return false;
			UpdateEntry(result.Results["bkpt"], false).Temporary = temporary;
			return true;
		}

		BreakpointEntry Insert(string location, bool temporary)
		{
			var result = m_engine.ExecuteMI("-break-insert " + (temporary ? "-t " : "") + location);
			if (result == null || result.Class != "done")
				return null;
			return UpdateEntry(result.Results["bkpt"], false);
		}

		public bool DeleteBreakpoint(BreakpointEntry entry)
		{
			var result = m_engine.ExecuteMI("-break-delete " + entry.Number);
			if (result == null || result.Class != "done")
				return false;
			Forget(entry.Number);
			return true;
		}

		/// <summary>Enables or disables the whole breakpoint, or one of its locations</summary>
		public bool SetBreakpointEnabled(BreakpointEntry entry, bool enable, BoundLocation location)
		{
			string number = location?.Number ?? entry.Number.ToString();
			var result = m_engine.ExecuteMI((enable ? "-break-enable " : "-break-disable ") + number);
			if (result == null || result.Class != "done")
				return false;
			if (location == null)
				entry.Enabled = enable;
			return true;
		}

		/// <summary>Sets the condition; with whenChanged the breakpoint stops only when the expression's value changes</summary>
		public bool SetBreakpointCondition(BreakpointEntry entry, string condition, bool whenChanged)
		{
			entry.ChangeExpression = whenChanged ? condition : null;
			entry.LastChangeValue = null;
			string command = "-break-condition " + entry.Number;
			if (!whenChanged && !string.IsNullOrEmpty(condition))
				command += " " + condition;
			var result = m_engine.ExecuteMI(command);
			return result != null && result.Class == "done";
		}

		public bool SetPassCount(BreakpointEntry entry, PassCountMode mode, int count)
		{
			entry.PassMode = mode;
			entry.PassCount = count;
			return ApplyHitCount(entry);
		}

		/// <summary>Lets gdb skip the hits before an "equal or greater" pass count itself; called again when the hit count is reset</summary>
		public bool ApplyHitCount(BreakpointEntry entry)
		{
			int ignore = entry.PassMode == PassCountMode.EqualOrGreater ? Math.Max(0, entry.PassCount - entry.GetHitCount() - 1) : 0;
			var result = m_engine.ExecuteMI("-break-after " + entry.Number + " " + ignore);
			return result != null && result.Class == "done";
		}

		/// <summary>True when no breakpoint has an address (also when there is none)</summary>
		public bool AreAllBreakpointsPending()
		{
			lock (m_entries)
				foreach (var entry in m_entries.Values)
					if (!entry.Temporary && entry.IsBound())
						return false;
			return true;
		}

		/// <summary>Every breakpoint, watchpoint and catchpoint gdb has</summary>
		public List<BreakpointEntry> GetBreakpoints()
		{
			lock (m_entries)
				return new List<BreakpointEntry>(m_entries.Values);
		}

		public BreakpointEntry FindByNumber(int number)
		{
			lock (m_entries)
			{
				m_entries.TryGetValue(number, out BreakpointEntry entry);
				return entry;
			}
		}

		/// <summary>
		/// Decides whether a hit is shown (gdb has counted it already): pass counts and "when
		/// changed" conditions that are not met let the program go on.
		/// </summary>
		internal bool OnBreakpointHit(BreakpointEntry entry, int threadId)
		{
			int hits = entry.GetHitCount();
			if (entry.ChangeExpression != null)
			{
				string value = m_engine.EvaluateExpression(entry.ChangeExpression, threadId, 0, true);
				bool changed = entry.LastChangeValue != null && value != entry.LastChangeValue;
				entry.LastChangeValue = value;
				if (!changed)
					return false;
			}

			switch (entry.PassMode)
			{
				case PassCountMode.EqualOrGreater:
					return hits >= entry.PassCount;
				case PassCountMode.Equal:
					return hits == entry.PassCount;
				case PassCountMode.Modulo:
					return entry.PassCount <= 0 || hits % entry.PassCount == 0;
				default:
					return true;
			}
		}

		internal void OnAsyncRecord(MIRecord record)
		{
			if (record.Kind != '=')
				return;
			if (record.Class == "breakpoint-modified" || record.Class == "breakpoint-created")
			{
				var tuple = record.Results["bkpt"];
				if (tuple != null && (record.Class == "breakpoint-modified" || FindByNumber(tuple.GetInt("number")) == null))
					UpdateEntry(tuple, true);
			}
			else if (record.Class == "breakpoint-deleted")
				Forget(record.Results.GetInt("id"));
		}

		void Forget(int number)
		{
			BreakpointEntry entry;
			lock (m_entries)
			{
				if (!m_entries.TryGetValue(number, out entry))
					return;
				m_entries.Remove(number);
			}
			lock (entry.Locations)
			{
				foreach (var location in entry.Locations)
					location.Parent = null;
				entry.Locations.Clear();
			}
		}

		/// <summary>Creates or updates the entry of a bkpt tuple; its locations keep their objects by address</summary>
		BreakpointEntry UpdateEntry(MIValue bkpt, bool notify)
		{
			int number = bkpt.GetInt("number");
			BreakpointEntry entry;
			lock (m_entries)
			{
				if (!m_entries.TryGetValue(number, out entry))
					m_entries[number] = entry = new BreakpointEntry { Number = number };
			}
			entry.Enabled = bkpt.GetString("enabled") != "n";
			entry.GdbTimes = bkpt.GetInt("times", entry.GdbTimes);
			if (bkpt.GetString("disp") == "del")
				entry.Temporary = true;

			var addresses = new List<KeyValuePair<string, ulong>>();
			var locations = bkpt["locations"];
			if (locations != null)
			{
				foreach (var location in locations.Values)
					if (IsAddress(location.GetString("addr")))
						addresses.Add(new KeyValuePair<string, ulong>(location.GetString("number"), ParseNumber(location.GetString("addr"))));
			}
			else if (IsAddress(bkpt.GetString("addr")))
				addresses.Add(new KeyValuePair<string, ulong>(number.ToString(), ParseNumber(bkpt.GetString("addr"))));

			bool changed = false;
			lock (entry.Locations)
			{
				var old = new List<BoundLocation>(entry.Locations);
				entry.Locations.Clear();
				foreach (var address in addresses)
				{
					var existing = old.Find(l => l.Address == address.Value);
					if (existing != null)
						old.Remove(existing);
					else
						changed = true;
					entry.Locations.Add(existing ?? new BoundLocation { Parent = entry, Address = address.Value, Number = address.Key });
				}
				changed |= old.Count > 0;
			}

			if (notify && changed && m_changedHandlers != null)
			{
				using (var batch = new BreakpointBatch())
					m_changedHandlers(new List<BreakpointEntry> { entry }, batch, false);
			}
			return entry;
		}

		static bool IsAddress(string addr) => addr != null && addr.StartsWith("0x");
	}
}

/// <summary>
/// A set of breakpoint changes handed to the IDE. Everyone who keeps it past the handler call takes
/// a reference (AddRef) and disposes it when done; Completed is set when the last one is released.
/// </summary>
public class BreakpointBatch : IDisposable
{
	int m_references = 1;
	public readonly ManualResetEvent Completed = new ManualResetEvent(false);

	public BreakpointBatch AddRef()
	{
		Interlocked.Increment(ref m_references);
		return this;
	}

	void IDisposable.Dispose()
	{
		if (Interlocked.Decrement(ref m_references) == 0)
			Completed.Set();
	}

	public void Dispose() => ((IDisposable)this).Dispose();
}
