using System;
using System.Collections;
using System.Collections.Generic;
using ObraVikExtensibility;

/// <summary>Which parts of ItemEntry and ItemDetails are filled (the thread property bits above the basic ones)</summary>
[Flags]
public enum ItemFlags : uint
{
	None = 0,
	Mask64 = 64,
	Mask128 = 128,
	Mask256 = 256,
}

/// <summary>The extended properties of a thread, as DebugThread.Lookup fills them</summary>
public class ItemEntry
{
	public ItemFlags Attributes;
	public uint Size, Offset, Count, Kind;
	public string Name, Path, Owner, Description;
	public ChoiceKind Timestamp;
}

/// <summary>The extended properties of a thread as the debugger reads them (DebugThread.GetItem)</summary>
public class ItemDetails
{
	public ItemFlags Attributes;
	public uint Size, Offset, Length, Kind, Index;
	public string Name, Path, Owner, Description;
	public ChoiceKind Timestamp;
}

/// <summary>A thread's extended properties</summary>
public interface IDetailsProvider
{
	int GetItem(uint fields, out ItemDetails details);
	int Lookup(uint fields, out ItemEntry threadState);
}

/// <summary>A thread's display name and the flags the debugger keeps for it</summary>
public interface IItemList
{
	int ClearItems();
	int GetCount2(out uint count);
	int GetItemName(out string ppszLocation);
	int RemoveItem(uint index);
	int AddItem(string priority);
}

/// <summary>A stack frame of gdb as extensions and the AD7 frame see it</summary>
public class NativeFrameHolder : IStackFrame
{
	readonly DebugSession m_session;
	readonly int m_threadId;
	public readonly NativeEngine.FrameRecord Record;

	static readonly Guid CppLanguageGuid = new Guid("3a12d0b7-c26c-11d0-b442-00a0244a1dd2");

	public NativeFrameHolder(DebugSession session, int threadId, NativeEngine.FrameRecord record)
	{
		m_session = session;
		m_threadId = threadId;
		Record = record;
	}

	public KeyValuePair<string, int> FileAndLine
	{
		get
		{
			string file = Record.FullPath ?? Record.File;
			if (file == null)
				return new KeyValuePair<string, int>(null, 0);
			return new KeyValuePair<string, int>(m_session.GetPathMapper().MapPath(file, m_session.GetImageOffset(), m_session.GetSlideAddresses(), false), Record.Line);
		}
	}

	public string FunctionName => Record.Function == "??" ? null : Record.Function;
	public int Level => Record.Level;
	public ulong Address => Record.Address;
	public string ModuleName => Record.Module?.Path;
	public bool IsPseudoFrame => false;

	public KeyValuePair<string, Guid> GetLanguageNameAndGUID()
	{
		return FileAndLine.Key == null ? new KeyValuePair<string, Guid>(null, Guid.Empty) : new KeyValuePair<string, Guid>("C++", CppLanguageGuid);
	}

	public object CreateExpressionObject(string pszCode, string originalCode, out string error)
	{
		var engine = m_session.GetController();
		if (engine == null)
		{
			error = "The program is not being debugged";
			return null;
		}
		var variable = engine.CreateVariable(pszCode, m_threadId, Level, out error, null);
		if (variable == null)
			return null;
		return new ExpressionValueNode(m_session, variable, false, originalCode ?? pszCode, null);
	}

	public IEnumerable GetLocals()
	{
		var engine = m_session.GetController();
		var names = engine?.GetLocalNames(m_threadId, Level);
		if (names == null)
			return null;
		var locals = new List<ExpressionValueNode>();
		foreach (var name in names)
		{
			string error;
			var variable = engine.CreateVariable(name, m_threadId, Level, out error, null);
			if (variable != null)
				locals.Add(new ExpressionValueNode(m_session, variable, false, name, null));
		}
		return locals;
	}
}

/// <summary>
/// How the threads and frames of the engine reach the licence data that the package receives
/// (ChecksumHost and ProtocolHooks): the frames of a session hand on what the licence session
/// delivered.
/// </summary>
public static class NativeBridge
{
	/// <summary>Builds the licence tables from the data delivered so far</summary>
	public static void Prepare()
	{
		ChecksumHost.CheckState.Touch();
		ProtocolHooks.ChecksumTable.Touch();
	}

	/// <summary>What the licence session delivered; null when no session runs</summary>
	public static byte[] TakeDeliveredData() => CallbackRegistry.Data;

	/// <summary>Hands the licence session's data to the package's receiver</summary>
	public static void Deliver(byte[] data) => ChecksumHost.DataCallback?.Invoke(data);
}
