/// <summary>
/// A position in a document: line and column, both counted from 0.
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
}
