/*
 * Parses a function signature into a flat sequence of elements (plain tokens, modifiers, the
 * function name and parenthesised parameter lists) and renders it back as indented text. Parse
 * walks the token stream once and hands each "(" to ParameterListElement.ParseParameters, which
 * consumes tokens up to the matching ")". ReplaceName and PrefixName edit the name elements in
 * place before Render. Render creates an IndentedWriter and lets each element emit itself; the
 * caller then calls Finish on the returned writer to get the lines. IndentedWriter keeps a stack
 * of bracket columns so that wrapped parameters can line up after the opening bracket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

class SignatureTemplate
{
	public readonly SignatureElement[] Elements;
	public readonly bool IsMultiline;

	public SignatureTemplate(List<SignatureElement> elements, bool isMultiline)
	{
		Elements = elements.ToArray();
		this.IsMultiline = isMultiline;
	}

	/// <summary>
	/// True when any parameter list holds two or more parameters.
	/// </summary>
	public bool HasMultipleParameters
	{
		get
		{
			if (Elements == null)
				return false;
			foreach (var element in Elements)
				if (element is ParameterListElement && (element as ParameterListElement).Parameters.Length > 1)
					return true;

			return false;
		}
	}

	/// <summary>
	/// Tries to parse a list of parameter names and values out of a signature
	/// </summary>
	/// <param name="inputString">The input signature string</param>
	/// <param name="start">Location of the first token inside inputString</param>
	/// <param name="functionName">Name of the function whose name token is recorded separately</param>
	/// <param name="rejectCurlyBraces">Fail the parsing when { appears instead of stopping there</param>
	/// <param name="rejectEqualSign">Fail the parsing when = appears instead of stopping there</param>
	public static SignatureTemplate Parse(string inputString, TextPoint start, string functionName, bool rejectCurlyBraces, bool rejectEqualSign)
	{
		try
		{
			SourceTokens tokenizer = new SourceTokens(null);
			List<SignatureElement> atoms = new List<SignatureElement>();
			// Set by a "::" token and cleared only when a parameter list is parsed, so every
			// identifier between the two is recorded with IsReference false.
			bool lastTokenIsScopeSeparator = false;

			using (IEnumerator<SourceTokens.SourceToken> enumerator = tokenizer.f(tokenizer.j(inputString, null, 0, int.MaxValue), true, true).GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					var token = enumerator.Current;

					// A brace or "=" ends the signature, unless the caller asked to reject it, in
					// which case the whole parse returns null.
					if (token.b == "{")
					{
						if (!rejectCurlyBraces)
							break;
						return null;
					}
					if (token.b == "(")
					{
						// ParseParameters consumes the tokens up to the matching ")". A null
						// result, from a missing ")" or a stray "]", fails the whole parse.
						var expr = ParameterListElement.ParseParameters(enumerator);
						if (expr == null)
							return null;

						atoms.Add(expr);
						lastTokenIsScopeSeparator = false;
					}
					else if (token.b == "override" || token.b == "virtual" || token.b == "static")
					{
						atoms.Add(new ModifierElement { Value = token.b, Separator = token.f });
					}
					else if (token.b == "=")
					{
						if (!rejectEqualSign)
							break;
						return null;
					}
					else
					{
						// Location stays undefined when e is null. When e.a is zero, the column is
						// start.Column plus c.Start; otherwise the line is start.Line plus e.a and
						// c.Start is the column as is.
						TextPoint location = TextPoint.Undefined;
						if (token.e != null)
						{
							if (token.e.a == 0)
								location = new TextPoint(start.Line, start.Column + token.c.Start);
							else
								location = new TextPoint(start.Line + token.e.a, token.c.Start);
						}

						if (token.b == functionName)
						{
							// A "~" recorded just before the name is removed, so "~Foo()" with
							// functionName "Foo" yields a name element "Foo" followed by the
							// parameter list, with no tilde element left.
							if (atoms.Count > 0 && atoms[atoms.Count - 1] is TypeToken && (atoms[atoms.Count - 1] as TypeToken).Text == "~")
								atoms.RemoveAt(atoms.Count - 1);
							atoms.Add(new NameElement() { Name = token.b, Location = location });
						}
						else
						{
							atoms.Add(new TypeToken { Text = token.b, IsReference = !lastTokenIsScopeSeparator && token.c.Kind == CompletionMode.TokenKind.Identifier, Location = location, Separator = token.f });
						}

						// A name right after "::" is qualified by what precedes it, so it is no reference of its own.
						if (token.b == "::")
							lastTokenIsScopeSeparator = true;
					}
				}
			}

			// Any exception from tokenising or parsing turns into null. IsMultiline records
			// whether the input contained a line break.
			return new SignatureTemplate(atoms, inputString.Contains("\n"));
		}
		catch
		{
			return null;
		}
	}

	public enum RenderMode
	{
		Full,
		Minimal
	}

	/// <summary>
	/// Renders the signature using the specified indentation settings
	/// </summary>
	/// <param name="engine">Provides the formatting settings</param>
	/// <param name="splitParameters">Starts a new line after each parameter separator</param>
	/// <param name="indentWidth">Number of spaces used for one indentation level</param>
	/// <param name="useTabs">Renders the indentation as one tab character</param>
	/// <param name="mode">Minimal mode omits modifiers such as virtual or static</param>
	/// <param name="linePrefix">String to prepend at the beginning of each line</param>
	public IndentedWriter Render(CppEngine2 engine, bool splitParameters, int indentWidth, bool useTabs, RenderMode mode, string linePrefix = "")
	{
		// The writer begins with NewLine, so its first line holds only linePrefix (or is empty)
		// and the signature starts on the second line. The caller still has to call Finish.
		IndentedWriter writer = new IndentedWriter(useTabs ? "\t" : new string(' ', indentWidth), engine.Settings.Formatting.Indentation.EnableParenthesisBasedIndentation, linePrefix);
		writer.NewLine();

		foreach (SignatureElement element in Elements)
			element.Emit(writer, splitParameters, mode);

		return writer;
	}

	/// <summary>
	/// Replaces the name token with the specified name
	/// </summary>
	public void ReplaceName(string name)
	{
		// Renames every name element, not only the first.
		foreach (var atom in Elements)
			if (atom is NameElement)
				(atom as NameElement).Name = name;
	}

	/// <summary>
	/// Inserts the specified text at the start of the name token (class name)
	/// </summary>
	public void PrefixName(string prefix)
	{
		foreach (var atom in Elements)
		{
			if (atom is NameElement)
			{
				(atom as NameElement).Name = prefix + (atom as NameElement).Name;
			}
		}
	}

	public abstract class SignatureElement
	{
		public abstract void Emit(IndentedWriter writer, bool splitParameters, RenderMode mode);
	}

	public class TypeToken : SignatureElement
	{
		public TextPoint Location;

		public string Text;

		public string Separator;

		public bool IsReference;

		public override string ToString()
		{
			return Text;
		}

		public override void Emit(IndentedWriter writer, bool splitParameters, RenderMode mode)
		{
			writer.Write(this.Separator, this.Text);
		}
	}

	public class ModifierElement : SignatureElement
	{
		public string Value;

		public string Separator;

		public override string ToString()
		{
			return "(" + Value + ")";
		}

		public override void Emit(IndentedWriter writer, bool splitParameters, RenderMode mode)
		{
			// Minimal mode drops the modifier together with its separator.
			if (mode != RenderMode.Minimal)
				writer.Write(this.Separator, this.Value);
		}
	}

	/// <summary>
	/// Represents the listing of function arguments along with the brackets
	/// </summary>
	public class ParameterListElement : SignatureElement
	{
		public readonly ParameterInfo[] Parameters;

		public ParameterListElement(List<ParameterInfo> parameters)
		{
			this.Parameters = parameters.ToArray();
		}

		public override string ToString()
		{
			return "(bracketed expression)";
		}

		public override void Emit(IndentedWriter writer, bool splitParameters, RenderMode mode)
		{
			writer.OpenBracket('(');
			{
				for (int index = 0; index < this.Parameters.Length; index++)
				{
					if (index > 0)
					{
						writer.Write("", ", ");
						if (splitParameters)
							writer.NewLine();
					}

					writer.Write(null, this.Parameters[index].Type);

					if (!string.IsNullOrEmpty(this.Parameters[index].DefaultValue))
						writer.Write(" ", string.Format("/* = {0} */", this.Parameters[index].DefaultValue));
				}
			}

			writer.CloseBracket(')');
		}

		/// <summary>
		/// Expects the opening "(" to be consumed already. "(" and "[" share one nesting counter,
		/// while "&lt;" and "&gt;" use another that never drops below zero; a comma or "=" acts
		/// only when both counters are zero. A ")" that takes the counter below zero ends the list,
		/// while running out of tokens or an unmatched "]" returns null.
		/// </summary>
		internal static ParameterListElement ParseParameters(IEnumerator<SourceTokens.SourceToken> tokens)
		{
			List<ParameterInfo> parameters = new List<ParameterInfo>();
			ParameterInfo current = new ParameterInfo();

			bool inDefaultValue = false;
			int currentSquareParenthesisNestingLevel = 0;
			int currentTriangularParenthesisNestingLevel = 0;

			while (true)
			{
				if (!tokens.MoveNext())
					return null;

				SourceTokens.SourceToken token = tokens.Current;
				string value = token.b;
				switch (value)
				{
					case "(":
					case "[":
						currentSquareParenthesisNestingLevel++;
						break;
					case ")":
						if (--currentSquareParenthesisNestingLevel >= 0)
							break;

						// The last parameter is added only if it has type text, so "()" gives an
						// empty list and "(int a, )" gives one parameter.
						if (current.Type != null)
							parameters.Add(current);

						return new ParameterListElement(parameters);
					case "]":
						if (--currentSquareParenthesisNestingLevel >= 0)
							break;
						return null;
					case "<":
						++currentTriangularParenthesisNestingLevel;
						break;
					case ">":
						if (--currentTriangularParenthesisNestingLevel < 0)
							currentTriangularParenthesisNestingLevel = 0;
						break;
					case ",":
						if (currentTriangularParenthesisNestingLevel != 0 || currentSquareParenthesisNestingLevel != 0)
							break;
						// At top level a comma closes the current parameter even when it is empty.
						// In "std::map<int, int> m" the inner comma is not a split, because the
						// angle counter is 1 there.
						parameters.Add(current);
						current = new ParameterInfo();
						inDefaultValue = false;
						continue;
					case "=":
						if (currentTriangularParenthesisNestingLevel != 0 || currentSquareParenthesisNestingLevel != 0)
							break;

						// The top-level "=" itself is not stored. The tokens after it build
						// DefaultValue until the next top-level comma.
						inDefaultValue = true;
						continue;
				}

				// Tokens reaching here, nested brackets included, are appended to the current
				// text, each joined by its f value.
				if (inDefaultValue)
				{
					if (current.DefaultValue == null)
						current.DefaultValue = token.b;
					else
						current.DefaultValue += token.f + token.b;
				}
				else
				{
					if (current.Type == null)
						current.Type = token.b;
					else
						current.Type += token.f + token.b;
				}
			}
		}

		public struct ParameterInfo
		{
			public string Type;

			public string DefaultValue;
		}
	}

	/// <summary>
	/// Records a name atom: void 'foo'(int x, y);
	/// </summary>
	public class NameElement : SignatureElement
	{
		public TextPoint Location;

		public string Name;

		public override string ToString()
		{
			return "(name token)";
		}

		public override void Emit(IndentedWriter writer, bool splitParameters, RenderMode mode)
		{
			writer.Write(" ", this.Name);
		}
	}

	/// <summary>
	/// Builds text line by line, each line starting with linePrefix. Continuation lines are
	/// indented to the innermost open bracket's column or by indentString.
	/// </summary>
	public class IndentedWriter
	{
		private readonly string linePrefix;

		private readonly string indentString;

		private readonly bool parenthesisBasedIndentation;

		private bool finished;

		private int indentLevel;

		private List<string> lines = new List<string>();

		private bool atLineStart = true;

		private StringBuilder currentLine = new StringBuilder();

		/// <summary>
		/// Holds the column just after each open bracket, measured without linePrefix, with the
		/// innermost bracket on top.
		/// </summary>
		private Stack<int> bracketColumns = new Stack<int>();

		public IndentedWriter(string indent, bool parenthesisBasedIndentation, string header)
		{
			this.indentString = indent;
			this.parenthesisBasedIndentation = parenthesisBasedIndentation;
			this.linePrefix = header;

			if (this.linePrefix != null)
				currentLine.Append(this.linePrefix);
		}

		/// <summary>
		/// The separator is dropped at line start. Elsewhere, any non-empty separator becomes one
		/// space and a null or empty one adds nothing, so Write("", ", ") appends ", " directly.
		/// </summary>
		public void Write(string separator, string text)
		{
			if (this.atLineStart)
			{
				currentLine.Append(text);
				this.atLineStart = false;
				return;
			}

			if (!string.IsNullOrEmpty(separator))
				separator = " ";

			currentLine.Append(separator + text);
		}

		public void NewLine()
		{
			this.lines.Add(currentLine.ToString());
			currentLine.Length = 0;

			if (this.linePrefix != null)
				currentLine.Append(this.linePrefix);

			this.atLineStart = true;

			// Inside brackets, parenthesis-based indentation pads to the innermost bracket's
			// column; otherwise one indentString is used whatever the depth. Outside brackets,
			// indentLevel copies of indentString are added.
			if (bracketColumns.Count > 0)
			{
				if (this.parenthesisBasedIndentation)
					currentLine.Append(new string(' ', bracketColumns.Peek()));
				else
					currentLine.Append(this.indentString);
			}
			else if (this.indentLevel > 0)
			{
				for (int level = 0; level < this.indentLevel; level++)
					currentLine.Append(this.indentString);
			}
		}

		public void OpenBracket(char bracket)
		{
			currentLine.Append(bracket);

			// For example, with linePrefix "// " and the line "// void f(", the stored column is
			// 10 - 3 = 7, so a wrapped parameter starts right after "f(".
			if (!string.IsNullOrEmpty(this.linePrefix) && currentLine.ToString().StartsWith(this.linePrefix))
				bracketColumns.Push(currentLine.Length - this.linePrefix.Length);
			else
				bracketColumns.Push(currentLine.Length);
		}

		public void CloseBracket(char bracket)
		{
			currentLine.Append(bracket);
			// Needs a matching OpenBracket first; Stack.Pop throws on an empty stack.
			bracketColumns.Pop();
		}

		public string[] Finish()
		{
			// Only the first call flushes the current line. Later calls return the same lines, so
			// text written after Finish is never returned.
			if (!finished)
			{
				this.lines.Add(currentLine.ToString());
				currentLine.Length = 0;

				if (this.linePrefix != null)
					currentLine.Append(this.linePrefix);

				finished = true;
			}

			return this.lines.ToArray();
		}

		internal void IncreaseIndent()
		{
			this.indentLevel++;
		}

		internal void DecreaseIndent()
		{
			// Clamped, so extra decreases leave the level at zero.
			this.indentLevel = Math.Max(this.indentLevel - 1, 0);
		}
	}
}
