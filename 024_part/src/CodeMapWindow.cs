/*
 * Wraps one graph document window for the provider. It reads the current node selection, filters
 * its types down to nodes of the provider's language, starts transactions on a copy of the graph,
 * and moves the cursor-location mark between nodes. The provider reads BusyFlag and SyncContext to
 * run at most one background search per window and to return results to the context of the thread
 * that created the window.
 */
using System;
using System.Linq;
using ObraVikExtensibility;
using Microsoft.VisualStudio.Progression;
using Microsoft.VisualStudio.GraphModel;
using Dravidor;
using System.Collections.Generic;
using System.Threading;
using Dravidor.LanguageServices.Interfaces;
class CodeMapWindow : ICodeMapWindow
{
	public readonly IGraphDocumentWindowPane GraphPane;
	public readonly CodeMapProvider Provider;

	internal int BusyFlag;

	/// <summary>
	/// Captured at construction; it is null when the constructing thread has no context, and then
	/// commands run synchronously.
	/// </summary>
	internal readonly SynchronizationContext SyncContext;
	string _EntityAtCursorLocation;

	public CodeMapWindow(IGraphDocumentWindowPane win, CodeMapProvider owner)
	{
		this.GraphPane = win;
		this.Provider = owner;
		this.SyncContext = SynchronizationContext.Current;
	}


	public IOwnedCodeMapTransaction BeginTransaction()
	{
		// Selected nodes are looked up by ID in the copy, so commands edit the copy rather than
		// the visible graph.
		Graph tmp = this.GraphPane.Graph.Copy();

		var rawNodes =
			this.GraphPane.Selection.Where(obj => obj is GraphNode).Select(g => (ICodeMapNode)new CodeMapNode(tmp.Nodes.Get((g as GraphNode).Id)));
		return new CodeMapTransaction(this, tmp, rawNodes.ToArray());
	}

	public ICodeMapNode[] SelectedNodes
	{
		get { return this.GraphPane.Selection.Where(obj => obj is GraphNode).Select(g => (ICodeMapNode)new CodeMapNode((GraphNode)g)).ToArray(); }
	}

	public IEnumerable<CodeMapNodeType> SelectedNodeTypes
	{
		get
		{
			// Dictionary keys remove duplicates: three selected methods yield Method once.
			var types = new Dictionary<CodeMapNodeType, bool>();
			foreach (var gn in this.GraphPane.Selection.Where(obj => obj is GraphNode))
			{
				string lang = (gn as GraphNode)[DgmlProperties.Language] as string;
				Guid id;
				// Nodes with no parseable language, or with another language, are ignored, so the
				// menu offers nothing for them.
				if(lang != null && Guid.TryParse(lang, out id))
					if (id == this.Provider.LanguageId)
						types[CodeMapProvider.GetNodeType(gn as GraphNode)] = true;
			}
			return types.Keys;
		}
	}

	internal void SetCursorLocation(string location)
	{
		// An unchanged location is ignored. Otherwise the old node loses the cursor mark and the
		// new one gains it, and either location may be null or absent from the graph.
		if (_EntityAtCursorLocation == location)
			return;
		try
		{

			if (_EntityAtCursorLocation != null)
			{
				var gn = GraphPane.Graph.Nodes.Get(CodeMapProvider.EncodeId(_EntityAtCursorLocation));
				if (gn != null)
					gn[GraphObjectExtensions.IsCursorLocation] = false;
			}

			if (location != null)
			{
				var gn = GraphPane.Graph.Nodes.Get(CodeMapProvider.EncodeId(location));
				if (gn != null)
					gn[GraphObjectExtensions.IsCursorLocation] = true;
			}

			// Stored only after both updates succeed, so a failure keeps the previous location.
			_EntityAtCursorLocation = location;
		}
		catch (Exception ex)
		{
			Provider.ReportError(ex);
		}
	}
}
