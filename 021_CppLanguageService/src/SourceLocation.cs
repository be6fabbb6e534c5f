/// <summary>
/// A place in a source file (line and column counted from 0).
/// </summary>
public struct SourceLocation
{
	public string File;
	public int Line;
	public int Column;
}
