using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using ObraVikExpressions;

/// <summary>Evaluates expressions in one frame of one thread, for expression objects and filters</summary>
public class FrameEvaluator : IExpressionEvaluator2
{
	readonly DebugSession m_session;
	public readonly int ThreadId, Level;

	public FrameEvaluator(DebugSession session, int threadId, int level)
	{
		m_session = session;
		ThreadId = threadId;
		Level = level;
	}

	NativeEngine Engine => m_session.GetController();

	public ExpressionValue EvaluateExpression(string exp, string typeHint)
	{
		string value = Engine?.EvaluateExpression(exp, ThreadId, Level, true);
		return value == null ? null : ExpressionValueNode.Parse(value, m_session.ValueFormats.Parse(typeHint, Engine.GetStatus()), Engine.GetStatus().AddressSize);
	}

	public IExpression CreateExpression(string exp, bool filter = false)
	{
		string error;
		var variable = Engine?.CreateVariable(exp, ThreadId, Level, out error, null);
		if (variable == null)
			return null;
		IExpression expression = new ExpressionValueNode(m_session, variable, false, exp, null);
		return filter ? m_session.ExpressionFilters.Apply(expression, this) : expression;
	}

	public ExpressionValue EvaluateSubExpression(IExpression exp, string subexp, string typeHint)
	{
		string parent = exp.FullNameForEvaluator;
		return parent == null ? null : EvaluateExpression("(" + parent + ")" + subexp, typeHint);
	}

	public byte[] ReadMemory(ulong address, int byteCount)
	{
		uint status = 1;
		var data = Engine?.ReadMemory(address, byteCount, out status);
		return status == 0 ? data : null;
	}

	public void WriteMemory(ulong address, byte[] data)
	{
		Engine?.WriteMemoryBytes(address, data, data.Length);
	}

	/// <summary>The type a typedef names ("whatis" of the type); null when gdb does not know it</summary>
	public string TryResolveTypedef(string type)
	{
		string error;
		var lines = Engine?.ExecuteConsoleCommand("whatis " + type, out error);
		if (lines == null || lines.Count == 0 || !lines[0].StartsWith("type = "))
			return null;
		return lines[0].Substring("type = ".Length).Trim();
	}
}

/// <summary>An expression of the debugged program as a gdb variable object, with its children</summary>
public class ExpressionValueNode : IExpression
{
	readonly DebugSession m_session;
	readonly NativeEngine.VariableObject m_variable;
	readonly string m_name;
	readonly ExpressionValueNode m_parent;

	public ExpressionValueNode(DebugSession session, NativeEngine.VariableObject variable, bool isChild, string name, ExpressionValueNode parent)
	{
		m_session = session;
		m_variable = variable;
		m_name = name ?? variable.Expression;
		m_parent = parent;
	}

	/// <summary>
	/// Reads a value as gdb prints it: a number (decimal or 0x hex, perhaps followed by more, as
	/// in "97 'a'" or "0x4005d6 &lt;main&gt;") becomes an integral value of the target's width,
	/// anything else is kept as it is.
	/// </summary>
	public static ExpressionValue Parse(string text, m5.a format, int addressSize)
	{
		if (text == null)
			return null;
		var match = Regex.Match(text, @"^(-?)(0x[0-9a-fA-F]+|[0-9]+)(\s.*)?$");
		ulong value;
		if (!match.Success)
			return new ExpressionValue.Composite(text);
		bool hex = match.Groups[2].Value.StartsWith("0x");
		if (!(hex ? ulong.TryParse(match.Groups[2].Value.Substring(2), NumberStyles.HexNumber, null, out value) : ulong.TryParse(match.Groups[2].Value, out value)))
			return new ExpressionValue.Composite(text);
		bool negative = match.Groups[1].Length > 0;
		if (negative)
			value = 0 - value;
		int bits = hex ? addressSize * 8 : 64;
		return new ExpressionValue.Integral(value, negative, bits, hex || format?.ForceHex == true, match.Groups[3].Success ? match.Groups[3].Value : null);
	}

	public string ShortName => m_name;
	public string Type => m_variable.Type;
	public bool HasRawStringValue => true;
	public string GetRawStringValue(ExpressionValue cachedValue) => cachedValue?.ToString() ?? m_variable.Value;
	public bool IsArray => m_variable.Type?.TrimEnd().EndsWith("]") == true;
	public bool IsPointer => m_variable.Type?.TrimEnd().EndsWith("*") == true;
	public bool IsCharacterArray => IsArray && Regex.IsMatch(m_variable.Type, @"^(const )?(unsigned |signed )?char \[");
	public int Size => 0;

	public ExpressionValue Value
	{
		get
		{
			var engine = m_session.GetController();
			string error;
			string text = engine == null ? m_variable.Value : engine.EvaluateVariable(m_variable, out error) ?? m_variable.Value;
			return Parse(text, null, engine?.GetStatus().AddressSize ?? IntPtr.Size);
		}
	}

	public AccessType AccessType => AccessType.Unspecified;
	public DataOrCode DataOrCode => DataOrCode.Data;
	public string FullNameForEvaluator => m_variable.FullExpression;
	public string TryGetFullName() => m_variable.FullExpression;

	public bool TrySetValue(string value, out string error)
	{
		var engine = m_session.GetController();
		if (engine == null)
		{
			error = "The program is not being debugged";
			return false;
		}
		return engine.AssignVariable(m_variable, value, out error);
	}

	public IExpressionChildProvider Children => m_variable.ChildCount > 0 ? new StaticChildProvider(ListChildren()) : null;

	List<IExpression> ListChildren()
	{
		var result = new List<IExpression>();
		var engine = m_session.GetController();
		foreach (var child in engine?.ListChildren(m_variable) ?? new List<NativeEngine.VariableObject>())
		{
			// gdb groups the members of a C++ class by access (public, private, protected); their members are shown directly.
			if (child.Type == null && child.FullExpression == null && child.ChildCount > 0)
				result.AddRange(new ExpressionValueNode(m_session, child, true, null, this).ListChildren());
			else
				result.Add(new ExpressionValueNode(m_session, child, true, child.Expression, this));
		}
		return result;
	}
}

/// <summary>The value formats of the expression windows (",x" and the like after an expression)</summary>
public class m5
{
	/// <summary>A value format: hexadecimal or the window's radix</summary>
	public class a
	{
		public bool ForceHex;
		public int AddressSize;
	}

	/// <summary>Reads a format specifier ("x", "X", "h" for hex; anything else keeps the radix)</summary>
	public a Parse(string format, EngineCore.Status status)
	{
		string specifier = (format ?? "").Trim().TrimStart(',');
		return new a { ForceHex = specifier == "x" || specifier == "X" || specifier == "h", AddressSize = status?.AddressSize ?? IntPtr.Size };
	}
}

/// <summary>The expression filters of a session (visualizers that show an expression another way)</summary>
public class ExpressionFilterSet
{
	public readonly List<ExpressionFilterRecord> Filters = new List<ExpressionFilterRecord>();

	/// <summary>How many filters the session applies (the expression windows ask again after a reload)</summary>
	public int Reload()
	{
		lock (Filters)
			return Filters.Count;
	}

	/// <summary>The expression as the best-scoring filter shows it; unchanged when none applies</summary>
	public IExpression Apply(IExpression expression, IExpressionEvaluator evaluator)
	{
		IExpressionFilter best = null;
		int bestScore = int.MinValue;
		lock (Filters)
			foreach (var record in Filters)
			{
				int score;
				if (record.Filter.Probe(expression, evaluator, out score) && score > bestScore)
				{
					best = record.Filter;
					bestScore = score;
				}
			}
		return best?.Attach(expression, evaluator) ?? expression;
	}
}

/// <summary>Shows raw register contents (hex text) as the floating-point and integer lanes of vector registers</summary>
public static class ValueFormatter
{
	/// <summary>True for "0x" and hex digits; digits is how many digits follow the prefix</summary>
	public static bool TryGetHexDigitCount(string text, out int digits)
	{
		digits = 0;
		if (text == null || !text.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase) || text.Length == 2)
			return false;
		for (int i = 2; i < text.Length; i++)
			if (!Uri.IsHexDigit(text[i]))
				return false;
		digits = text.Length - 2;
		return true;
	}

	static ulong ParseHex(string text)
	{
		if (text.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
			text = text.Substring(2);
		return ulong.Parse(text, NumberStyles.HexNumber);
	}

	/// <summary>Up to 32 bits as a single-precision number</summary>
	public static string FormatAsSingle(string hex) => BitConverter.ToSingle(BitConverter.GetBytes((uint)ParseHex(hex)), 0).ToString(CultureInfo.InvariantCulture);

	/// <summary>64 bits as a double-precision number</summary>
	public static string FormatAsDouble(string hex) => BitConverter.Int64BitsToDouble((long)ParseHex(hex)).ToString(CultureInfo.InvariantCulture);

	/// <summary>64 bits as two single-precision lanes, the lower lane first</summary>
	public static IEnumerable<string> FormatAsSingles(string hex)
	{
		ulong value = ParseHex(hex);
		yield return FormatAsSingle("0x" + (value & 0xFFFFFFFF).ToString("x"));
		yield return FormatAsSingle("0x" + (value >> 32).ToString("x"));
	}

	/// <summary>64 bits as an unsigned integer</summary>
	public static string FormatAsUInt64(string hex) => ParseHex(hex).ToString(CultureInfo.InvariantCulture);
}
