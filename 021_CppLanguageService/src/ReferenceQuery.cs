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
}
