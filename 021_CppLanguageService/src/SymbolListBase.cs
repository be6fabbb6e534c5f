/*
 * Base for symbol tree providers: subclasses supply the symbol table, the root items and the
 * children for each category, and this class wraps them as tree nodes. The root loader shows
 * "Parsing..." and on its first GetChildren calls LoadSymbols, which also fills symbolTable. Each
 * item then becomes a SymbolEntry named from that table. Expanding an entry goes through
 * CreateChildList to a SymbolGroupNode, which asks GetSymbolsFor for that id and category.
 * Activating an entry or choosing a context menu item resolves the entity and navigates to it,
 * logging and reporting any failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using EntityDetailItem = EntityDetails.EntityDetailItem;

internal abstract class SymbolListBase : TreeModel.ITreeProvider
{
	protected readonly ParseContext host;
	/// <summary>
	/// Filled by LoadSymbols through the root node, and read for names and navigation.
	/// </summary>
	protected EntityInfo symbolTable;
	private ParsingPlaceholderList m_RootNode;

	public abstract TreeModel.ITreeAction[] Categories
	{
		get;
	}

	protected abstract void LoadSymbols(out EntityInfo symbols, out EntityDetailItem[] items, out TreeModel.ITreeNode[] extraNodes);

	protected abstract EntityDetailItem[] GetSymbolsFor(uint id, int category);

	public SymbolListBase(ParseContext context)
	{
		host = context;
		m_RootNode = new ParsingPlaceholderList(this);
	}

	public TreeModel.IChildLoader GetRootNode()
	{
		return m_RootNode;
	}

	public ImageList ImageList
	{
		get { return host.FileManager.Images; }
	}

	/// <summary>
	/// Returns "???" when no table is loaded yet or the id is not in it.
	/// </summary>
	protected string GetSymbolName(uint id)
	{
		if (symbolTable == null || symbolTable.Entities == null)
			return "???";
		EntityInfo.Entity entity;
		if (!symbolTable.Entities.TryGetValue(id, out entity))
			return "???";
		return entity.GetName();
	}

	/// <summary>
	/// Subclasses may override this to build children differently; the default groups symbols by
	/// the given id and category.
	/// </summary>
	protected virtual TreeModel.IChildLoader CreateChildList(uint id, int category, SymbolEntry parent)
	{
		return new SymbolGroupNode(id, category, this);
	}

	protected virtual void NavigateToSymbol(EntityDetailItem item, ParseResult.NavigationKind kind)
	{
		try
		{
			EntityInfo.Entity entity;
			if (!symbolTable.Entities.TryGetValue(item.Id, out entity))
				return;
			MethodSignature signature = host.ResolveEntity(item, entity);
			// A resolved signature without an Id is turned into an exception so it is logged and
			// reported like any other failure.
			if (signature.Id == null)
				throw new Exception("Cannot find entity by name");
			host.Navigate(signature, kind);
		}
		catch (Exception ex)
		{
			host.Logger.LogException(ex, "while trying to find an entity by name");
			CppEngine2.ReportException(ex, false);
		}
	}

	private class ParsingPlaceholderList : TreeModel.IChildLoader
	{
		private readonly SymbolListBase m_Owner;
		private EntityDetailItem[] m_Items;
		private TreeModel.ITreeNode[] m_ExtraNodes;

		public ParsingPlaceholderList(SymbolListBase owner)
		{
			m_Owner = owner;
		}

		public void Cancel()
		{
		}

		public double Progress
		{
			get { return -1d; }
		}

		public string Label
		{
			get { return "Parsing..."; }
		}

		public TreeModel.ITreeNode[] GetChildren(bool force)
		{
			if (m_Items == null)
				m_Owner.LoadSymbols(out m_Owner.symbolTable, out m_Items, out m_ExtraNodes);
			if (m_Items == null)
				return null;

			TreeModel.ITreeNode[] nodes = m_Items.Select(CreateNode).ToArray();
			// Extra nodes from LoadSymbols follow the symbol entries.
			return FunctionalHelpers.Concat(new IEnumerable<TreeModel.ITreeNode>[] { nodes, m_ExtraNodes }).ToArray();
		}

		public bool IsPartial
		{
			get { return false; }
		}

		private TreeModel.ITreeNode CreateNode(EntityDetailItem item)
		{
			return new SymbolEntry(item, m_Owner.GetSymbolName(item.Id), m_Owner);
		}
	}

	protected class SymbolEntry : TreeModel.ITreeNode
	{
		private readonly string m_Name;
		private SymbolListBase m_Owner;
		private EntityDetailItem m_Symbol;

		public SymbolEntry(EntityDetailItem symbol, string name, SymbolListBase owner)
		{
			m_Symbol = symbol;
			m_Name = name;
			m_Owner = owner;
		}

		public TreeModel.IChildLoader GetChildNodes(int category)
		{
			return m_Owner.CreateChildList(m_Symbol.Id, category, this);
		}

		public int ImageIndex
		{
			// The entry's image index is its symbol kind's glyph kind times 6.
			get { return (int)CppCompletionSet.MapGlyphKind(m_Symbol.Kind) * 6; }
		}

		public string Name
		{
			get { return m_Name; }
		}

		public ContextMenuStrip ContextMenu
		{
			get
			{
				return new ContextMenuStrip()
				{
					Items =
					{
						{ "Go to definition of " + Name, null, OnGoToDefinition },
						{ "Go to declaration of " + Name, null, OnGoToDeclaration }
					}
				};
			}
		}

		public void Activate()
		{
			// Activating an entry goes to the declaration, the same as the second context menu
			// item.
			m_Owner.NavigateToSymbol(m_Symbol, ParseResult.NavigationKind.Declaration);
		}

		public EntityDetailItem Symbol
		{
			get { return m_Symbol; }
		}

		public SymbolKind Kind
		{
			get { return m_Symbol.Kind; }
		}

		private void OnGoToDefinition(object sender, EventArgs e)
		{
			m_Owner.NavigateToSymbol(m_Symbol, ParseResult.NavigationKind.Definition);
		}

		private void OnGoToDeclaration(object sender, EventArgs e)
		{
			m_Owner.NavigateToSymbol(m_Symbol, ParseResult.NavigationKind.Declaration);
		}
	}

	private class SymbolGroupNode : TreeModel.IChildLoader
	{
		private uint m_Id;
		private int m_Category;
		private SymbolListBase m_Owner;

		public SymbolGroupNode(uint id, int category, SymbolListBase owner)
		{
			m_Id = id;
			m_Category = category;
			m_Owner = owner;
		}

		public void Cancel()
		{
		}

		public double Progress
		{
			get { return -1d; }
		}

		public string Label
		{
			get { return null; }
		}

		public TreeModel.ITreeNode[] GetChildren(bool force)
		{
			// Children are fetched from the subclass on every call; nothing is cached here.
			return m_Owner.GetSymbolsFor(m_Id, m_Category).Select(CreateEntry).ToArray();
		}

		public bool IsPartial
		{
			get { return true; }
		}

		private SymbolEntry CreateEntry(EntityDetailItem item)
		{
			return new SymbolEntry(item, m_Owner.GetSymbolName(item.Id), m_Owner);
		}
	}
}
