/// <summary>
/// Column layout of a log box or code view: the width of the row header (line numbers) and
/// whether the last column takes the rest of the width. The box fills it in as its rows change.
/// </summary>
public class ControlLayout
{
	public int RowHeaderWidth;

	public bool StretchLastColumn;
}
