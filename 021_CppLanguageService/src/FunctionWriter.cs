/*
 * Generates C++ function text from a stub description. BuildFunction assembles an optional run of
 * member declarations, then a declaration or definition head, then an optional initializer list
 * and braces, and returns them as a SourceText built from a list of SourceText.i items. Each
 * parameter type goes through SelectType, which picks one entry from a list of tagged type
 * strings, and then through FormatType, which applies the engine's argument passing and pointer
 * spacing settings. Parameter names come from the Layout when one is given, or else from
 * GenerateParameterNames.
 */
using System.Collections.Generic;
using CppEngine.Statements;
using ObraVik;
using Dravidor;
using System.Linq;
using CppLanguageService;

internal class FunctionWriter
{
	/// <summary>
	/// Each ArgumentSlot.Index points into the parameter list, and through it into ParameterNames
	/// or the generated names.
	/// </summary>
	public class Layout
	{
		public struct ArgumentSlot
		{
			public string Text;

			public int Index;
		}

		public struct BaseInitializer
		{
			public string TypeName;

			public ArgumentSlot[] Arguments;
		}

		public BaseInitializer[] BaseInitializers;

		public string[] ParameterNames;

		public ArgumentSlot[] FieldInitializers;

		public ArgumentSlot[] Assignments;
	}

	private string functionName;

	private CppEngine2 engine;

	public bool Enabled = true;

	public FunctionWriter(string name, CppEngine2 engine)
	{
		functionName = name;
		this.engine = engine;
	}

	public SourceText BuildFunction(StubModifiers flags, string[] returnTypes, StubDescription.Argument[] parameters, bool withBody, string indent, string prefix, Layout layout = null)
	{
		bool isConst = (flags & StubModifiers.Const) != 0;
		bool isVirtual = (flags & StubModifiers.Virtual) != 0;
		bool isStatic = (flags & StubModifiers.Static) != 0;
		List<SourceText.i> result = new List<SourceText.i>();
		string[] parameterTypes = FunctionalHelpers.ConvertAll<StubDescription.Argument, string>(parameters, GetParameterType);
		SourceText.i item = new SourceText.i(0);
		// Each assignment slot becomes its own item placed before the head: prefix, the type of
		// parameter Index, the slot text, then ';'.
		if (layout != null && layout.Assignments != null)
		{
			foreach (Layout.ArgumentSlot assignment in layout.Assignments)
			{
				if (!string.IsNullOrEmpty(prefix))
				{
					item.b.Add(new SourceText.c(prefix));
				}
				item.b.Add(new SourceText.c(parameterTypes[assignment.Index]));
				item.b.Add(new SourceText.h(assignment.Text));
				item.b.Add(new SourceText.c(";"));
				result.Add(item);
				item = new SourceText.i(0);
			}
			result.Add(item);
			item = new SourceText.i(0);
		}
		if (!string.IsNullOrEmpty(prefix))
		{
			item.b.Add(new SourceText.c(prefix));
		}
		if (isStatic)
		{
			item.b.Add(new SourceText.c("static "));
		}
		else if (isVirtual)
		{
			item.b.Add(new SourceText.c("virtual "));
		}
		if (returnTypes != null)
		{
			string value = FormatType(SelectType(returnTypes, false), false);
			item.b.Add(new SourceText.c(value));
		}
		item.b.Add(new SourceText.c(functionName + "("));
		string[] array = null;
		if (layout != null && layout.ParameterNames != null)
		{
			array = layout.ParameterNames;
		}
		else
		{
			array = GenerateParameterNames(parameters);
		}
		// Sums e.Length over the parts added to the head so far and subtracts the prefix length.
		// With EnableParenthesisBasedIndentation, each wrapped argument line gets this many spaces
		// after the prefix; otherwise it gets indent.
		int num = 0;
		foreach (SourceText.a part in item.b)
		{
			num += part.e.Length;
		}
		num -= prefix.Length;
		string text = engine.Settings.Formatting.Indentation.EnableParenthesisBasedIndentation ? new string(' ', num) : indent;
		for (int l2 = 0; l2 < parameters.Length; l2++)
		{
			if (l2 != 0)
			{
				item.b.Add(new SourceText.c(","));
				if (engine.Settings.Refactoring.OneLinePerArgument)
				{
					result.Add(item);
					item = new SourceText.i(0);
					item.b.Add(new SourceText.c(prefix + text));
				}
				else
				{
					item.b.Add(new SourceText.c(" "));
				}
			}
			item.b.Add(new SourceText.c(parameterTypes[l2]));
			// With a layout, the name is added as SourceText.c, otherwise as SourceText.h. In both
			// cases array must hold a name for every parameter.
			if (layout != null)
			{
				item.b.Add(new SourceText.c(array[l2]));
			}
			else
			{
				item.b.Add(new SourceText.h(array[l2]));
			}
		}
		item.b.Add(new SourceText.c(")"));
		if (isConst)
		{
			item.b.Add(new SourceText.c(" const"));
		}
		if (withBody)
		{
			if (layout != null)
			{
				// flag makes separators lead the next line. flag2 stays true until the first
				// initializer is written, so the first entry gets ':' and every later entry gets
				// ','.
				bool flag = engine.Settings.Formatting.NewLines.MemberInitializers == StatementFormattingSettings.MemberInitializerLayout.StartLinesWithCommas;
				bool flag2 = true;
				if (layout.BaseInitializers != null)
				{
					Layout.BaseInitializer[] array2 = layout.BaseInitializers;
					for (int l3 = 0; l3 < array2.Length; l3++)
					{
						Layout.BaseInitializer initializer = array2[l3];
						string value2 = flag2 ? ":" : ",";
						// With StartLinesWithCommas, the separator leads the next line. Otherwise it trails
						// the current line.
						if (!flag)
						{
							item.b.Add(new SourceText.c(value2));
						}
						result.Add(item);
						item = new SourceText.i(0);
						item.b.Add(new SourceText.c(prefix + indent + (flag ? value2 + " " : "") + initializer.TypeName + "("));
						flag2 = false;
						bool flag3 = true;
						Layout.ArgumentSlot[] arguments = initializer.Arguments;
						foreach (Layout.ArgumentSlot argument in arguments)
						{
							if (flag3)
							{
								flag3 = false;
							}
							else
							{
								item.b.Add(new SourceText.c(", "));
							}
							// A negative Index has no parameter to forward, so the slot text is
							// written inside a comment in place of a name.
							if (argument.Index < 0)
							{
								item.b.Add(new SourceText.h("/*TODO: " + argument.Text + "*/"));
							}
							else
							{
								item.b.Add(new SourceText.h(array[argument.Index]));
							}
						}
						item.b.Add(new SourceText.c(")"));
					}
				}
				// Field initializers and assignments become 'text(name)' entries and continue the
				// same ':' and ',' sequence after any base initializers.
				foreach (Layout.ArgumentSlot item3 in FunctionalHelpers.Concat<Layout.ArgumentSlot>(new IEnumerable<Layout.ArgumentSlot>[] { layout.FieldInitializers, layout.Assignments }))
				{
					string value3 = flag2 ? ":" : ",";
					if (!flag)
					{
						item.b.Add(new SourceText.c(value3));
					}
					result.Add(item);
					flag2 = false;
					item = new SourceText.i(0);
					item.b.Add(new SourceText.c(prefix + indent + (flag ? value3 + " " : "") + item3.Text + "("));
					item.b.Add(new SourceText.h(array[item3.Index]));
					item.b.Add(new SourceText.c(")"));
				}
			}
			// With NewLineMode.Remove, the opening brace stays on the head's line; otherwise it
			// gets its own item. The closing brace always gets its own item, which is added last.
			if (engine.Settings.Formatting.NewLines.Functions == StatementFormattingSettings.NewLineMode.Remove)
			{
				item.b.Add(new SourceText.c(" {"));
			}
			else
			{
				result.Add(item);
				item = new SourceText.i(0, new string[] { "-" + prefix + "{" });
			}
			result.Add(item);
			item = new SourceText.i(0, new string[] { "-" + prefix + "}" });
		}
		else
		{
			item.b.Add(new SourceText.c(";"));
		}
		result.Add(item);
		return new SourceText(result.ToArray());
	}

	/// <summary>
	/// An empty name becomes 'arg' plus its 1-based position. A taken name gets the lowest free
	/// suffix counting up from 2, checked against the names generated so far. Example: 'x', 'x',
	/// 'x2', '' gives x, x2, x22, arg4.
	/// </summary>
	public string[] GenerateParameterNames(StubDescription.Argument[] parameters)
	{
		if (parameters == null)
		{
			return new string[0];
		}
		Dictionary<string, bool> dictionary = new Dictionary<string, bool>();
		string[] array = new string[parameters.Length];
		for (int i = 0; i < parameters.Length; i++)
		{
			string text = parameters[i].b;
			if (string.IsNullOrEmpty(text))
			{
				text = "arg" + (i + 1);
			}
			string text2 = text;
			int num = 2;
			while (dictionary.ContainsKey(text))
			{
				text = text2 + num++;
			}
			dictionary[text] = true;
			array[i] = text;
		}
		return array;
	}

	/// <summary>
	/// Built-in names and 'unsigned …' or 'signed …' types are never changed by ArgMode. Other
	/// parameter types without a trailing &amp;, * or ] get &amp; or const &amp; according to
	/// ArgMode.
	/// </summary>
	private string FormatType(string type, bool forParameter)
	{
		bool flag;
		switch (type)
		{
			case "char":
			case "long":
			case "int":
			case "unsigned":
			case "signed":
			case "float":
			case "double":
			case "long double":
			case "wchar_t":
				flag = true;
				break;
			case "void":
				flag = true;
				break;
			default:
				flag = type.StartsWith("unsigned ") || type.StartsWith("signed ");
				break;
		}
		CppLanguageServiceSettings.ArgumentMode argMode;
		if (forParameter && !flag && !type.EndsWith("&") && !type.EndsWith("*") && !type.EndsWith("]"))
		{
			argMode = engine.Settings.Refactoring.ArgMode;
			if (argMode == CppLanguageServiceSettings.ArgumentMode.ByReference)
			{
				type += "&";
			}
			else if (argMode == CppLanguageServiceSettings.ArgumentMode.ByConstReference)
			{
				if (!type.StartsWith("const "))
				{
					type = "const " + type;
				}
				type += "&";
			}
		}
		// Splits the type before its trailing run of & and * so the pointer spacing settings can
		// apply. Example: 'Foo*' splits into 'Foo' and '*', and with both settings on it becomes
		// 'Foo * '. A type with no trailing & or *, such as 'int', is returned as 'int '.
		int num = 0;
		for (int num2 = type.Length - 1; num2 >= 0; num2--)
		{
			switch (type[num2])
			{
				default:
					num = num2 + 1;
					break;
				case '&':
				case '*':
					continue;
			}
			break;
		}
		if (num >= type.Length)
		{
			return type + " ";
		}
		string text = type.Substring(0, num).TrimEnd();
		string text2 = type.Substring(num);
		if (engine.Settings.Formatting.Spacing.BeforePointerSign)
		{
			text += " ";
		}
		text += text2;
		if (engine.Settings.Formatting.Spacing.AfterPointerSign)
		{
			text += " ";
		}
		return text;
	}

	/// <summary>
	/// Every entry starts with a one-character tag, which is dropped along with trailing '&amp;'
	/// and spaces. No entries gives 'void' for a return type or 'void *' for a parameter. One entry
	/// is used directly. Otherwise TypePolicy takes the first entry tagged '1' or '3' (AsWritten)
	/// or '0' or '2' (Resolved).
	/// </summary>
	private string SelectType(string[] types, bool forParameter)
	{
		if (types == null || types.Length == 0)
		{
			if (!forParameter)
			{
				return "void";
			}
			return "void *";
		}
		if (types.Length == 1)
		{
			return types[0].Substring(1).TrimEnd(new char[]
			{
				'&',
				' '
			});
		}
		switch (engine.Settings.Refactoring.TypePolicy)
		{
			case CppLanguageServiceSettings.TypeSelectionPolicy.AsWritten:
				foreach (string text in types)
				{
					if (text.Length > 1 && (text[0] == '1' || text[0] == '3'))
					{
						return text.Substring(1).TrimEnd(new char[]
						{
							'&',
							' '
						});
					}
				}
				break;
			case CppLanguageServiceSettings.TypeSelectionPolicy.Resolved:
				foreach (string text2 in types)
				{
					if (text2.Length > 1 && (text2[0] == '0' || text2[0] == '2'))
					{
						return text2.Substring(1).TrimEnd(new char[]
						{
							'&',
							' '
						});
					}
				}
				break;
		}
		// When the policy finds no match, d1 gets the negated trimmed length as its key and a
		// filter that accepts entries longer than one character. Its result is trimmed and loses
		// its first character.
		return FunctionalHelpers.d1(types, (string t) => -t.TrimEnd(new char[]
		{
			'&',
			' '
		}).Length, (string t) => t != null && t.Length > 1).TrimEnd(new char[]
		{
			'&',
			' '
		}).Substring(1);
	}

	internal SourceText BuildMethodDeclaration(string[] returnTypes, string prefix)
	{
		string value = FormatType(SelectType(returnTypes, false), false);
		SourceText.i item = new SourceText.i(0, new string[] { "-" + prefix, "+" + value, "-" + functionName + ";" });
		return new SourceText(new SourceText.i[] { item });
	}

	/// <summary>
	/// Every parameter type passes through here, including the 'void *' fallback, which FormatType
	/// splits into 'void' and '*'.
	/// </summary>
	private string GetParameterType(StubDescription.Argument parameter)
	{
		return FormatType(SelectType(parameter.a, true), true);
	}
}
