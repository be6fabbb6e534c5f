/// <summary>
/// Callbacks by which a code view asks where a name is defined: the query is given the line the
/// name appears on and reports each definition (kind 1 function, 2 variable, 3 macro, 0 other)
/// to the sink.
/// </summary>
public static class LensTypes
{
	public interface IHighlightSink
	{
		void AddDefinition(int type, string fileName, int line);
	}

	public delegate bool ColorizeCallback(int projectLine, string name, IHighlightSink sink, out int updatedLine);
}
