using System.Collections.Generic;
using Dravidor.LanguageServices.Interfaces;

/// <summary>
/// A Code Map command that follows one relation from the selected node (called or calling
/// functions, overridden or overriding methods, base or derived types, used data or using
/// functions): the project-wide search for the relation gives the related symbols, each gets its
/// node, and each is linked to the selected node, from it or, when reverse is set, to it.
/// </summary>
internal class on1 : ReferenceCodeMapCommand
{
	private readonly CodeMapNodeType sourceType;
	private readonly CodeMapNodeType targetType;
	private readonly LanguageKind relation;
	private readonly CodeMapLinkType linkType;
	private readonly bool reverse;
	private readonly string name;
	private readonly string progressText;

	public on1(CodeMapCommandProvider provider, CodeMapNodeType sourceType, CodeMapNodeType targetType, LanguageKind relation, CodeMapLinkType linkType, bool reverse, string name, string progressText)
		: base(provider)
	{
		this.sourceType = sourceType;
		this.targetType = targetType;
		this.relation = relation;
		this.linkType = linkType;
		this.reverse = reverse;
		this.name = name;
		this.progressText = progressText;
	}

	public override CodeMapNodeType[] SupportedNodeTypes
	{
		get { return new CodeMapNodeType[] { sourceType }; }
	}

	public override string GetName(ICodeMapNode[] nodes)
	{
		return name;
	}

	public override string ProgressOpName
	{
		get { return progressText; }
	}

	protected override ICodeMapNode[] BuildNodes(ICodeMapNode node, SourceFileManager manager, SourceFile file, uint entityId, EntityInfo info, ICodeMapTransaction tr, ICodeMapProgress progress)
	{
		GlobalSymbolSearch search = new GlobalSymbolSearch(new GlobalSymbolSearch.SearchRequest { options = CodeMapCommandProvider.GetLocationInfo(node), language = relation }, manager, manager.Backend.Settings.Indexing.Search.FindReferencesScope, null);
		GlobalSymbolSearch outer = ActiveSolutionSearch;
		ActiveSolutionSearch = search;
		try
		{
			while (true)
			{
				GlobalSymbolSearch.SearchProgress batch = search.PollProgress(500);
				if (!batch.IsComplete)
				{
					if (progress != null)
						progress.ReportProgress(batch.Message, batch.Fraction);
					continue;
				}

				List<ICodeMapNode> result = new List<ICodeMapNode>();
				if (batch.Items != null)
				{
					foreach (SymbolUtilities.SymbolResult item in batch.Items)
					{
						ICodeMapNode related = CodeMapCommandProvider.GetOrCreateNode(tr, item.ToSearchOptions(), targetType, manager.Backend.Settings.CodeMap.StripScopeFromNodeNames);
						if (related == null)
							continue;

						if (reverse)
							tr.CreateLinkIfMissing(related, node, linkType);
						else
							tr.CreateLinkIfMissing(node, related, linkType);
						result.Add(related);
					}
				}

				return result.ToArray();
			}
		}
		finally
		{
			ActiveSolutionSearch = outer;
		}
	}
}
