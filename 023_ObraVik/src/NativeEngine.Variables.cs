using System;
using System.Collections.Generic;

public partial class NativeEngine
{
	readonly List<string> m_variables = new List<string>();

	/// <summary>A gdb variable object: an expression gdb keeps evaluating, with its children</summary>
	public class VariableObject
	{
		public string Name, Expression, Type, Value;
		public int ChildCount, ThreadId, Level;
		/// <summary>The expression the variable was created for (with the path of its parents for children)</summary>
		public string FullExpression;
	}

	/// <summary>The signal or exception the program last stopped at; null before</summary>
	public ExceptionRecord LastException { get; internal set; }

	/// <summary>Creates a variable object for an expression in a frame; null with gdb's error</summary>
	public VariableObject CreateVariable(string expression, int threadId, int level, out string error, string format)
	{
		var result = ExecuteMI(string.Format("-var-create --thread {0} --frame {1} - * {2}", threadId, level, Quote(expression)));
		error = result == null ? "GDB did not answer" : result.GetError();
		if (error != null)
			return null;
		var variable = ToVariable(result.Results, expression, threadId, level);
		variable.FullExpression = expression;
		lock (m_variables)
			m_variables.Add(variable.Name);
		if (!string.IsNullOrEmpty(format))
			ExecuteMI("-var-set-format " + variable.Name + " " + format);
		return variable;
	}

	static VariableObject ToVariable(MIValue value, string expression, int threadId, int level)
	{
		return new VariableObject
		{
			Name = value.GetString("name"),
			Expression = value.GetString("exp") ?? expression,
			Type = value.GetString("type"),
			Value = value.GetString("value"),
			ChildCount = value.GetInt("numchild"),
			ThreadId = threadId,
			Level = level,
		};
	}

	public List<VariableObject> ListChildren(VariableObject parent)
	{
		var result = ExecuteMI("-var-list-children --all-values " + parent.Name);
		if (result == null || result.Class != "done")
			return null;
		var children = new List<VariableObject>();
		foreach (var child in result.Results["children"]?.Values ?? new MIValue[0])
		{
			var variable = ToVariable(child, null, parent.ThreadId, parent.Level);
			// Base classes and access groups (public, private) are children without a value of their own.
			var path = ExecuteMI("-var-info-path-expression " + variable.Name);
			variable.FullExpression = path?.Results?.GetString("path_expr");
			children.Add(variable);
		}
		return children;
	}

	/// <summary>The variable's value now (gdb re-reads it)</summary>
	public string EvaluateVariable(VariableObject variable, out string error)
	{
		var result = ExecuteMI("-var-evaluate-expression " + variable.Name);
		error = result == null ? "GDB did not answer" : result.GetError();
		return error == null ? result.Results.GetString("value") : null;
	}

	public bool AssignVariable(VariableObject variable, string value, out string error)
	{
		var result = ExecuteMI("-var-assign " + variable.Name + " " + Quote(value));
		error = result == null ? "GDB did not answer" : result.GetError();
		if (error == null)
			variable.Value = result.Results.GetString("value");
		return error == null;
	}

	/// <summary>The value of a member of an expression (expression.member, or expression-&gt;member for pointers)</summary>
	public string EvaluateMember(string expression, string member)
	{
		return EvaluateExpression("(" + expression + ")." + member, -1, -1, true) ?? EvaluateExpression("(" + expression + ")->" + member, -1, -1, true);
	}

	/// <summary>Drops the variable objects of the last stop (the IDE asks for new ones when the program stops again)</summary>
	protected void DeleteVariables()
	{
		string[] names;
		lock (m_variables)
		{
			names = m_variables.ToArray();
			m_variables.Clear();
		}
		foreach (var name in names)
			ExecuteMI("-var-delete " + name);
	}

	/// <summary>The source file and line of an address</summary>
	public bool TryGetLineOfAddress(ulong address, out string file, out int line)
	{
		file = null;
		line = 0;
		EngineCore.SourceLine[] lines = null;
		if (SourceCache.GetLineMap(null, address, address + 1)?.LinesByAddress.TryGetValue(address, out lines) != true || lines.Length == 0)
			return false;
		file = lines[0].fileName;
		line = lines[0].line;
		return file != null;
	}

	/// <summary>The instructions of the function that contains address</summary>
	public EngineCore.Instruction[] DisassembleFunction(ulong address)
	{
		var result = ExecuteMI(string.Format("-data-disassemble -a 0x{0:x} -- 0", address));
		if (result == null || result.Class != "done")
			return null;
		var instructions = new List<EngineCore.Instruction>();
		foreach (var insn in result.Results["asm_insns"]?.Values ?? new MIValue[0])
			instructions.Add(new EngineCore.Instruction { m_address = ParseNumber(insn.GetString("address")), m_function = insn.GetString("func-name"), offset = insn.GetInt("offset"), raw_opcode = insn.GetString("inst") });
		return instructions.ToArray();
	}

	/// <summary>The names of a frame's arguments and local variables</summary>
	public List<string> GetLocalNames(int threadId, int level)
	{
		var result = ExecuteMI(string.Format("-stack-list-variables --thread {0} --frame {1} --no-values", threadId, level));
		if (result == null || result.Class != "done")
			return null;
		var names = new List<string>();
		foreach (var variable in result.Results["variables"]?.Values ?? new MIValue[0])
			names.Add(variable.GetString("name"));
		return names;
	}
}
