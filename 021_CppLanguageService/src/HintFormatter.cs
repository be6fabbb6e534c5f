using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Turns a described completion entry into the text of its tooltip: the comment lines before the
/// declaration, the declaration, and the comment lines after it, each part cut to the number of
/// lines the settings allow and each line to the allowed length (a limit below 0: none).
/// </summary>
public class HintFormatter
{
	private readonly int _MaxLineLength;
	private readonly int _MaxPrecedingLines;
	private readonly int _MaxFollowingLines;
	private readonly int _MaxDeclarationLines;

	public HintFormatter(int maxLineLength, int maxPrecedingCommentLines, int maxFollowingCommentLines, int maxDeclarationLines)
	{
		_MaxLineLength = maxLineLength;
		_MaxPrecedingLines = maxPrecedingCommentLines;
		_MaxFollowingLines = maxFollowingCommentLines;
		_MaxDeclarationLines = maxDeclarationLines;
	}

	/// <summary>
	/// The tooltip of an entry (null without details or declaration). compact gives the
	/// declaration alone on one line. priority is the engine's rank of the entry; it does not
	/// change the text.
	/// </summary>
	public string Format(CompletionEntryDetails details, int priority, bool compact)
	{
		if (details == null || string.IsNullOrEmpty(details.Declaration))
			return null;
		if (compact)
			return CutLine(JoinBlanks(details.Declaration));

		List<string> lines = new List<string>();
		if (details.Comment != null)
			lines.AddRange(TakeLast(SplitLines(details.Comment.Preceding), _MaxPrecedingLines));
		List<string> declaration = SplitLines(details.Declaration);
		if (_MaxDeclarationLines >= 0 && declaration.Count > _MaxDeclarationLines)
		{
			declaration = declaration.GetRange(0, _MaxDeclarationLines);
			declaration.Add("...");
		}
		lines.AddRange(declaration);
		if (details.Comment != null)
			lines.AddRange(TakeFirst(SplitLines(details.Comment.Following), _MaxFollowingLines));

		StringBuilder result = new StringBuilder();
		foreach (string line in lines)
		{
			if (result.Length > 0)
				result.Append("\r\n");
			result.Append(CutLine(line));
		}
		return result.ToString();
	}

	private string CutLine(string line)
	{
		if (_MaxLineLength < 0 || line.Length <= _MaxLineLength)
			return line;
		if (_MaxLineLength <= 3)
			return line.Substring(0, _MaxLineLength);
		return line.Substring(0, _MaxLineLength - 3) + "...";
	}

	private static string JoinBlanks(string text)
	{
		StringBuilder result = new StringBuilder();
		bool blank = false;
		foreach (char c in text.Trim())
		{
			if (char.IsWhiteSpace(c))
			{
				blank = true;
				continue;
			}
			if (blank)
				result.Append(' ');
			blank = false;
			result.Append(c);
		}
		return result.ToString();
	}

	/// <summary>
	/// The lines of a text without trailing blanks, blank lines at its start and end left out.
	/// </summary>
	private static List<string> SplitLines(string text)
	{
		List<string> lines = new List<string>();
		if (text == null)
			return lines;
		foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
			lines.Add(line.TrimEnd());
		while (lines.Count > 0 && lines[0].Length == 0)
			lines.RemoveAt(0);
		while (lines.Count > 0 && lines[lines.Count - 1].Length == 0)
			lines.RemoveAt(lines.Count - 1);
		return lines;
	}

	private static List<string> TakeLast(List<string> lines, int count)
	{
		if (count < 0 || lines.Count <= count)
			return lines;
		return lines.GetRange(lines.Count - count, count);
	}

	private static List<string> TakeFirst(List<string> lines, int count)
	{
		if (count < 0 || lines.Count <= count)
			return lines;
		return lines.GetRange(0, count);
	}
}
