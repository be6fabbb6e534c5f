/// <summary>
/// What the editor keeps of a file's parse for each project the file belongs to (the project list
/// of the navigation bar pairs each project's unit with it).
/// </summary>
public class ParseCacheEntry
{
}
