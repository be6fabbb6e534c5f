using System.Collections.Generic;

/// <summary>
/// Code generated for the editor to insert (a stub, a signature): its lines, each made of parts
/// that are either fixed text (c) or a field the user may change (h, the names the user tabs
/// between). A line may instead be given ready made (i's second constructor).
/// </summary>
public class SourceText
{
	public readonly List<i> Text;

	public SourceText(i[] lines)
	{
		Text = new List<i>(lines);
	}

	/// <summary>
	/// A part of a line; e is its text.
	/// </summary>
	public abstract class a
	{
		public readonly string e;

		protected a(string text)
		{
			e = text;
		}
	}

	/// <summary>
	/// Fixed text.
	/// </summary>
	public class c : a
	{
		public c(string text)
			: base(text)
		{
		}
	}

	/// <summary>
	/// A field the user may change after insertion.
	/// </summary>
	public class h : a
	{
		public h(string text)
			: base(text)
		{
		}
	}

	/// <summary>
	/// A line: its indentation level and its parts (b), or the given entries, each marked by its
	/// first character: "-" fixed text, "+" a field.
	/// </summary>
	public class i
	{
		public readonly int Indent;
		public readonly List<a> b = new List<a>();

		public i(int indent)
		{
			Indent = indent;
		}

		public i(int indent, string[] entries)
			: this(indent)
		{
			foreach (string entry in entries)
			{
				if (entry.StartsWith("+"))
					b.Add(new h(entry.Substring(1)));
				else
					b.Add(new c(entry.StartsWith("-") ? entry.Substring(1) : entry));
			}
		}
	}
}
