/*
 * Builds the lazily expanded trees behind the class hierarchy, call hierarchy, use tree, override
 * tree and file outline browsers. SearchTreeViewBase captures the token under the caret when it is
 * constructed, and each subclass's LoadSymbols fills the first level through BuildHierarchy. Each
 * node is expanded first from the locally indexed entity table through the subclass's
 * GetSymbolsFor. When that yields null, a ChildrenLoader runs a polled, cancellable global symbol
 * search instead. The four subclasses differ only in the index they query, the symbol kinds they
 * keep and the LanguageKind flags they attach. NavigationTreeProvider is separate: its root loader
 * builds an OutlineTree, stores it on the provider, and every outline node reads that stored
 * state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// Shared base of the four search-backed browsers: subclasses supply the kind filter, the
/// per-direction flags and GetSymbolsFor, while this class holds the caret token lookup and the
/// global search fallback.
/// </summary>
internal abstract class SearchTreeViewBase : SymbolListBase
{
	/// <summary>
	/// Token position, kind and text are captured once, so BuildHierarchy can repeat the lookup
	/// later even if the caret has moved.
	/// </summary>
	private readonly TextPoint m_caretPos;
	private readonly CompletionMode.TokenKind m_tokenKind;
	private readonly string m_wordText;

	protected abstract LanguageKind GetNodeFlags(int direction, TreeModel.ITreeNode node);
	protected abstract bool IsRelevantResult(MethodSignature signature);

	public SearchTreeViewBase(ParseContext ctx, CompletionContext cc, IVsTextView tv) : base(ctx)
	{
		int line, col;
		// A failing HRESULT from GetCaretPos throws out of the constructor.
		ErrorHandler.ThrowOnFailure(tv.GetCaretPos(out line, out col));
		TokenSpan span = cc.GetTokenAt(line, col);

		m_tokenKind = CppCompletionSource.GetTokenKind(span.State);
		// The column stored is the token's start rather than the caret column.
		m_caretPos = new TextPoint(line, span.Start);
		// Reads only the token's span on the caret line.
		tv.GetTextStream(line, span.Start, line, span.End, out m_wordText);
	}

	/// <summary>
	/// Blocks the calling thread until the global search completes or cancellationEvent is set,
	/// returning null on cancellation and otherwise every found item as SearchOptions. Each pass
	/// checks the event without waiting and then polls for up to 500 ms, so a cancel takes effect
	/// within about one poll. progressState is written after each unfinished poll, and the owning
	/// ChildrenLoader reports that same object through Progress and Label.
	/// </summary>
	protected virtual SymbolUtilities.SearchOptions[] WaitForReferences(SymbolUtilities.SearchOptions options, EventWaitHandle cancellationEvent, LanguageKind kind, NodeProgress progressState)
	{
		GlobalSymbolSearch search = new GlobalSymbolSearch(new GlobalSymbolSearch.SearchRequest() { options = options, language = kind }, host.FileManager, host.Engine.Settings.Indexing.Search.FindReferencesScope, null);

		while (true) {
			if (cancellationEvent.WaitOne(0, false)) {
				search.Cancel();
				return null;
			}

			GlobalSymbolSearch.SearchProgress result = search.PollProgress(500);

			if (result.IsComplete)
			{
				return FunctionalHelpers.ConvertAll<SymbolUtilities.SymbolResult, SymbolUtilities.SearchOptions>(
					result.Items.ToArray(), r => r.ToSearchOptions());
			}

			progressState.Progress = result.Fraction;
			progressState.Text = result.Message;
		}
	}

	/// <summary>
	/// The global ChildrenLoader is used only if the id is in symbolTable, the resolved signature
	/// has a name and local-only mode is off; every other case goes to the base loader.
	/// </summary>
	protected override TreeModel.IChildLoader CreateChildList(uint id, int direction, SymbolListBase.SymbolEntry entry)
	{
		EntityInfo.Entity info;

		if (symbolTable == null || symbolTable.Entities == null || !symbolTable.Entities.TryGetValue(id, out info)) {
			return base.CreateChildList(id, direction, entry);
		}

		MethodSignature signature = host.ResolveEntity(entry.Symbol, info);

		if (signature.Name == null || host.Engine.Settings.Indexing.Search.TreeBrowserLocalOnlyMode) {
			return base.CreateChildList(id, direction, entry);
		}

		// GetNodeFlags fixes which hierarchy kind and direction the global search uses for these
		// children.
		return new ChildrenLoader(signature.ToSearchOptions(), id, direction, this, GetNodeFlags(direction, entry));
	}

	/// <summary>
	/// Symbols rejected by IsRelevantResult are dropped. A symbol whose name matches an entity in
	/// info becomes an EntityDetailItem with that entity's id. Any other symbol becomes a
	/// standalone node from CreateResultItem, returned through extraNodes. When FindSymbolsAt
	/// returns null, both the result and extraNodes are null.
	/// </summary>
	protected EntityDetails.EntityDetailItem[] BuildHierarchy(EntityInfo info, out TreeModel.ITreeNode[] extraNodes)
	{
		SourceFileManager.SymbolEntry[] symbols = host.FindSymbolsAt(m_caretPos, m_tokenKind, m_wordText, false, ScanMode.Global, ScanOptions.None, false, ParseContext.SymbolLookupMode.WaitMode);
		extraNodes = null;

		if (symbols == null) {
			return null;
		}

		// Matching is by name only; when two entities share a name, the one enumerated last wins.
		Dictionary<string, uint> idsByName = new Dictionary<string, uint>();

		foreach (KeyValuePair<uint, EntityInfo.Entity> kv in info.Entities) {
			idsByName[kv.Value.Name] = kv.Key;
		}

		List<EntityDetails.EntityDetailItem> items = new List<EntityDetails.EntityDetailItem>();
		List<TreeModel.ITreeNode> nodes = new List<TreeModel.ITreeNode>();

		foreach (SourceFileManager.SymbolEntry symbol in symbols) {
			if (IsRelevantResult(symbol.Info)) {
				uint id;

				if (!idsByName.TryGetValue(symbol.Info.Name, out id)) {
					nodes.Add(CreateResultItem(symbol.Info));
				} else {
					// The kind stored is the found symbol's kind, not the entity's.
					items.Add(new EntityDetails.EntityDetailItem((int) id, (int) symbol.Info.Kind));
				}
			}
		}

		extraNodes = nodes.ToArray();
		return items.ToArray();
	}

	/// <summary>
	/// These flags are stored on root DefinitionItems. In the shown code they are read back only by
	/// UseTreeView.GetNodeFlags, because expansion otherwise asks GetNodeFlags afresh.
	/// </summary>
	protected virtual LanguageKind GetNodeFlagsForKind(SymbolKind kind)
	{
		return LanguageKind.None;
	}

	protected virtual TreeModel.ITreeNode CreateResultItem(MethodSignature signature)
	{
		return new DefinitionItem(signature.ToSearchOptions(), signature.Kind, this, GetNodeFlagsForKind(signature.Kind));
	}

	/// <summary>
	/// Written by WaitForReferences and read by the ChildrenLoader that owns it; Progress stays -1
	/// until the first unfinished poll.
	/// </summary>
	protected class NodeProgress
	{
		public string Text;
		public double Progress = -1d;
	}

	/// <summary>
	/// Loads one node's children from the local entity table first and falls back to a blocking
	/// global reference search when that gives null. Cancel sets the event that WaitForReferences
	/// checks between polls.
	/// </summary>
	private class ChildrenLoader : TreeModel.IChildLoader
	{
		private uint m_entityId;
		private SymbolUtilities.SearchOptions m_options;
		private int m_direction;
		private SearchTreeViewBase m_owner;
		private LanguageKind m_flags;
		private ManualResetEvent m_cancelEvent = new ManualResetEvent(false);
		private NodeProgress m_progress = new NodeProgress();

		public ChildrenLoader(SymbolUtilities.SearchOptions options, uint entityId, int direction, SearchTreeViewBase owner, LanguageKind flags)
		{
			m_options = options;
			m_entityId = entityId;
			m_direction = direction;
			m_owner = owner;
			m_flags = flags;
		}

		public void Cancel()
		{
			m_cancelEvent.Set();
		}

		public double Progress
		{
			get
			{
				return m_progress.Progress;
			}
		}

		public string Label
		{
			get
			{
				return m_progress.Text;
			}
		}

		public TreeModel.ITreeNode[] GetChildren(bool a)
		{
			TreeModel.ITreeNode[] result = null;

			// uint.MaxValue marks nodes created from global results (see
			// DefinitionItem.GetChildNodes), which have no entity id.
			if (m_entityId != uint.MaxValue) {
				result = FunctionalHelpers.ConvertAll<EntityDetails.EntityDetailItem, SymbolListBase.SymbolEntry>(
					m_owner.GetSymbolsFor(m_entityId, m_direction),
					item => new SymbolListBase.SymbolEntry(item, m_owner.GetSymbolName(item.Id), m_owner));
			}

			// Any non-null local result is returned as is, without a global search.
			if (result != null) {
				return result;
			}

			SymbolKind secondaryKind, primaryKind;

			// Chooses icon kinds for global hits: definitions get primaryKind, all others
			// secondaryKind. For example, UseTree with Reverse labels non-definition hits
			// FunctionCall, and without Reverse labels them VariableReference. Kinds other than
			// the three named ones are treated like ClassHierarchy.
			switch (m_flags & LanguageKind.KindMask) {
			case LanguageKind.CallHierarchy:
			case LanguageKind.OverrideTree:
				secondaryKind = SymbolKind.FunctionCall;
				primaryKind = SymbolKind.Function;
				break;
			case LanguageKind.UseTree:
				if ((m_flags & LanguageKind.Reverse) == LanguageKind.Reverse) {
					secondaryKind = SymbolKind.FunctionCall;
				} else {
					secondaryKind = SymbolKind.VariableReference;
				}
				primaryKind = SymbolKind.Function;
				break;
			case LanguageKind.ClassHierarchy:
			default:
				secondaryKind = SymbolKind.ClassReference;
				primaryKind = SymbolKind.Class;
				break;
			}

			// WaitForReferences returns null when Cancel was called before the search completed.
			result = FunctionalHelpers.ToArray<TreeModel.ITreeNode>(FunctionalHelpers.Concat<TreeModel.ITreeNode>(new IEnumerable<TreeModel.ITreeNode>[] {
				result,
				FunctionalHelpers.ConvertAll<SymbolUtilities.SearchOptions, DefinitionItem>(
					m_owner.WaitForReferences(m_options, m_cancelEvent, m_flags, m_progress),
					r => new DefinitionItem(r, r.IsDefinition ? primaryKind : secondaryKind, m_owner, m_flags))
			}));
			return result;
		}

		public bool IsPartial
		{
			get
			{
				return false;
			}
		}
	}

	/// <summary>
	/// Tree node for a symbol found by global search, identified by its SearchOptions rather than
	/// an entity id. flags is public so UseTreeView.GetNodeFlags can read the direction this node
	/// was created with.
	/// </summary>
	protected class DefinitionItem : TreeModel.ITreeNode
	{
		private SymbolUtilities.SearchOptions m_options;
		private string m_displayName;
		private SearchTreeViewBase m_owner;
		private SymbolKind m_kind;
		public readonly LanguageKind flags;

		public DefinitionItem(SymbolUtilities.SearchOptions options, SymbolKind kind, SearchTreeViewBase owner, LanguageKind flags)
		{
			m_options = options;
			// The display text is fixed at construction from the name and signature.
			m_displayName = EntityInfo.Entity.FormatName(options.Name, options.Signature);
			m_kind = kind;
			m_owner = owner;
			this.flags = flags;
		}

		public ContextMenuStrip ContextMenu
		{
			get
			{
				// Each read builds a new menu holding a single go-to-definition entry.
				return new ContextMenuStrip()
				{
					Items = {
						{ "Go to definition of " + Name, null, OnGoToDefinition }
					}
				};
			}
		}

		public TreeModel.IChildLoader GetChildNodes(int direction)
		{
			// uint.MaxValue makes the child loader skip the entity table and go straight to global
			// search; the flags are recomputed for this node and direction.
			return new ChildrenLoader(m_options, uint.MaxValue, direction, m_owner, m_owner.GetNodeFlags(direction, this));
		}

		public int ImageIndex
		{
			get
			{
				return (int) CppCompletionSet.MapGlyphKind(m_kind) * 6;
			}
		}

		void OnGoToDefinition(object sender, EventArgs e)
		{
			// Searches for definitions of the stored options; the signature built below tells
			// GoToDefinition whether the stored hit was a definition or a declaration.
			GlobalSymbolSearch search = new GlobalSymbolSearch(new GlobalSymbolSearch.SearchRequest() { options = m_options, language = LanguageKind.Definitions }, m_owner.host.FileManager, m_owner.host.Engine.Settings.Indexing.Search.FindReferencesScope, null);
			MethodSignature signature = new MethodSignature() { Name = m_options.Name, ReferenceKind = m_options.IsDefinition ? SymbolKind2.Definition : SymbolKind2.Declaration, Signature = m_options.Signature, Kind = m_kind };
			m_owner.host.Engine.Bindings.GoToDefinition(m_owner.host.FileManager, search, signature);
		}

		/// <summary>
		/// Activation takes the same path as the menu entry.
		/// </summary>
		public void Activate()
		{
			OnGoToDefinition(null, null);
		}

		public string Name
		{
			get
			{
				return m_displayName;
			}
		}
	}

	/// <summary>
	/// FormatText puts the node name into m_format at {0}; formats with no {0}, such as the class
	/// hierarchy ones, give the same text for every node.
	/// </summary>
	protected class HierarchyAction : TreeModel.ITreeAction
	{
		private Image m_icon;
		private string m_label;
		private string m_format;

		public HierarchyAction(Image icon, string label, string format)
		{
			m_icon = icon;
			m_label = label;
			m_format = format;
		}

		public Image Icon
		{
			get
			{
				return m_icon;
			}
		}

		public string Label
		{
			get
			{
				return m_label;
			}
		}

		public string FormatText(TreeModel.ITreeNode node)
		{
			return string.Format(m_format, node.Name);
		}
	}
}

/// <summary>
/// Keeps class and class-reference symbols and reads the ClassHierarchy index.
/// </summary>
internal class ClassHierarchyTreeView : SearchTreeViewBase
{
	public ClassHierarchyTreeView(ParseContext ctx, CompletionContext cc, IVsTextView tv) :
		base(ctx, cc, tv)
	{
	}

	public override TreeModel.ITreeAction[] Categories
	{
		get
		{
			return new TreeModel.ITreeAction[] {
				new HierarchyAction(CppLanguageService.Properties.Resources.down16, "Show derived classes", "[derived classes]"),
				new HierarchyAction(CppLanguageService.Properties.Resources.up16, "Show base classes", "[base classes]")
			};
		}
	}

	protected override void LoadSymbols(out EntityInfo info, out EntityDetails.EntityDetailItem[] items, out TreeModel.ITreeNode[] extraNodes)
	{
		// A missing hierarchy throws here instead of producing an empty tree.
		info = host.QueryRdb(RdbKind.ClassHierarchy, true);

		if (info.ClassHierarchy == null)
			throw new Exception("Failed to extract class hierarchy");

		items = BuildHierarchy(info, out extraNodes);
	}

	/// <summary>
	/// A nonzero direction reads direct edges from the local index. Direction 0 reads inverse edges
	/// only in local-only mode; otherwise it returns null, which sends ChildrenLoader to global
	/// search.
	/// </summary>
	protected override EntityDetails.EntityDetailItem[] GetSymbolsFor(uint id, int direction)
	{
		if (direction != 0)
			return symbolTable.ClassHierarchy.GetDirect(id);

		if (host.Engine.Settings.Indexing.Search.TreeBrowserLocalOnlyMode)
			return symbolTable.ClassHierarchy.GetInverse(id);

		return null;
	}

	protected override bool IsRelevantResult(MethodSignature signature)
	{
		SymbolKind kind = signature.Kind;
		return kind == SymbolKind.Class || kind == SymbolKind.ClassReference;
	}

	protected override LanguageKind GetNodeFlags(int direction, TreeModel.ITreeNode node)
	{
		// Direction 0 adds Reverse, matching the inverse lookup that GetSymbolsFor uses for that
		// direction.
		LanguageKind flags = LanguageKind.ClassHierarchy;

		if (direction == 0)
			flags |= LanguageKind.Reverse;

		return flags;
	}
}

/// <summary>
/// Same direction rules as ClassHierarchyTreeView, applied to the CallHierarchy index and to every
/// call kind.
/// </summary>
internal class CallHierarchyTreeView : SearchTreeViewBase
{
	public CallHierarchyTreeView(ParseContext ctx, CompletionContext cc, IVsTextView tv) :
		base(ctx, cc, tv)
	{
	}

	public override TreeModel.ITreeAction[] Categories
	{
		get
		{
			return new TreeModel.ITreeAction[] {
				new HierarchyAction(CppLanguageService.Properties.Resources.call_in, "Show callers", "[calls to {0}]"),
				new HierarchyAction(CppLanguageService.Properties.Resources.call_out, "Show callees", "[calls from {0}]")
			};
		}
	}

	protected override void LoadSymbols(out EntityInfo info, out EntityDetails.EntityDetailItem[] items, out TreeModel.ITreeNode[] extraNodes)
	{
		info = host.QueryRdb(RdbKind.CallHierarchy, true);

		if (info.CallHierarchy == null)
			throw new Exception("Failed to extract call hierarchy");

		items = BuildHierarchy(info, out extraNodes);
	}

	protected override EntityDetails.EntityDetailItem[] GetSymbolsFor(uint id, int direction)
	{
		if (direction != 0)
			return symbolTable.CallHierarchy.GetDirect(id);

		if (host.Engine.Settings.Indexing.Search.TreeBrowserLocalOnlyMode)
			return symbolTable.CallHierarchy.GetInverse(id);

		return null;
	}

	/// <summary>
	/// Covers every function-like kind, including calls and declarations; UseTreeView also uses it
	/// to tell functions from variables.
	/// </summary>
	public static bool IsCallKind(SymbolKind kind)
	{
		switch (kind)
		{
			case SymbolKind.Function:
			case SymbolKind.FunctionDeclaration:
			case SymbolKind.FunctionCall:
			case SymbolKind.Constructor:
			case SymbolKind.Destructor:
			case SymbolKind.FunctionTemplate:
			case SymbolKind.Method:
			case SymbolKind.VirtualMethod:
			case SymbolKind.OverridingMethod:
				return true;
			default:
				return false;
		}
	}

	protected override bool IsRelevantResult(MethodSignature signature)
	{
		return IsCallKind(signature.Kind);
	}

	protected override LanguageKind GetNodeFlags(int direction, TreeModel.ITreeNode node)
	{
		LanguageKind flags = LanguageKind.CallHierarchy;

		if (direction == 0)
			flags |= LanguageKind.Reverse;

		return flags;
	}
}

/// <summary>
/// Relates functions and the variables they use; direction is ignored, and each level's flags come
/// from the node being expanded.
/// </summary>
internal class UseTreeView : SearchTreeViewBase
{
	public UseTreeView(ParseContext ctx, CompletionContext cc, IVsTextView tv) :
		base(ctx, cc, tv)
	{
	}

	public override TreeModel.ITreeAction[] Categories
	{
		get
		{
			return null;
		}
	}

	protected override void LoadSymbols(out EntityInfo info, out EntityDetails.EntityDetailItem[] items, out TreeModel.ITreeNode[] extraNodes)
	{
		info = host.QueryRdb(RdbKind.UseTree, true);

		if (info.UseTree == null)
			throw new Exception("Failed to extract use tree");

		items = BuildHierarchy(info, out extraNodes);
	}

	/// <summary>
	/// Entries for this id are returned whatever the direction. Only when they are absent does
	/// local-only mode fall back to inverse edges; otherwise null sends ChildrenLoader to global
	/// search.
	/// </summary>
	protected override EntityDetails.EntityDetailItem[] GetSymbolsFor(uint id, int direction)
	{
		EntityDetails details;

		if (symbolTable.UseTree.Entries.TryGetValue(id, out details))
			return details.Items;

		if (host.Engine.Settings.Indexing.Search.TreeBrowserLocalOnlyMode)
			return symbolTable.UseTree.GetInverse(id);

		return null;
	}

	/// <summary>
	/// Keeps variables, fields and variable references as well as every call kind.
	/// </summary>
	protected override bool IsRelevantResult(MethodSignature signature)
	{
		switch (signature.Kind)
		{
			case SymbolKind.Variable:
			case SymbolKind.Field:
			case SymbolKind.VariableReference:
				return true;
		}

		return CallHierarchyTreeView.IsCallKind(signature.Kind);
	}

	/// <summary>
	/// Alternates Reverse from level to level. A local entry that is not a call kind expands with
	/// Reverse. A DefinitionItem created without Reverse expands with it, and one created with
	/// Reverse expands without it. For example, a function root gets Reverse from
	/// GetNodeFlagsForKind, so its children are plain UseTree and their children get Reverse again.
	/// Any other node gets plain UseTree.
	/// </summary>
	protected override LanguageKind GetNodeFlags(int direction, TreeModel.ITreeNode node)
	{
		LanguageKind flags = LanguageKind.UseTree;

		if (node is SymbolListBase.SymbolEntry) {
			if (!CallHierarchyTreeView.IsCallKind(((SymbolListBase.SymbolEntry) node).Kind))
				flags |= LanguageKind.Reverse;
		} else if (node is DefinitionItem && (((DefinitionItem) node).flags & LanguageKind.Reverse) == 0) {
			flags |= LanguageKind.Reverse;
		}

		return flags;
	}

	/// <summary>
	/// For root result nodes, call kinds start with Reverse and everything else starts without it.
	/// </summary>
	protected override LanguageKind GetNodeFlagsForKind(SymbolKind kind)
	{
		if (CallHierarchyTreeView.IsCallKind(kind))
			return LanguageKind.UseTree | LanguageKind.Reverse;

		return LanguageKind.UseTree;
	}
}

internal class OverrideTreeView : SearchTreeViewBase
{
	public OverrideTreeView(ParseContext ctx, CompletionContext cc, IVsTextView tv) :
		base(ctx, cc, tv)
	{
	}

	public override TreeModel.ITreeAction[] Categories
	{
		get
		{
			return new TreeModel.ITreeAction[] {
				new HierarchyAction(CppLanguageService.Properties.Resources.down16, "Show overriding methods", "[overriding methods in derived classes]"),
				new HierarchyAction(CppLanguageService.Properties.Resources.up16, "Show overridden methods", "[overridden methods in base classes]")
			};
		}
	}

	protected override void LoadSymbols(out EntityInfo info, out EntityDetails.EntityDetailItem[] items, out TreeModel.ITreeNode[] extraNodes)
	{
		info = host.QueryRdb(RdbKind.OverrideTree, true);

		if (info.OverrideTree == null)
			throw new Exception("Failed to extract override tree");

		items = BuildHierarchy(info, out extraNodes);
	}

	/// <summary>
	/// Same direction rules as the class hierarchy, applied to the OverrideTree index.
	/// </summary>
	protected override EntityDetails.EntityDetailItem[] GetSymbolsFor(uint id, int direction)
	{
		if (direction != 0)
			return symbolTable.OverrideTree.GetDirect(id);

		if (host.Engine.Settings.Indexing.Search.TreeBrowserLocalOnlyMode)
			return symbolTable.OverrideTree.GetInverse(id);

		return null;
	}

	/// <summary>
	/// Only Method, VirtualMethod and OverridingMethod are kept.
	/// </summary>
	protected override bool IsRelevantResult(MethodSignature signature)
	{
		switch (signature.Kind)
		{
			case SymbolKind.Method:
			case SymbolKind.VirtualMethod:
			case SymbolKind.OverridingMethod:
				return true;
			default:
				return false;
		}
	}

	protected override LanguageKind GetNodeFlags(int direction, TreeModel.ITreeNode node)
	{
		LanguageKind flags = LanguageKind.OverrideTree;

		if (direction == 0)
			flags |= LanguageKind.Reverse;

		return flags;
	}
}

/// <summary>
/// m_file and m_outline stay null until ParsingNode.GetChildren calls SetContext; every
/// NavigateItem is created after that call and reads them back.
/// </summary>
internal class NavigationTreeProvider : TreeModel.ITreeProvider
{
	private readonly ParseContext m_context;
	private OutlineTree m_outline;
	private DiagnosticsFile m_file;
	private IVsTextView m_textView;
	private CompletionContext m_completionContext;

	public NavigationTreeProvider(ParseContext ctx, IVsTextView tv, CompletionContext cc)
	{
		m_context = ctx;
		m_textView = tv;
		m_completionContext = cc;
	}

	public TreeModel.ITreeAction[] Categories
	{
		get
		{
			return null;
		}
	}

	public TreeModel.IChildLoader GetRootNode()
	{
		return new ParsingNode(this);
	}

	public ImageList ImageList
	{
		get
		{
			return m_context.FileManager.Images;
		}
	}

	internal void SetContext(DiagnosticsFile file, OutlineTree outline)
	{
		m_file = file;
		m_outline = outline;
	}

	/// <summary>
	/// Only the line and the file stored by SetContext reach NavigateToLine; column is not passed
	/// on.
	/// </summary>
	internal void NavigateTo(int line, int column)
	{
		m_context.NavigateToLine(line, m_file);
	}

	/// <summary>
	/// Node for one outline entry; its label and navigation target come from the owner's stored
	/// outline and file.
	/// </summary>
	private class NavigateItem : TreeModel.ITreeNode
	{
		private NavigationTreeProvider m_owner;
		private OutlineTree.OutlineNode m_node;

		public NavigateItem(NavigationTreeProvider owner, OutlineTree.OutlineNode node)
		{
			m_owner = owner;
			m_node = node;
		}

		public TreeModel.IChildLoader GetChildNodes(int direction)
		{
			// Children come straight from the outline node, whatever the direction.
			return new LoadingNode(m_owner, m_node);
		}

		public int ImageIndex
		{
			get
			{
				return (int) CppCompletionSet.MapGlyphKind(m_node.Kind) * 6;
			}
		}

		public string Name
		{
			get
			{
				return m_owner.m_outline.GetLabel(m_node, true);
			}
		}

		public ContextMenuStrip ContextMenu
		{
			get
			{
				return new ContextMenuStrip()
				{
					Items = {
						{ "Navigate to " + Name, null, OnNavigate }
					}
				};
			}
		}

		void OnNavigate(object sender, EventArgs e)
		{
			m_owner.NavigateTo(m_node.Line, m_node.Column);
		}

		public void Activate()
		{
			OnNavigate(null, null);
		}
	}

	/// <summary>
	/// Root loader: acquires a search context for the view, builds an OutlineTree from the file's
	/// index info and publishes it before returning any node.
	/// </summary>
	private class ParsingNode : TreeModel.IChildLoader
	{
		private NavigationTreeProvider m_owner;

		public ParsingNode(NavigationTreeProvider owner)
		{
			m_owner = owner;
		}

		public void Cancel()
		{
		}

		public double Progress
		{
			get
			{
				return -1d;
			}
		}

		public string Label
		{
			get
			{
				return "Parsing...";
			}
		}

		public TreeModel.ITreeNode[] GetChildren(bool a)
		{
			// The handle is disposed when GetChildren returns, after the outline has been built.
			using (SearchContext.SearchContextHandle handle = m_owner.m_context.AcquireSearchContext(m_owner.m_textView, m_owner.m_completionContext, true))
			{
				// Returns null when there is no context, owning file, index info or outline.
				if (handle?.Owner?.Owner == null)
					return null;

				EntityInfo info = handle?.Owner?.Owner.RdbInfo;

				if (info == null || info.Outline == null)
					return null;

				OutlineTree outline = new OutlineTree(info);
				// Stored before the roots are returned, because NavigateItem.Name and NavigateTo
				// read these fields.
				m_owner.SetContext(handle?.Owner?.Owner, outline);

				if (outline.Roots == null)
					return null;

				return FunctionalHelpers.ToArray<NavigateItem>(FunctionalHelpers.Select<OutlineTree.OutlineNode, NavigateItem>(
					(IEnumerable<OutlineTree.OutlineNode>) outline.Roots, node => new NavigateItem(m_owner, node)));
			}
		}

		public bool IsPartial
		{
			get
			{
				return false;
			}
		}
	}

	/// <summary>
	/// Returns NavigateItems for the node's Children, or null when Children is null; unlike the
	/// other loaders in this file, it reports IsPartial as true.
	/// </summary>
	private class LoadingNode : TreeModel.IChildLoader
	{
		private readonly NavigationTreeProvider m_owner;
		private readonly OutlineTree.OutlineNode m_node;

		public LoadingNode(NavigationTreeProvider owner, OutlineTree.OutlineNode node)
		{
			m_owner = owner;
			m_node = node;
		}

		public void Cancel()
		{
		}

		public double Progress
		{
			get
			{
				return -1d;
			}
		}

		public string Label
		{
			get
			{
				return "Loading...";
			}
		}

		public TreeModel.ITreeNode[] GetChildren(bool a)
		{
			List<OutlineTree.OutlineNode> list = m_node.Children;

			if (list == null)
				return null;

			return FunctionalHelpers.ToArray<NavigateItem>(FunctionalHelpers.Select<OutlineTree.OutlineNode, NavigateItem>(
				(IEnumerable<OutlineTree.OutlineNode>) list, node => new NavigateItem(m_owner, node)));
		}

		public bool IsPartial
		{
			get
			{
				return true;
			}
		}
	}
}
