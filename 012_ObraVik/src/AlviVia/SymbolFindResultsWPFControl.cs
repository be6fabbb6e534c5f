/*
 * Builds a dock panel whose top strip (progress bar, message and Cancel button) sits above a tree
 * that fills the rest. DisplayProgress shows the strip and HideProgressGUI collapses it. Each root
 * node passed in becomes a tree item whose whole subtree is built at once and expanded, with the
 * node kept in the item's Tag. Item headers are built from the node's coloured text blocks, and
 * they are rebuilt for the whole tree whenever ShowFullFilePaths is set. Highlight colours come
 * from the host and are turned into WPF brushes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LanguageServiceInterfaces;

namespace AlviVia
{
    /// <summary>
    /// The Find Symbol Results window: the references the C/C++ engine found, as a tree of nodes
    /// whose text is made of coloured runs, with the search's progress above it while it runs.
    /// Double-clicking a node opens its location; a double-click elsewhere is raised as
    /// UnroutedDoubleClick.
    /// </summary>
    public class SymbolFindResultsWPFControl : UserControl, ISymbolFindResultsControl
    {
        readonly IAdvancedControlHost _Host;
        readonly TreeView _Tree = new TreeView();
        /// <summary>
        /// The strip stays collapsed until the first DisplayProgress call.
        /// </summary>
        readonly StackPanel _Progress = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
        readonly TextBlock _ProgressText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
        /// <summary>
        /// Maximum is 1 because progress arrives as a fraction.
        /// </summary>
        readonly ProgressBar _ProgressBar = new ProgressBar { Width = 150, Height = 14, Maximum = 1 };
        bool _ShowFullFilePaths;

        public SymbolFindResultsWPFControl(IAdvancedControlHost host)
        {
            _Host = host;
            var cancel = new Button { Content = "Cancel" };
            // The button only raises Cancel; it changes nothing in this control.
            cancel.Click += (s, e) => Cancel?.Invoke(this, EventArgs.Empty);
            _Progress.Children.Add(_ProgressBar);
            _Progress.Children.Add(_ProgressText);
            _Progress.Children.Add(cancel);
            var dock = new DockPanel();
            DockPanel.SetDock(_Progress, Dock.Top);
            dock.Children.Add(_Progress);
            dock.Children.Add(_Tree);
            Content = dock;
            _Tree.MouseDoubleClick += OnDoubleClick;
        }

        public event EventHandler Cancel;
        public event EventHandler UnroutedDoubleClick;

        public bool ShowFullFilePaths
        {
            get { return _ShowFullFilePaths; }
            set
            {
                _ShowFullFilePaths = value;
                // The flag is only stored here. Every header is then rebuilt, and each node is
                // asked again for its text through TriggerTextUpdate.
                foreach (TreeViewItem item in _Tree.Items)
                    UpdateText(item);
            }
        }

        public void HideProgressGUI()
        {
            _Progress.Visibility = Visibility.Collapsed;
        }

        public void DisplayProgress(string globalCacheMessage, double mappedProgress, string progressText)
        {
            _Progress.Visibility = Visibility.Visible;
            // Out-of-range values are clamped, so 1.3 shows as 1 and -0.2 shows as 0.
            _ProgressBar.Value = Math.Max(0, Math.Min(1, mappedProgress));
            // When there is a cache message it comes first, separated from the progress text by
            // one space.
            _ProgressText.Text = globalCacheMessage != null ? globalCacheMessage + " " + progressText : progressText;
        }

        public void ResetContent()
        {
            _Tree.Items.Clear();
        }

        public void AddSingleEntityRefs(ISymbolFindResultsNode rootNode)
        {
            if (rootNode != null)
                _Tree.Items.Add(MakeItem(rootNode));
        }

        TreeViewItem MakeItem(ISymbolFindResultsNode node)
        {
            var item = new TreeViewItem { Tag = node, IsExpanded = true };
            UpdateText(item);
            // A node with null ChildNodes gets no children. The recursion builds every level
            // immediately, not on expansion.
            foreach (var child in node.ChildNodes ?? new ISymbolFindResultsNode[0])
                item.Items.Add(MakeItem(child));
            return item;
        }

        void UpdateText(TreeViewItem item)
        {
            // Tag must hold the node, which MakeItem guarantees. Each call rebuilds this header
            // and then recurses into all children.
            var node = (ISymbolFindResultsNode)item.Tag;
            node.TriggerTextUpdate();
            var text = new TextBlock();
            foreach (var block in node.Text ?? new ColoredTextBlock[0])
                text.Inlines.Add(new System.Windows.Documents.Run(block.Text) { Foreground = block.Foreground, Background = block.Background });
            item.Header = text;
            foreach (TreeViewItem child in item.Items)
                UpdateText(child);
        }

        void OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The node comes from the tree's selected item, not from the item under the mouse.
            // With no selection, or a tag that is not a node, UnroutedDoubleClick is raised
            // instead.
            var node = (_Tree.SelectedItem as TreeViewItem)?.Tag as ISymbolFindResultsNode;
            if (node != null)
                node.OnDoubleClick();
            else
                UnroutedDoubleClick?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }

        public Brush GetHighlightBrush(HighlightBrushType type, bool returnTextBrush)
        {
            // No brush is made without a host or for the None type. returnTextBrush chooses the
            // foreground colour over the background, and the conversion copies alpha along with
            // red, green and blue.
            if (_Host == null || type == HighlightBrushType.None)
                return null;
            System.Drawing.Color back, fore;
            _Host.GetSymbolResultHighlightColors(type, out back, out fore);
            var color = returnTextBrush ? fore : back;
            return new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
        }
    }
}
