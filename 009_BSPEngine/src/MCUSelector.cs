/*
 * User control for picking an MCU from loaded BSPs, either from a filtered virtual list sorted by
 * friendly name or from a tree grouped by each MCU's hierarchical path. _AllMCUs holds every MCU
 * added; _FilteredMCUs is the list's filtered view, and list indices always refer into it. The
 * tree is built only when its tab is shown while empty or when its own filter changes, and AddBSP
 * empties it so it is rebuilt with the new MCUs. Selection changes are reported through
 * SelectedMCUChanged, whose flag is true when the change came from a selection deferred while the
 * list was hidden.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace BSPEngine
{
    public partial class MCUSelector : UserControl
    {
        /// <summary>
        /// Every MCU added so far, re-sorted after each AddBSP.
        /// </summary>
        private List<LoadedBSP.LoadedMCU> _AllMCUs = new List<LoadedBSP.LoadedMCU>();
        /// <summary>
        /// The virtual list reads rows from here by index, so VirtualListSize must track its count.
        /// </summary>
        private List<LoadedBSP.LoadedMCU> _FilteredMCUs = new List<LoadedBSP.LoadedMCU>();

        public MCUSelector()
        {
            InitializeComponent();

            lvMCUs.VisibleChanged += listView1_VisibleChanged;
            lvMCUs.Focus();
        }

        public void AddBSP(LoadedBSP bsp, LoadedBSP.LoadedMCU mcuToSelect = null)
        {
            _AllMCUs.AddRange(bsp.MCUs);

            // Lowercasing both names makes the order ignore case.
            _AllMCUs.Sort((a, b) => a.ExpandedMCU.UserFriendlyName.ToLower().CompareTo(b.ExpandedMCU.UserFriendlyName.ToLower()));
            UpdateMCUList(mcuToSelect);
            // With no nodes left, tabControl1_SelectedIndexChanged rebuilds the tree on the next
            // switch to its tab.
            tvMCUs.Nodes.Clear();
        }

        public void Reset()
        {
            _AllMCUs.Clear();
            // Changing the filter texts fires their TextChanged handlers; the explicit call below
            // refreshes the list even when the filter was already empty.
            txtFilter.Text = "";
            txtTreeFilter.Text = "";
            UpdateMCUList();
        }

        private void UpdateMCUList(LoadedBSP.LoadedMCU mcuToSelect = null)
        {
            _FilteredMCUs.Clear();
            tabControl1.SelectedIndex = 0; // switch to the MCUList tab

            // Matching is a case-insensitive substring test on the friendly name, so filter ab
            // keeps a device named XAB12.
            string filter = txtFilter.Text.ToLower();

            if (filter == "")
            {
                _FilteredMCUs.AddRange(_AllMCUs);
            }
            else
            {
                foreach (var item in _AllMCUs)
                {
                    if (item.ExpandedMCU.UserFriendlyName.ToLower().Contains(filter))
                        _FilteredMCUs.Add(item);
                }
            }

            // Changing VirtualListSize makes the ListView fetch rows through
            // listView1_RetrieveVirtualItem; the old selection is cleared because its indices
            // referred to the previous filtered list.
            lvMCUs.VirtualListSize = _FilteredMCUs.Count;
            lvMCUs.SelectedIndices.Clear();

            // Listeners are notified after every rebuild, even if nothing ends up selected.
            if (SelectedMCUChanged != null)
                SelectedMCUChanged(this, _DelayedActivationInProgress > 0);

            if (mcuToSelect != null)
            {
                // The MCU is matched by ID rather than by reference; if the filter hides it,
                // nothing is selected.
                for (int i = 0; i < _FilteredMCUs.Count; i++)
                {
                    if (_FilteredMCUs[i].ExpandedMCU.ID == mcuToSelect.ExpandedMCU.ID)
                    {
                        DoSelectItemByIndex(i);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Sizes above 10240 are shown in whole kilobytes, truncated: 131072 gives 128K, 10241
        /// gives 10K, while 10240 is shown as 10240.
        /// </summary>
        private string FormatSize(int size)
        {
            if (size > 10 * 1024)
                return string.Format("{0}K", size / 1024);
            else
                return string.Format("{0}", size);
        }

        void listView1_RetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
        {
            // Rows requested past the end of the current filtered list are left without an item.
            if (e.ItemIndex >= _FilteredMCUs.Count)
                return;

            int index = e.ItemIndex;

            // The ID is shown when an MCU has no friendly name.
            e.Item = new ListViewItem(_FilteredMCUs[index].ExpandedMCU.UserFriendlyName ?? _FilteredMCUs[index].ExpandedMCU.ID);
            e.Item.SubItems.Add(FormatSize(_FilteredMCUs[index].ExpandedMCU.RAMSize));
            e.Item.SubItems.Add(FormatSize(_FilteredMCUs[index].ExpandedMCU.FLASHSize));
        }

        private void txtFilter_TextChanged(object sender, EventArgs e)
        {
            UpdateMCUList();
        }

        public event EventHandler ListDoubleClicked;

        public event MCUChangedHandler SelectedMCUChanged;

        private void listView1_DoubleClick(object sender, EventArgs e)
        {
            if (ListDoubleClicked != null)
                ListDoubleClicked(this, e);
        }

        private void FillTreeView()
        {
            tvMCUs.Nodes.Clear();

            // Maps top-level path components to their nodes; each branch node's Tag holds the same
            // kind of map for its children, so paths sharing a prefix reuse existing branches.
            Dictionary<string, TreeNode> root = new Dictionary<string, TreeNode>();

            string filter = txtTreeFilter.Text.ToLower();

            // The list's current selection is carried over into the tree by ID.
            string currentSelection = null;
            if (lvMCUs.SelectedIndices.Count > 0)
                currentSelection = _FilteredMCUs[lvMCUs.SelectedIndices[0]].ExpandedMCU.ID;

            foreach (var mcu in _AllMCUs)
            {
                // The tree filter is separate from the list filter; an empty filter matches every
                // name.
                if (!mcu.ExpandedMCU.UserFriendlyName.ToLower().Contains(filter))
                    continue;

                string branch = mcu.ExpandedMCU.HierarchicalPath;
                // MCUs without a path are grouped under one shared branch.
                if (string.IsNullOrEmpty(branch))
                    branch = "Other devices";

                Dictionary<string, TreeNode> currentLevel = root;
                TreeNode currentNode = null;
                TreeNode lastNode = null;

                // Backslash separates levels, so A\B gives node A with child B; lastNode is the
                // parent that new nodes attach to.
                foreach (string component in branch.Split('\\'))
                {
                    if (currentLevel.TryGetValue(component, out currentNode))
                    {
                        currentLevel = currentNode.Tag as Dictionary<string, TreeNode>;
                    }
                    else
                    {
                        // A new node gets an empty child map in its Tag, which becomes the level
                        // searched for the next component.
                        currentLevel[component] = currentNode = new TreeNode(component) {Tag = currentLevel = new Dictionary<string, TreeNode>()};
                        if (lastNode == null)
                        {
                            tvMCUs.Nodes.Add(currentNode);
                        }
                        else
                        {
                            lastNode.Nodes.Add(currentNode);
                        }
                    }
                    lastNode = currentNode;
                }

                // Leaf nodes carry the LoadedMCU in Tag, which SelectedMCU reads back; for a
                // branch node its as-cast yields null.
                var n = new TreeNode(mcu.ExpandedMCU.UserFriendlyName) {Tag = mcu};
                currentNode.Nodes.Add(n);
                if (currentSelection == mcu.ExpandedMCU.ID)
                {
                    n.EnsureVisible();
                    tvMCUs.SelectedNode = n;
                }
            }
        }

        private void txtTreeFilter_TextChanged(object sender, EventArgs e)
        {
            FillTreeView();
        }

        public LoadedBSP.LoadedMCU SelectedMCU
        {
            get
            {
                // The result follows the visible tab: tab 0 uses the list selection, tab 1 the
                // selected tree node.
                switch (tabControl1.SelectedIndex)
                {
                    case 0:
                        if (lvMCUs.SelectedIndices.Count < 1)
                            return null;
                        return _FilteredMCUs[lvMCUs.SelectedIndices[0]];
                    case 1:
                        return tvMCUs.SelectedNode != null ? tvMCUs.SelectedNode.Tag as LoadedBSP.LoadedMCU : null;
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// -1 means nothing is pending; otherwise an index into _FilteredMCUs to select once the
        /// list becomes visible.
        /// </summary>
        private int _PendingItemToSelect = -1;
        /// <summary>
        /// Positive only while a deferred selection is being applied, so SelectedMCUChanged can
        /// report it as delayed.
        /// </summary>
        private int _DelayedActivationInProgress;

        private void DoSelectItemByIndex(int i)
        {
            // Selection in a hidden list is deferred until listView1_VisibleChanged runs.
            if (lvMCUs.Visible)
            {
                lvMCUs.SelectedIndices.Clear();
                lvMCUs.EnsureVisible(i);
                lvMCUs.SelectedIndices.Add(i);
            }
            else
                _PendingItemToSelect = i;
        }

        private void listView1_VisibleChanged(object sender, EventArgs e)
        {
            try
            {
                // Selection events raised while this is positive report delayedInitialization as
                // true.
                _DelayedActivationInProgress++;

                if (_PendingItemToSelect != -1 && lvMCUs.Visible)
                {
                    lvMCUs.SelectedIndices.Clear();
                    lvMCUs.EnsureVisible(_PendingItemToSelect);
                    lvMCUs.SelectedIndices.Add(_PendingItemToSelect);
                    _PendingItemToSelect = -1;
                }
            }
            finally
            {
                // The finally block restores the count even if applying the selection throws.
                _DelayedActivationInProgress--;
            }
        }

        private void listView1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Any selection change supersedes a pending deferred one.
            _PendingItemToSelect = -1;

            // Deselections, such as clearing before a new selection, are not reported.
            if (lvMCUs.SelectedIndices.Count == 0)
                return;

            if (SelectedMCUChanged != null)
                SelectedMCUChanged(this, _DelayedActivationInProgress > 0);
        }

        private void treeView1_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Tree selections are always reported as not delayed.
            if (SelectedMCUChanged != null)
                SelectedMCUChanged(this, false);
        }

        private void treeView1_DoubleClick(object sender, EventArgs e)
        {
            if (ListDoubleClicked != null)
                ListDoubleClicked(this, e);
        }

        private void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The tree is built only while empty, not on every switch to its tab.
            if (tabControl1.SelectedIndex == 1 && tvMCUs.Nodes.Count == 0)
            {
                FillTreeView();
            }
        }


        public void FocusOnFilter()
        {
            txtFilter.Focus();
        }

        /// <summary>
        /// Counts all added MCUs, ignoring both filters.
        /// </summary>
        public int MCUCount
        {
            get
            {
                return _AllMCUs.Count;
            }
        }

        /// <summary>
        /// delayedInitialization is true when the selection was applied as the list became visible.
        /// </summary>
        public delegate void MCUChangedHandler(object sender, bool delayedInitialization);

        private void lvMCUs_Resize(object sender, EventArgs e)
        {
            // Only a disabled list scrolls its selected row back into view on resize.
            if (lvMCUs.Enabled)
                return;
            if (lvMCUs.SelectedIndices.Count < 1)
                return;
            lvMCUs.EnsureVisible(lvMCUs.SelectedIndices[0]);
        }

    }
}
