/// <summary>
/// A position in a document: line and column, both counted from 0. Positions order by line, then
/// by column; Invalid (also called Undefined) is the position that is no position.
/// </summary>
public struct TextPoint
{
	public int Line;
	public int Column;

	public TextPoint(int line, int column)
	{
		this.Line = line;
		this.Column = column;
	}

	public static readonly TextPoint Invalid = new TextPoint(-1, -1);

	public static readonly TextPoint Undefined = Invalid;

	public bool IsValid
	{
		get
		{
			return Line >= 0 && Column >= 0;
		}
	}

	public static bool AreEqual(TextPoint a, TextPoint b)
	{
		return a.Line == b.Line && a.Column == b.Column;
	}

	public static bool IsBefore(TextPoint a, TextPoint b)
	{
		return a < b;
	}

	public static bool IsAfter(TextPoint a, TextPoint b)
	{
		return a > b;
	}

	public static bool IsAtOrBefore(TextPoint a, TextPoint b)
	{
		return a <= b;
	}

	public static bool IsAtOrAfter(TextPoint a, TextPoint b)
	{
		return a >= b;
	}

	public static bool operator <(TextPoint a, TextPoint b)
	{
		return a.Line < b.Line || (a.Line == b.Line && a.Column < b.Column);
	}

	public static bool operator >(TextPoint a, TextPoint b)
	{
		return b < a;
	}

	public static bool operator <=(TextPoint a, TextPoint b)
	{
		return !(b < a);
	}

	public static bool operator >=(TextPoint a, TextPoint b)
	{
		return !(a < b);
	}

	/// <summary>
	/// The offset that leads from b to a (a at or after b): on one line the columns between them,
	/// else the lines crossed and a's column.
	/// </summary>
	public static TextOffset operator -(TextPoint a, TextPoint b)
	{
		if (a.Line == b.Line)
			return new TextOffset { Lines = 0, Columns = a.Column - b.Column };

		return new TextOffset { Lines = a.Line - b.Line, Columns = a.Column };
	}

	public static TextPoint operator +(TextPoint a, TextOffset b)
	{
		if (b.Lines == 0)
			return new TextPoint(a.Line, a.Column + b.Columns);

		return new TextPoint(a.Line + b.Lines, b.Columns);
	}

	public override string ToString()
	{
		return string.Format("{0}:{1}", Line + 1, Column + 1);
	}
}
