/*
 * String helpers for leading whitespace: reading a line's indentation, prefixing an indent, and
 * re-expressing a line's indentation after its base indent moves. RebaseIndentation first tries
 * prefix and suffix matches that keep the exact tab and space mix. Only when none applies does it
 * fall back to column widths measured by MeasureIndent.
 */
using System;

internal static class IndentationHelper
{
	public static string GetIndentation(string line)
	{
		if (line == null)
		{
			return "";
		}
		for (int i = 0; i < line.Length; i++)
		{
			if (line[i] != '\t' && line[i] != ' ')
			{
				return line.Substring(0, i);
			}
		}
		// A line of only whitespace is returned whole.
		return line;
	}

	internal static void ApplyIndent(ref string line, int spaceCount, bool useTab)
	{
		// With tabs a single tab is added whatever spaceCount is.
		if (useTab)
		{
			line = "\t" + line;
		}
		else
		{
			line = new string(' ', spaceCount) + line;
		}
	}

	internal static string RebaseIndentation(string oldBase, string lineIndent, string newBase, int tabSize, bool useTabs)
	{
		if (oldBase == lineIndent)
		{
			return newBase;
		}
		if (oldBase == newBase)
		{
			return lineIndent;
		}
		// A line deeper than its base keeps its extra part, e.g. oldBase "\t", lineIndent "\t  "
		// and newBase "    " give six spaces.
		if (lineIndent.StartsWith(oldBase))
		{
			return newBase + lineIndent.Substring(oldBase.Length);
		}
		// A line shallower than its base keeps that shortfall when newBase ends with the same
		// excess.
		if (oldBase.StartsWith(lineIndent))
		{
			string excess = oldBase.Substring(lineIndent.Length);
			if (newBase.EndsWith(excess))
			{
				return newBase.Substring(0, newBase.Length - excess.Length);
			}
		}
		if (oldBase.EndsWith(lineIndent))
		{
			string prefix = oldBase.Substring(0, oldBase.Length - lineIndent.Length);
			if (newBase.StartsWith(prefix))
			{
				return newBase.Substring(prefix.Length);
			}
		}
		// Width fallback, e.g. tabSize 4, oldBase four spaces (4), lineIndent "\t\t" (8) and
		// newBase "\t" (4) give 8 columns: two tabs with useTabs, else eight spaces. Negative
		// widths clamp to zero.
		int baseWidth = IndentationHelper.MeasureIndent(oldBase, tabSize);
		int delta = IndentationHelper.MeasureIndent(lineIndent, tabSize) - baseWidth;
		int width = IndentationHelper.MeasureIndent(newBase, tabSize) + delta;
		if (width < 0)
		{
			width = 0;
		}
		return (!useTabs) ? new string(' ', width) : (new string('\t', width / tabSize) + new string(' ', width % tabSize));
	}

	private static int MeasureIndent(string indent, int tabSize)
	{
		int width = 0;
		string text = indent;
		for (int i = 0; i < text.Length; i++)
		{
			char c = text[i];
			switch (c)
			{
			default:
				return width;
			case ' ':
				width++;
				break;
			case '\t':
				// A tab jumps to the next tab stop, e.g. with tabSize 4 it gives 4 after two
				// spaces and 8 after four; the first other character ends the count.
				width = width / tabSize * tabSize + tabSize;
				break;
			}
		}
		return width;
	}
}
