using System.Collections.Generic;

/// <summary>
/// The symbols declared in a file as a tree (the navigation tree of the tree browser): each
/// symbol of the file's outline goes under the symbol that holds it when that one is in the
/// outline too, else at the root; siblings keep file order.
/// </summary>
public class OutlineTree
{
	public readonly List<OutlineNode> Roots;

	public class OutlineNode
	{
		public SymbolKind Kind;
		public string Name;
		public string Signature;
		public int Line;
		public int Column;
		/// <summary>Null for a node that holds nothing.</summary>
		public List<OutlineNode> Children;
	}

	public OutlineTree(EntityInfo info)
	{
		if (info == null || info.Outline == null)
			return;

		List<EntityInfo.OutlineEntry> entries = new List<EntityInfo.OutlineEntry>(info.Outline);
		entries.Sort((x, y) => x.Line != y.Line ? x.Line.CompareTo(y.Line) : x.Column.CompareTo(y.Column));

		Dictionary<uint, OutlineNode> nodes = new Dictionary<uint, OutlineNode>();
		foreach (EntityInfo.OutlineEntry entry in entries)
			nodes[entry.Id] = new OutlineNode { Kind = entry.Kind, Name = entry.Name, Signature = entry.Signature, Line = entry.Line, Column = entry.Column };

		Roots = new List<OutlineNode>();
		foreach (EntityInfo.OutlineEntry entry in entries)
		{
			OutlineNode node = nodes[entry.Id];
			OutlineNode parent;
			if (entry.ParentId != entry.Id && nodes.TryGetValue(entry.ParentId, out parent))
			{
				if (parent.Children == null)
					parent.Children = new List<OutlineNode>();
				parent.Children.Add(node);
			}
			else
				Roots.Add(node);
		}
	}

	/// <summary>
	/// The text a node is shown with: its name, with its signature after it when asked for.
	/// </summary>
	public string GetLabel(OutlineNode node, bool withSignature)
	{
		return EntityInfo.Entity.FormatName(node.Name, withSignature ? node.Signature : null);
	}
}
