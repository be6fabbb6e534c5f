/*
 * Collects the nodes and links that a code map command produces in a private copy of the window's
 * graph. It then merges that copy into the displayed graph in one undoable step. IDs given by
 * commands are encoded before lookup or creation. New nodes are tagged with the provider's
 * language so the window later counts them among its own.
 */
using Microsoft.VisualStudio.GraphModel;
using Microsoft.VisualStudio.Progression;
using System;
using System.Linq;
using Dravidor.LanguageServices.Interfaces;
class CodeMapTransaction : IOwnedCodeMapTransaction
{
	Graph Graph;
	ICodeMapNode[] _SelectedNodes;
	CodeMapWindow _Owner;
	bool _IsCompleted;
	string _InfoText;

	public CodeMapTransaction(CodeMapWindow owner, Graph graph, ICodeMapNode[] selection)
	{
		this._Owner = owner;
		this.Graph = graph;
		this._SelectedNodes = selection;
	}

	public ICodeMapNode[] SelectedNodes { get { return _SelectedNodes; }}

	public ICodeMapNode FindNode(string id)
	{
		var gn = this.Graph.Nodes.Get(CodeMapProvider.EncodeId(id));
		if (gn == null)
			return null;
		return new CodeMapNode(gn);
	}


	public ICodeMapNode CreateNode(string id)
	{
		var gn = this.Graph.Nodes.CreateNew(CodeMapProvider.EncodeId(id));
		var n = new CodeMapNode(gn);
		n.LanguageID = _Owner.Provider.LanguageId;
		this.Graph.Nodes.Add(gn);
		return n;
	}


	public void Complete()
	{
		// A second call neither merges again nor shows the info bar twice.
		if (_IsCompleted)
			return;


		// Merging inside one update scope makes the whole search result a single undo entry.
		using (GraphTransactionScope gts = this._Owner.GraphPane.Graph.BeginUpdate(new Object(),
			"CodeDB search", UndoOption.Add))
		{
			this._Owner.GraphPane.Graph.Merge(this.Graph);
			gts.Complete();
		}

		if (_InfoText != null)
			((IGraphControl)_Owner.GraphPane).ShowInfoBar(new StandardInfoBar(_InfoText));

		_IsCompleted = true;
	}

	public void CreateLinkIfMissing(ICodeMapNode parent, ICodeMapNode child, CodeMapLinkType type)
	{
		GraphCategory gc ;

		switch (type)
		{
			case CodeMapLinkType.Calls:
				gc = Microsoft.VisualStudio.Progression.CodeSchema.LinkCategories.Calls;
				break;
			case CodeMapLinkType.Contains:
				gc = Microsoft.VisualStudio.Progression.CodeSchema.LinkCategories.Contains;
				break;
			case CodeMapLinkType.InheritsFrom:
				gc = Microsoft.VisualStudio.Progression.CodeSchema.LinkCategories.InheritsFrom;
				break;
			case CodeMapLinkType.ReferencesData:
				gc = Microsoft.VisualStudio.Progression.CodeSchema.LinkCategories.FieldReference;
				break;
			case CodeMapLinkType.Overrides:
				// Overrides is drawn with the Implements category.
				gc = Microsoft.VisualStudio.Progression.CodeSchema.LinkCategories.Implements;
				break;
			default:
				throw new ArgumentException("Unsupported link type");
		}
		// GetOrCreate reuses an existing link of this category between the two nodes, so repeated
		// calls add no duplicates; both nodes must be CodeMapNode instances.
		this.Graph.Links.GetOrCreate((parent as CodeMapNode).GraphNode, (child as CodeMapNode).GraphNode, "", gc);
		// A container becomes a collapsed group, so its children stay hidden until it is expanded.
		if (type == CodeMapLinkType.Contains)
			(parent as CodeMapNode).GraphNode.SetValue("Group", GraphGroupStyle.Collapsed);
	}

	public void SetInfoText(string text)
	{
		this._InfoText = text;
	}


	public ICodeMapNode[] GetAllGraphNodes()
	{
		return this.Graph.Nodes.Select(n => new CodeMapNode(n)).ToArray();
	}
}
