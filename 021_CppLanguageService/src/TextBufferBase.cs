using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// The text of a code editor as a list of lines (without their line breaks). Positions are
/// (character, line) pairs; Replace swaps the text between two positions for new text and
/// returns where the new text ends.
/// </summary>
public class TextBufferBase
{
	public struct TextPosition
	{
		public int Character;
		public int Line;

		public TextPosition(int character, int line)
		{
			Character = character;
			Line = line;
		}

		public static bool operator <(TextPosition a, TextPosition b)
		{
			return a.Line < b.Line || (a.Line == b.Line && a.Character < b.Character);
		}

		public static bool operator >(TextPosition a, TextPosition b)
		{
			return b < a;
		}
	}

	readonly List<string> m_Lines = new List<string> { "" };

	public int GetLineCount()
	{
		return m_Lines.Count;
	}

	public string GetLineText(int line)
	{
		return m_Lines[line];
	}

	/// <summary>Length of the line including its line break (the last line has none), so the lengths of all lines add up to the length of Text.</summary>
	public int GetLineLength(int line)
	{
		return m_Lines[line].Length + (line < m_Lines.Count - 1 ? 1 : 0);
	}

	public string Text
	{
		get { return string.Join("\n", m_Lines); }
		set
		{
			m_Lines.Clear();
			m_Lines.AddRange((value ?? "").Replace("\r\n", "\n").Split('\n'));
		}
	}

	/// <summary>Moves a position onto the text: the line into 0..count-1, the character into the line.</summary>
	public TextPosition Clip(TextPosition pt)
	{
		int line = Math.Max(0, Math.Min(m_Lines.Count - 1, pt.Line));
		int character = Math.Max(0, Math.Min(m_Lines[line].Length, pt.Character));
		return new TextPosition(character, line);
	}

	/// <summary>The text between two positions, its line breaks converted to CR LF (as the host's buffers have them).</summary>
	public string GetConvertedText(TextPosition start, TextPosition end)
	{
		start = Clip(start);
		end = Clip(end);
		if (end < start)
			return "";
		StringBuilder sb = new StringBuilder();
		for (int line = start.Line; line <= end.Line; line++)
		{
			string text = m_Lines[line];
			int from = line == start.Line ? start.Character : 0;
			int to = line == end.Line ? end.Character : text.Length;
			sb.Append(text, from, to - from);
			if (line != end.Line)
				sb.Append("\r\n");
		}
		return sb.ToString();
	}

	/// <summary>Replaces the text from start to end (end before start means an insertion at start); returns the end of the new text.</summary>
	public TextPosition Replace(TextPosition start, TextPosition end, string text)
	{
		start = Clip(start);
		end = end < start ? start : Clip(end);
		string before = m_Lines[start.Line].Substring(0, start.Character);
		string after = m_Lines[end.Line].Substring(end.Character);
		string[] newLines = (text ?? "").Replace("\r\n", "\n").Split('\n');
		m_Lines.RemoveRange(start.Line, end.Line - start.Line + 1);
		newLines[0] = before + newLines[0];
		int lastLength = newLines[newLines.Length - 1].Length;
		newLines[newLines.Length - 1] += after;
		m_Lines.InsertRange(start.Line, newLines);
		return new TextPosition(lastLength, start.Line + newLines.Length - 1);
	}
}
