/// <summary>
/// Parses a document for one request; braces and outline regions are collected only when asked
/// for.
/// </summary>
public interface IParseService
{
	ParseResult ParseSource(ParseRequest request, bool collectBraces, bool collectRegions);
}
