/// <summary>
/// A span of a document: lines and columns counted from 0, the end column exclusive.
/// </summary>
public class SourceSpan
{
	public int StartLine;
	public int StartIndex;
	public int EndLine;
	public int EndIndex;

	/// <summary>
	/// Ends the span on its start line, length columns after its start.
	/// </summary>
	public void SetEnd(int length)
	{
		this.EndLine = this.StartLine;
		this.EndIndex = this.StartIndex + length;
	}
}
