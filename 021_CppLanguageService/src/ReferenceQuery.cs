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
	/// Whether the character at the point lies in the range (End excluded).
	/// </summary>
	public bool Contains(TextPoint point)
	{
		return TextPoint.IsAtOrAfter(point, Start) && TextPoint.IsBefore(point, End);
	}

	public bool IsValid
	{
		get { return Start.IsValid && End.IsValid; }
	}

	/// <summary>
	/// The range as the editor takes a span (outlining regions, error-list entries).
	/// </summary>
	public Microsoft.VisualStudio.TextManager.Interop.TextSpan ToTextSpan()
	{
		return new Microsoft.VisualStudio.TextManager.Interop.TextSpan { iStartLine = Start.Line, iStartIndex = Start.Column, iEndLine = End.Line, iEndIndex = End.Column };
	}
}
