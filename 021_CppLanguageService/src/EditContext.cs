/// <summary>
/// One edit of a document, as the smart tags that follow the text see it: the text from Start to
/// OldEnd was replaced by text that now ends at NewEnd.
/// </summary>
internal struct EditContext
{
	public TextPoint Start;
	public TextPoint OldEnd;
	public TextPoint NewEnd;

	public bool IsSingleLine
	{
		get { return Start.Line == OldEnd.Line && Start.Line == NewEnd.Line; }
	}

	/// <summary>
	/// The replaced text, as it was before the edit.
	/// </summary>
	public ReferenceQuery Range
	{
		get { return new ReferenceQuery(Start, OldEnd); }
	}
}
