/// <summary>
/// One overload shown in the method tip: its name, return type, description and parameters.
/// </summary>
public class OverloadEntry
{
	public string Name;
	public string Description;
	public string Type;
	public OverloadEntry.Parameter[] Parameters;

	public class Parameter
	{
		public string Name;
		/// <summary>
		/// The parameter as declared (its type).
		/// </summary>
		public string Display;
		public string Description;
	}
}
