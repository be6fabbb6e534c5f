/// <summary>
/// The distance between two text positions: the lines crossed and, on the last line, the column
/// reached (within one line, the columns between the two).
/// </summary>
public struct TextOffset
{
	public int Lines;
	public int Columns;

	public override string ToString()
	{
		return string.Format("{0} lines, {1} columns", Lines, Columns);
	}
}
