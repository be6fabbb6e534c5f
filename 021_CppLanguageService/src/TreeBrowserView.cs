using System;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Tree view over a TreeModel provider. Children are loaded when a node is first expanded, on a
/// worker thread, with a placeholder node (the loader's label) in their place meanwhile; the host
/// is told of the load through the progress handler and can cancel it. With categories, a node
/// expands into one group per category (the toolbar buttons choose which are shown), and each
/// group into that direction's children.
/// </summary>
public class TreeBrowserView : UserControl
{
	public delegate void ToolbarChangedHandler(bool show, ToolStripButton[] buttons);
	public delegate void ExceptionHandler(Exception exception, ref bool handled);
	public delegate void ProgressHandler(bool show, string text, double completedFraction);

	/// <summary>
	/// A node of the browser: the root of a provider's tree (made with the provider, shown by
	/// NavigateTo), a model node, a category group under a model node, or the placeholder shown
	/// while children load.
	/// </summary>
	public class TreeBrowserNode : TreeNode
	{
		internal readonly TreeModel.ITreeProvider Provider;
		internal readonly TreeModel.ITreeNode Item;
		internal readonly int Category = -1;
		internal TreeModel.IChildLoader Loader;
		internal bool Loaded, Loading;

		public TreeBrowserNode(TreeModel.ITreeProvider provider)
		{
			Provider = provider;
		}

		internal TreeBrowserNode(TreeModel.ITreeNode item)
			: base(item.Name)
		{
			Item = item;
			ImageIndex = SelectedImageIndex = item.ImageIndex;
			ContextMenuStrip = item.ContextMenu;
		}

		internal TreeBrowserNode(TreeModel.ITreeNode item, int category, TreeModel.ITreeAction action)
			: base(action.FormatText(item))
		{
			Item = item;
			Category = category;
		}

		internal TreeBrowserNode(string placeholderText)
			: base(placeholderText)
		{
		}

		public TreeModel.ITreeNode ModelNode
		{
			get { return Item; }
		}
	}

	private TreeView m_Tree;
	private TreeBrowserNode m_Root;
	private TreeModel.ITreeAction[] m_Categories;
	private ToolStripButton[] m_CategoryButtons;
	private TreeBrowserNode m_LoadingNode;
	private System.Windows.Forms.Timer m_ProgressTimer;
	private ToolbarChangedHandler m_ToolbarHandler;
	private ExceptionHandler m_ExceptionHandler;
	private ProgressHandler m_ProgressHandler;

	public TreeBrowserView()
	{
		m_Tree = new TreeView();
		m_ProgressTimer = new System.Windows.Forms.Timer();
		SuspendLayout();
		m_Tree.Dock = DockStyle.Fill;
		m_Tree.HideSelection = false;
		m_Tree.ShowNodeToolTips = true;
		m_Tree.Name = "m_Tree";
		m_Tree.BeforeExpand += OnBeforeExpand;
		m_Tree.NodeMouseDoubleClick += OnNodeDoubleClick;
		m_Tree.KeyDown += OnTreeKeyDown;
		m_ProgressTimer.Interval = 250;
		m_ProgressTimer.Tick += OnProgressTimer;
		Controls.Add(m_Tree);
		Name = "TreeBrowserView";
		ResumeLayout(false);
	}

	public IntPtr GetWindowHandle()
	{
		return m_Tree.Handle;
	}

	public void SetExtraButtonHandler(ToolbarChangedHandler handler)
	{
		m_ToolbarHandler = handler;
	}

	public void SetExceptionReportHandler(ExceptionHandler handler)
	{
		m_ExceptionHandler = handler;
	}

	public void SetLoadingStatusHandler(ProgressHandler handler)
	{
		m_ProgressHandler = handler;
	}

	/// <summary>
	/// Shows node: a provider's root node replaces the whole tree (and the category buttons) and
	/// starts loading the top level; any other node is selected and scrolled into view.
	/// </summary>
	public void NavigateTo(TreeBrowserNode node)
	{
		if (node.Provider == null)
		{
			m_Tree.SelectedNode = node;
			node.EnsureVisible();
			return;
		}

		CancelLoadingRequested();
		m_Root = node;
		m_Categories = node.Provider.Categories;
		m_Tree.Nodes.Clear();
		m_Tree.ImageList = node.Provider.ImageList;

		// The buttons of the previous tree leave the host's toolbar before the new ones go in.
		if (m_CategoryButtons != null)
		{
			foreach (ToolStripButton button in m_CategoryButtons)
			{
				if (button.Owner != null)
					button.Owner.Items.Remove(button);
				button.Dispose();
			}
		}
		m_CategoryButtons = null;
		if (m_Categories != null)
		{
			m_CategoryButtons = new ToolStripButton[m_Categories.Length];
			for (int i = 0; i < m_Categories.Length; i++)
			{
				var button = new ToolStripButton(m_Categories[i].Label, m_Categories[i].Icon, OnCategoryButtonClick)
				{
					DisplayStyle = m_Categories[i].Icon != null ? ToolStripItemDisplayStyle.Image : ToolStripItemDisplayStyle.Text,
					CheckOnClick = true,
					Checked = true,
				};
				m_CategoryButtons[i] = button;
			}
		}
		if (m_ToolbarHandler != null)
			m_ToolbarHandler(true, m_CategoryButtons);

		node.Loader = node.Provider.GetRootNode();
		BeginLoad(node, m_Tree.Nodes, false);
	}

	/// <summary>Stops the running load; its placeholder stays until the loader returns.</summary>
	public void CancelLoadingRequested()
	{
		TreeBrowserNode loading = m_LoadingNode;
		if (loading != null && loading.Loader != null)
			loading.Loader.Cancel();
	}

	private bool IsCategoryShown(int category)
	{
		return m_CategoryButtons == null || category >= m_CategoryButtons.Length || m_CategoryButtons[category].Checked;
	}

	private void OnCategoryButtonClick(object sender, EventArgs e)
	{
		// Rebuilds the groups of every expanded node so hidden directions disappear at once.
		foreach (TreeNode node in m_Tree.Nodes)
			RebuildGroups(node as TreeBrowserNode);
	}

	private void RebuildGroups(TreeBrowserNode node)
	{
		if (node == null)
			return;
		if (node.Category < 0 && node.Item != null && node.Loaded && m_Categories != null)
		{
			node.Nodes.Clear();
			AddGroups(node);
			if (node.Nodes.Count == 0)
				node.Loaded = false;
		}
		foreach (TreeNode child in node.Nodes)
			RebuildGroups(child as TreeBrowserNode);
	}

	private void AddGroups(TreeBrowserNode node)
	{
		for (int i = 0; i < m_Categories.Length; i++)
		{
			if (!IsCategoryShown(i))
				continue;
			var group = new TreeBrowserNode(node.Item, i, m_Categories[i]);
			group.ImageIndex = group.SelectedImageIndex = node.ImageIndex;
			group.Nodes.Add(new TreeBrowserNode(""));
			node.Nodes.Add(group);
		}
	}

	/// <summary>A node that may have children gets an empty placeholder so it shows the expand box.</summary>
	private TreeBrowserNode CreateItemNode(TreeModel.ITreeNode item)
	{
		var node = new TreeBrowserNode(item);
		node.Nodes.Add(new TreeBrowserNode(""));
		return node;
	}

	private void OnBeforeExpand(object sender, TreeViewCancelEventArgs e)
	{
		TreeBrowserNode node = e.Node as TreeBrowserNode;
		if (node == null || node.Item == null || node.Loading)
			return;
		if (node.Loaded && (node.Loader == null || !node.Loader.IsPartial))
			return;

		if (node.Category < 0 && m_Categories != null)
		{
			node.Nodes.Clear();
			AddGroups(node);
			node.Loaded = true;
			return;
		}

		bool force = node.Loaded;
		node.Loader = node.Item.GetChildNodes(node.Category < 0 ? 0 : node.Category);
		if (node.Loader == null)
		{
			node.Nodes.Clear();
			node.Loaded = true;
			return;
		}
		BeginLoad(node, node.Nodes, force);
	}

	private void BeginLoad(TreeBrowserNode owner, TreeNodeCollection target, bool force)
	{
		TreeModel.IChildLoader loader = owner.Loader;
		target.Clear();
		target.Add(new TreeBrowserNode(loader.Label ?? "Loading..."));
		owner.Loading = true;
		m_LoadingNode = owner;
		ReportProgress(true, loader.Label, loader.Progress);
		m_ProgressTimer.Start();

		var thread = new Thread(() =>
		{
			TreeModel.ITreeNode[] children = null;
			Exception error = null;
			try
			{
				children = loader.GetChildren(force);
			}
			catch (Exception ex)
			{
				error = ex;
			}
			try
			{
				if (!IsDisposed && IsHandleCreated)
					BeginInvoke(new Action(() => EndLoad(owner, target, children, error)));
			}
			catch (InvalidOperationException)
			{
			}
		});
		thread.IsBackground = true;
		thread.Name = "Tree browser loader";
		// Makes the handle first, so the worker can always post its result back.
		if (!IsHandleCreated)
			CreateHandle();
		thread.Start();
	}

	private void EndLoad(TreeBrowserNode owner, TreeNodeCollection target, TreeModel.ITreeNode[] children, Exception error)
	{
		owner.Loading = false;
		owner.Loaded = true;
		// A newer navigation has replaced this tree; its result is dropped.
		if (owner.Provider != null && owner != m_Root)
			return;
		if (m_LoadingNode == owner)
		{
			m_LoadingNode = null;
			m_ProgressTimer.Stop();
			ReportProgress(false, null, -1);
		}

		m_Tree.BeginUpdate();
		try
		{
			target.Clear();
			if (error != null)
			{
				bool handled = false;
				if (m_ExceptionHandler != null)
					m_ExceptionHandler(error, ref handled);
				target.Add(new TreeBrowserNode("Error: " + error.Message));
			}
			else if (children != null)
			{
				foreach (TreeModel.ITreeNode child in children)
				{
					if (child != null)
						target.Add(CreateItemNode(child));
				}
			}
		}
		finally
		{
			m_Tree.EndUpdate();
		}
	}

	private void OnProgressTimer(object sender, EventArgs e)
	{
		TreeBrowserNode loading = m_LoadingNode;
		if (loading == null || loading.Loader == null)
		{
			m_ProgressTimer.Stop();
			return;
		}
		ReportProgress(true, loading.Loader.Label, loading.Loader.Progress);
	}

	private void ReportProgress(bool show, string text, double fraction)
	{
		if (m_ProgressHandler != null)
			m_ProgressHandler(show, text, fraction);
	}

	private void OnNodeDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
	{
		ActivateNode(e.Node as TreeBrowserNode);
	}

	private void OnTreeKeyDown(object sender, KeyEventArgs e)
	{
		if (e.KeyCode == Keys.Return)
		{
			ActivateNode(m_Tree.SelectedNode as TreeBrowserNode);
			e.Handled = true;
		}
	}

	private void ActivateNode(TreeBrowserNode node)
	{
		if (node == null || node.Item == null || node.Category >= 0)
			return;
		try
		{
			node.Item.Activate();
		}
		catch (Exception ex)
		{
			bool handled = false;
			if (m_ExceptionHandler != null)
				m_ExceptionHandler(ex, ref handled);
			if (!handled)
				throw;
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			CancelLoadingRequested();
			m_ProgressTimer.Dispose();
		}
		base.Dispose(disposing);
	}
}
