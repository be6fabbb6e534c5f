/*
 * Presents two call trees, by function and by source line, in tabs, and reads each node's children
 * only when needed: AddChildren puts an empty placeholder under every node that has children, and
 * Tree_BeforeExpand swaps it for the real children the first time the node opens. Fill stores the
 * root's inclusive sample count in the TreeView's Tag, and every level added later uses it as the
 * percentage base. The handler set with r receives null for the session and the double-clicked
 * node's Info.
 */
namespace LanlaLix
{
	using System;
	using System.Windows.Forms;
	using LanlaLix.Logic;

	/// <summary>
	/// Shows a profiler report's call trees, by function and by source line; a node's children are read when it is
	/// expanded. Double-clicking a node hands its location to the handler set with r.
	/// </summary>
	public class ProfilerViewModel : UserControl
	{
		readonly TabControl _Tabs = new TabControl { Dock = DockStyle.Fill };
		internal readonly TreeView FunctionTree = new TreeView { Dock = DockStyle.Fill, Name = "FunctionTree" };
		internal readonly TreeView LineTree = new TreeView { Dock = DockStyle.Fill, Name = "LineTree" };
		ProfilerSession.q _LocationSelected;
		bool _ShowTimes;

		public ProfilerViewModel()
		{
			AddPage("Functions", FunctionTree);
			AddPage("Lines", LineTree);
			Controls.Add(_Tabs);
		}

		void AddPage(string title, TreeView tree)
		{
			var page = new TabPage(title);
			page.Controls.Add(tree);
			_Tabs.TabPages.Add(page);
			tree.BeforeExpand += Tree_BeforeExpand;
			tree.NodeMouseDoubleClick += (s, e) =>
			{
				// Placeholder nodes have no ICallTreeNode tag, so double-clicking them does
				// nothing.
				var node = e.Node.Tag as ICallTreeNode;
				if (node != null)
					_LocationSelected?.Invoke(null, node.Info);
			};
		}

		/// <summary>Sets the handler of double-clicked locations</summary>
		public void r(ProfilerSession.q handler)
		{
			_LocationSelected = handler;
		}

		/// <summary>Shows the two trees (null trees clear the view); instrumentation reports also show times</summary>
		public void b(CallTreeStorage.Reader functionTree, CallTreeStorage.Reader lineTree, bool isInstrumentation)
		{
			_ShowTimes = isInstrumentation;
			Fill(FunctionTree, functionTree?.Root);
			Fill(LineTree, lineTree?.Root);
		}

		void Fill(TreeView tree, ICallTreeNode root)
		{
			tree.BeginUpdate();
			tree.Nodes.Clear();
			// The total is kept as a boxed int (0 for an empty view) because Tree_BeforeExpand
			// casts it back with (int).
			tree.Tag = root?.InclusiveSamples ?? 0;
			if (root != null)
				AddChildren(tree.Nodes, root, root.InclusiveSamples);
			tree.EndUpdate();
		}

		void AddChildren(TreeNodeCollection nodes, ICallTreeNode parent, int totalSamples)
		{
			foreach (var child in parent.GetChildren())
			{
				var node = new TreeNode(Describe(child, totalSamples)) { Tag = child };
				if (child.HasChildren)
					node.Nodes.Add(new TreeNode());
				nodes.Add(node);
			}
		}

		void Tree_BeforeExpand(object sender, TreeViewCancelEventArgs e)
		{
			var node = e.Node.Tag as ICallTreeNode;
			// Goes on only while the single child is the untagged placeholder, so children are
			// read once; on later expansions the real, tagged nodes are already there.
			if (node == null || e.Node.Nodes.Count != 1 || e.Node.Nodes[0].Tag != null)
				return;
			e.Node.Nodes.Clear();
			AddChildren(e.Node.Nodes, node, (int)e.Node.TreeView.Tag);
		}

		internal string Describe(ICallTreeNode node, int totalSamples)
		{
			var info = node.Info;
			// A function with no name is shown by address, e.g. address 4660 becomes "0x1234".
			string name = info.FunctionName ?? string.Format("0x{0:x}", info.FunctionAddr);
			if (node.Type == CallTreeNodeType.Line)
				name = string.Format("{0}:{1} ({2})", info.SourceFile ?? "??", info.LineNumber, name);
			else if (node.Type == CallTreeNodeType.InterruptHandler)
				name += " [interrupt]";
			// Example: 25 inclusive samples out of a root total of 200 give 12.5, shown as
			// "12.5%"; a total of 0 shows 0% instead of dividing by zero.
			double percent = totalSamples == 0 ? 0 : node.InclusiveSamples * 100.0 / totalSamples;
			string text = string.Format("{0} - {1} samples ({2:0.0}%), {3} own", name, node.InclusiveSamples, percent, node.ExclusiveSamples);
			if (_ShowTimes)
				text += string.Format(", time {0} ({1} own)", node.InclusiveTime, node.ExclusiveTime);
			return text;
		}
	}
}
