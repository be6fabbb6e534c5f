/*
 * Wraps one graph node of a code map and exposes its language, label, description, kind and query
 * path as read-write properties. Each property is stored directly in the node's property bag, so
 * every change lands in the underlying graph at once. The node kind maps to one of three
 * code-schema categories, and the node ID is returned in decoded form through the provider's ID
 * escaping.
 */
using Microsoft.VisualStudio.GraphModel;
using Microsoft.VisualStudio.Progression;
using System;
using System.Linq;
using Dravidor.LanguageServices.Interfaces;

class CodeMapNode : ICodeMapNode
{
	public readonly GraphNode GraphNode;
	public CodeMapNode(GraphNode gn)
	{
		this.GraphNode = gn;
	}

	public Guid LanguageID
	{
		get
		{
			// A missing property yields Guid.Empty, and so does an unparsable string, because
			// TryParse sets the out value to its default on failure.
			string raw = this.GraphNode[DgmlProperties.Language] as string;
			if (raw == null)
				return Guid.Empty;
			Guid val;
			Guid.TryParse(raw, out val);
			return val;
		}
		// Stored as the hyphenated form wrapped in braces, which Guid.TryParse in the getter
		// accepts.
		set { this.GraphNode[DgmlProperties.Language] = "{" + value.ToString() + "}"; }
	}

	public string Name
	{
		get { return this.GraphNode[DgmlProperties.Label] as string; }
		set { this.GraphNode[DgmlProperties.Label] = value; }
	}

	public string Description
	{
		get { return this.GraphNode[DgmlProperties.Description] as string; }
		set { this.GraphNode[DgmlProperties.Description] = value; }
	}

	public CodeMapNodeType Type
	{
		get { return CodeMapProvider.GetNodeType(this.GraphNode); }
		set
		{
			GraphCategory gc;
			switch (value)
			{
				case CodeMapNodeType.Method:
					gc = Microsoft.VisualStudio.Progression.CodeSchema.NodeCategories.Method;
					break;
				case CodeMapNodeType.Data:
					gc = Microsoft.VisualStudio.Progression.CodeSchema.NodeCategories.Field;
					break;
				case CodeMapNodeType.Type:
					gc = Microsoft.VisualStudio.Progression.CodeSchema.NodeCategories.Class;
					break;
				default:
					throw new ArgumentException("Invalid node category");
			}
			// Snapshots the categories so removal does not modify the collection being enumerated;
			// afterwards the node carries exactly the one chosen category.
			foreach (var c in GraphNode.Categories.ToArray())
				GraphNode.RemoveCategory(c);
			GraphNode.AddCategory(gc);
		}
	}

	public string UniqueID
	{
		get { return CodeMapProvider.DecodeId(GraphNode.Id.ToString()); }
	}


	public string IDForLocationSearches
	{
		get { return GraphNode[DgmlProperties.QueryPath] as string; }
		set { GraphNode[DgmlProperties.QueryPath] = value; }
	}
}
