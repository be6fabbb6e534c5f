using System;
using System.Collections.Generic;
using ObraVik.Add_In;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using ObraVikExpressions;

/// <summary>Runs on the engine once a queue of events has reached the debugger</summary>
public delegate void DebugEngineCallback(ObraVik.GDBDebugEngine engine);

/// <summary>The logs of a session that a failure report shows: the gdb conversation, and the outputs of the gdb server and of the program</summary>
public class DebugLogContext
{
	public List<GDBConsoleTextBox.GDBLine> CommandLog;
	public string GdbServerOutput, ProgramOutput;
}

/// <summary>gdb (or the gdb server a session starts) did not start; with what the server and the program printed</summary>
public class GdbStartException : Exception
{
	public readonly string GdbServerOutput, ProgramOutput;

	public GdbStartException(string message, string gdbServerOutput, string programOutput) : base(message)
	{
		GdbServerOutput = gdbServerOutput;
		ProgramOutput = programOutput;
	}
}

/// <summary>A group of registers in the Registers window ("CPU", "XMM" ...)</summary>
internal class RegisterGroupNode : IExpression
{
	readonly string m_name;
	readonly DebugStackFrame m_frame;
	readonly List<IExpression> m_registers = new List<IExpression>();
	EventHandler m_activity;

	public RegisterGroupNode(string name, DebugStackFrame frame)
	{
		m_name = name;
		m_frame = frame;
	}

	/// <summary>Adds a register; activity is told when the window lists the group's registers</summary>
	public void AddRegister(string name, string value, EventHandler activity)
	{
		m_registers.Add(new VirtualExpressionNode(name, value));
		m_activity = activity;
	}

	public int Count => m_registers.Count;

	public string ShortName => m_name;
	public string Type => "";
	public bool HasRawStringValue => false;
	public string GetRawStringValue(ExpressionValue cachedValue) => null;
	public bool IsArray => false;
	public bool IsPointer => false;
	public bool IsCharacterArray => false;
	public int Size => 0;
	public ExpressionValue Value => new ExpressionValue.Custom("");
	public AccessType AccessType => AccessType.Unspecified;
	public DataOrCode DataOrCode => DataOrCode.Data;
	public string FullNameForEvaluator => null;
	public string TryGetFullName() => null;

	public bool TrySetValue(string value, out string error)
	{
		error = "A register group has no value";
		return false;
	}

	public IExpressionChildProvider Children
	{
		get
		{
			m_activity?.Invoke(this, EventArgs.Empty);
			return new StaticChildProvider(m_registers);
		}
	}
}

/// <summary>
/// An expression or variable as the debugger's windows show it (IDebugProperty2): its name,
/// type and value in the asked radix, its children, and the editing of its value.
/// </summary>
public class FrameExpression : ObraVik.ComHelperBase, IDebugExpression2, IDebugProperty2
{
	readonly DebugSession m_session;
	readonly FrameExpression m_parent;
	readonly IExpression m_expression;
	readonly FrameEvaluator m_evaluator;

	public FrameExpression(DebugSession session, FrameExpression parent, IExpression expression, FrameEvaluator evaluator)
	{
		m_session = session;
		m_parent = parent;
		m_expression = expression;
		m_evaluator = evaluator;
	}

	public IExpression Expression => m_expression;

	/// <summary>An enumerator over the properties of several expressions</summary>
	public static IEnumDebugPropertyInfo2 CreateEnumerator(List<FrameExpression> expressions, enum_DEBUGPROP_INFO_FLAGS fields, uint radix)
	{
		var infos = new DEBUG_PROPERTY_INFO[expressions.Count];
		for (int i = 0; i < infos.Length; i++)
			infos[i] = expressions[i].BuildInfo(fields, radix);
		return new PropertyInfoEnumerator(infos, 0);
	}

	DEBUG_PROPERTY_INFO BuildInfo(enum_DEBUGPROP_INFO_FLAGS fields, uint radix)
	{
		var info = new DEBUG_PROPERTY_INFO();
		if ((fields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME) != 0)
		{
			info.bstrName = m_expression.ShortName;
			info.dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME;
		}
		if ((fields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_FULLNAME) != 0)
		{
			info.bstrFullName = m_expression.FullNameForEvaluator ?? m_expression.ShortName;
			info.dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_FULLNAME;
		}
		if ((fields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE) != 0)
		{
			info.bstrType = m_expression.Type;
			info.dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE;
		}
		if ((fields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE) != 0)
		{
			info.bstrValue = m_expression.Value?.ToString(radix == 0 ? 10 : (int)radix, false) ?? "";
			info.dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE;
		}
		if ((fields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB) != 0)
		{
			if (m_expression.Children?.ChildrenAvailable == true)
				info.dwAttrib |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_OBJ_IS_EXPANDABLE;
			if (m_expression.FullNameForEvaluator == null)
				info.dwAttrib |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_READONLY;
			if (m_expression.Value == null)
				info.dwAttrib |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_ERROR;
			info.dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB;
		}
		if ((fields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_PROP) != 0)
		{
			info.pProperty = this;
			info.dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_PROP;
		}
		return info;
	}

	#region IDebugExpression2
	public int EvaluateAsync(enum_EVALFLAGS dwFlags, IDebugEventCallback2 pExprCallback) => VSConstants.E_NOTIMPL;

	public int Abort() => VSConstants.S_OK;

	/// <summary>gdb evaluated the expression when it was parsed; the result is this property</summary>
	public int EvaluateSync(enum_EVALFLAGS dwFlags, uint dwTimeout, IDebugEventCallback2 pExprCallback, out IDebugProperty2 ppResult)
	{
		ppResult = this;
		return VSConstants.S_OK;
	}
	#endregion

	#region IDebugProperty2
	public int GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, uint dwTimeout, IDebugReference2[] rgpArgs, uint dwArgCount, DEBUG_PROPERTY_INFO[] pPropertyInfo)
	{
		pPropertyInfo[0] = BuildInfo(dwFields, dwRadix);
		return VSConstants.S_OK;
	}

	public int SetValueAsString(string pszValue, uint dwRadix, uint dwTimeout)
	{
		string error;
		return m_expression.TrySetValue(pszValue, out error) ? VSConstants.S_OK : VSConstants.E_FAIL;
	}

	public int SetValueAsReference(IDebugReference2[] rgpArgs, uint dwArgCount, IDebugReference2 pValue, uint dwTimeout) => VSConstants.E_NOTIMPL;

	public int EnumChildren(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, ref Guid guidFilter, enum_DBG_ATTRIB_FLAGS dwAttribFilter, string pszNameFilter, uint dwTimeout, out IEnumDebugPropertyInfo2 ppEnum)
	{
		var children = new List<FrameExpression>();
		var provider = m_expression.Children;
		if (provider != null)
		{
			ExpressionChildRange range;
			int count = provider.QueryChildrenCount(out range);
			if (range == null || range.Children == null || range.Children.Count < count)
				range = provider.QueryChildren(0, count);
			foreach (var child in range?.Children ?? new List<IExpression>())
				children.Add(new FrameExpression(m_session, this, m_session.ExpressionFilters.Apply(child, m_evaluator), m_evaluator));
		}
		ppEnum = CreateEnumerator(children, dwFields, dwRadix);
		return VSConstants.S_OK;
	}

	public int GetParent(out IDebugProperty2 ppParent)
	{
		ppParent = m_parent;
		return m_parent == null ? VSConstants.S_FALSE : VSConstants.S_OK;
	}

	public int GetDerivedMostProperty(out IDebugProperty2 ppDerivedMost)
	{
		ppDerivedMost = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes)
	{
		ppMemoryBytes = new MemoryBytesReader(m_session);
		return VSConstants.S_OK;
	}

	/// <summary>A pointer's memory context is where it points, any other value's where it is stored</summary>
	public int GetMemoryContext(out IDebugMemoryContext2 ppMemory)
	{
		ppMemory = null;
		string name = m_expression.FullNameForEvaluator;
		if (name == null)
			return VSConstants.S_FALSE;
		var address = m_evaluator.EvaluateExpression(m_expression.IsPointer ? name : "&(" + name + ")", null) as ExpressionValue.Integral;
		if (address == null)
			return VSConstants.S_FALSE;
		ppMemory = new BreakpointCodeContext(m_session, address.Value);
		return VSConstants.S_OK;
	}

	public int GetSize(out uint pdwSize)
	{
		pdwSize = (uint)m_expression.Size;
		return VSConstants.S_OK;
	}

	public int GetReference(out IDebugReference2 ppReference)
	{
		ppReference = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetExtendedInfo(ref Guid guidExtendedInfo, out object pExtendedInfo)
	{
		pExtendedInfo = null;
		return VSConstants.E_NOTIMPL;
	}
	#endregion

	class PropertyInfoEnumerator : IEnumDebugPropertyInfo2
	{
		readonly DEBUG_PROPERTY_INFO[] m_items;
		uint m_position;

		public PropertyInfoEnumerator(DEBUG_PROPERTY_INFO[] items, uint position)
		{
			m_items = items;
			m_position = position;
		}

		public int Next(uint celt, DEBUG_PROPERTY_INFO[] rgelt, out uint pceltFetched)
		{
			pceltFetched = 0;
			while (pceltFetched < celt && m_position < m_items.Length)
				rgelt[pceltFetched++] = m_items[m_position++];
			return pceltFetched == celt ? VSConstants.S_OK : VSConstants.S_FALSE;
		}

		public int Skip(uint celt)
		{
			m_position = Math.Min(m_position + celt, (uint)m_items.Length);
			return VSConstants.S_OK;
		}

		public int Reset()
		{
			m_position = 0;
			return VSConstants.S_OK;
		}

		public int Clone(out IEnumDebugPropertyInfo2 ppEnum)
		{
			ppEnum = new PropertyInfoEnumerator(m_items, m_position);
			return VSConstants.S_OK;
		}

		public int GetCount(out uint pcelt)
		{
			pcelt = (uint)m_items.Length;
			return VSConstants.S_OK;
		}
	}
}
