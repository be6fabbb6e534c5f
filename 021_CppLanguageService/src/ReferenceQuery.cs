/// <summary>
/// The range of a document a reference search runs over.
/// </summary>
public struct ReferenceQuery
{
	public TextPoint Start;
	public TextPoint End;

	public ReferenceQuery(TextPoint start, TextPoint end)
	{
		this.Start = start;
		this.End = end;
	}

	/// <summary>
	/// False for the range that marks "nothing found", whose start is no position.
	/// </summary>
	public bool IsFound()
	{
		return Start.Line >= 0 && Start.Column >= 0;
	}

	/// <summary>
	/// Both ends count as inside the range.
	/// </summary>
	public bool Contains(TextPoint point)
	{
		if (point.Line < Start.Line || (point.Line == Start.Line && point.Column < Start.Column))
			return false;
		if (point.Line > End.Line || (point.Line == End.Line && point.Column > End.Column))
			return false;
		return true;
	}

	public Microsoft.VisualStudio.TextManager.Interop.TextSpan GetSpan()
	{
		return new Microsoft.VisualStudio.TextManager.Interop.TextSpan { iStartLine = Start.Line, iStartIndex = Start.Column, iEndLine = End.Line, iEndIndex = End.Column };
	}
}
