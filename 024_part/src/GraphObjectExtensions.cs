using Microsoft.VisualStudio.GraphModel;

/// <summary>
/// The properties that the Code Map provider sets on graph objects.
/// </summary>
static class GraphObjectExtensions
{
	/// <summary>
	/// The node of the entity at the editor's cursor (CodeMapWindow.SetCursorLocation): Code Map's own cursor
	/// property, which its styles mark.
	/// </summary>
	public static GraphProperty IsCursorLocation
	{
		get { return GraphCommonSchema.IsCursorContainingMethod; }
	}
}
