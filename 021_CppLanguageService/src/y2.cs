using System;

/// <summary>
/// A method tip made from the engine's argument hints (ArgumentHintInfo) for a position in a text:
/// its overloads (b), the hints with the span of the argument list (j, lines and columns counted
/// from 1), and whether the list is a call's or a template's (g, from the bracket at its start).
/// a() tells whether a later position and text still lie inside that argument list.
/// </summary>
internal class y2
{
	protected readonly ArgumentHintInfo j;
	protected readonly ArgumentHintInfo.Overload[] b;
	protected readonly r1 g;
	readonly string text;
	readonly int line;
	readonly int column;

	protected y2(ArgumentHintInfo tip, string text, int line, int column)
	{
		this.j = tip;
		this.b = tip.Overloads;
		this.text = text;
		this.line = line;
		this.column = column;
		string startLine = GetLine(text, tip.StartLine - 1);
		if (startLine != null && tip.StartColumn > 0 && tip.StartColumn <= startLine.Length && startLine[tip.StartColumn - 1] == '<')
			this.g = r1.Template;
		else
			this.g = r1.Call;
	}

	protected int c()
	{
		return b == null ? 0 : b.Length;
	}

	/// <summary>
	/// True when the position (line and column from 0) in text is still inside this tip's argument
	/// list: the text up to and including the opening bracket is the one the tip was made from
	/// (previousText, or the tip's own text when null) and the bracket is not closed before the
	/// position. A tip without an argument span holds only for its own position and text.
	/// </summary>
	protected bool a(int line, int column, string text, string previousText, CompletionMode lexer)
	{
		if (previousText == null)
			previousText = this.text;
		if (j.StartLine <= 0 || j.StartColumn <= 0)
			return line == this.line && column == this.column && text == previousText;

		int startLine = j.StartLine - 1;
		int startColumn = j.StartColumn - 1;
		if (line < startLine || (line == startLine && column <= startColumn))
			return false;

		string before = GetLine(previousText, startLine);
		string now = GetLine(text, startLine);
		if (before == null || now == null || before.Length <= startColumn || now.Length <= startColumn)
			return false;
		if (string.CompareOrdinal(before, 0, now, 0, startColumn + 1) != 0)
			return false;

		char open = g == r1.Template ? '<' : '(';
		string openText = open.ToString();
		string closeText = g == r1.Template ? ">" : ")";
		int depth = 0;
		bool opened = false;
		CompletionMode.TokenKind state = CompletionMode.TokenKind.Normal;
		for (int i = startLine; i <= line; i++)
		{
			string lineText = GetLine(text, i);
			if (lineText == null)
				return false;
			foreach (CompletionMode.LexToken token in lexer.Tokenize(lineText, ref state, true))
			{
				if (i == startLine && token.Start < startColumn)
					continue;
				if (i == line && token.End > column)
					break;
				if (token.Kind != CompletionMode.TokenKind.Bracket && token.Kind != CompletionMode.TokenKind.Operator)
					continue;
				string tokenText = lineText.Substring(token.Start, token.End - token.Start);
				if (tokenText == openText)
				{
					depth++;
					opened = true;
				}
				else if (tokenText == closeText)
					depth--;
				else if (g == r1.Template && tokenText == ">>")
					depth -= 2;
				else
					continue;
				if (opened && depth <= 0)
					return false;
			}
		}
		return opened;
	}

	static string GetLine(string text, int index)
	{
		if (text == null || index < 0)
			return null;
		int start = 0;
		for (int i = 0; i < index; i++)
		{
			start = text.IndexOf('\n', start);
			if (start < 0)
				return null;
			start++;
		}
		int end = text.IndexOf('\n', start);
		return (end < 0 ? text.Substring(start) : text.Substring(start, end - start)).TrimEnd('\r');
	}
}

/// <summary>
/// The kind of argument list a method tip is for.
/// </summary>
internal enum r1
{
	Call,
	Template,
}
