/*
 * Drop-down completion list that narrows as the filter text changes. Opening the popup snapshots
 * the Items provider's items. Each later change of Items or FilterString rebuilds FilteredItems
 * from that snapshot, raises PropertyChanged and selects the first entry. The host passes key
 * presses to TryHandleKey, which moves the selection, closes the popup or raises Commit, and a
 * double click on an entry also raises Commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    public partial class BasicCompletionPopup : Popup, INotifyPropertyChanged
    {
        /// <summary>
        /// Snapshot filled only in OnOpened; it is null before the first open or when Items is
        /// null.
        /// </summary>
        private List<CompletionPopupItem> _Items;

        public BasicCompletionPopup()
        {
            InitializeComponent();
        }

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            // The Items property callback refilters only this snapshot, so new provider items
            // appear only on the next open.
            _Items = Items?.GetItems();
            RefilterItems();
        }

        public void Show()
        {
            if (IsOpen)
                return;
            try
            {
                var r = PlacementTarget.PointToScreen(new Point(0, (PlacementTarget as FrameworkElement).ActualHeight));
                var s = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)r.X, (int)r.Y));
                // Caps the height at 200 or at the space left below the target on its screen; e.g.
                // a bottom edge at Y 900 with the working area ending at 1040 gives 140.
                MaxHeight = Math.Min(200, s.WorkingArea.Bottom - (int)r.Y);
            }
            catch
            {
                // A null target, a target that is not a FrameworkElement, or one not yet on screen
                // ends up here.
                MaxHeight = 200;
            }
            IsOpen = true;
        }

        public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(
            "Items", typeof(ICompletionPopupContentProvider), typeof(BasicCompletionPopup), new PropertyMetadata(null, (s,e) => (s as BasicCompletionPopup).RefilterItems()));

        public ICompletionPopupContentProvider Items
        {
            get { return (ICompletionPopupContentProvider)GetValue(ItemsProperty); }
            set { SetValue(ItemsProperty, value); }
        }

        /// <summary>
        /// Case-sensitive prefix matches come first, then case-insensitive substring matches; e.g.
        /// filter "Ab" over "xabY", "Abc", "abz" yields "Abc", "xabY", "abz". An empty filter or a
        /// null snapshot shows the snapshot unchanged.
        /// </summary>
        private void RefilterItems()
        {
            string f = FilterString;
            if (string.IsNullOrEmpty(f) || _Items == null)
                FilteredItems = _Items;
            else
            {
                var before = new List<CompletionPopupItem>();
                var after = new List<CompletionPopupItem>();
                foreach(var i in _Items)
                {
                    var v = i.Expression;
                    if (v == null)
                        continue;
                    if (v.StartsWith(f))
                        before.Add(i);
                    else if (v.IndexOf(f, StringComparison.InvariantCultureIgnoreCase) != -1)
                        after.Add(i);
                }

                // SolidMatch changes only on a non-empty filter, and lets Return commit only when
                // some item starts with the typed text.
                SolidMatch = before.Count > 0;
                before.AddRange(after);
                FilteredItems = before;
            }

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("FilteredItems"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SolidMatch"));
            Bd.Visibility = FilteredItems != null && FilteredItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            if (FilteredItems != null && FilteredItems.Count > 0)
                listBox.SelectedIndex = 0;
        }

        public bool SolidMatch { get; private set; }

        public List<CompletionPopupItem> FilteredItems { get; private set; }

        public static readonly DependencyProperty FilterStringProperty = DependencyProperty.Register(
            "FilterString", typeof(string), typeof(BasicCompletionPopup), new PropertyMetadata(null, (s, e) => (s as BasicCompletionPopup).RefilterItems()));

        public string FilterString
        {
            get { return (string)GetValue(FilterStringProperty); }
            set { SetValue(FilterStringProperty, value); }
        } 

        public CompletionPopupItem SelectedItem { get; set; }

        public event RoutedEventHandler Commit;
        public event PropertyChangedEventHandler PropertyChanged;

        public bool TryHandleKey(System.Windows.Input.KeyEventArgs e)
        {
            if (listBox.Items.Count == 0)
                return false;

            switch (e.Key)
            {
                // Up and Down clamp to the ends of the list; with no selection (-1), either key
                // lands on index 0.
                case System.Windows.Input.Key.Up:
                    listBox.SelectedIndex = Math.Max(listBox.SelectedIndex - 1, 0);
                    listBox.ScrollIntoView(listBox.SelectedItem);
                    return true;
                case System.Windows.Input.Key.Down:
                    listBox.SelectedIndex = Math.Min(listBox.SelectedIndex + 1, listBox.Items.Count - 1);
                    listBox.ScrollIntoView(listBox.SelectedItem);
                    return true;
                case System.Windows.Input.Key.Tab:
                    Commit?.Invoke(this, new RoutedEventArgs());
                    return true;
                case System.Windows.Input.Key.Return:
                    // Without a prefix match, returning false leaves Return to the caller.
                    if (SolidMatch)
                    {
                        Commit?.Invoke(this, new RoutedEventArgs());
                        return true;
                    }
                    return false;

                case System.Windows.Input.Key.Escape:
                    IsOpen = false;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Handling the preview event keeps the ListBox from processing the click itself. A double
        /// click commits, and a single click walks up the visual tree from the clicked panel to its
        /// ListBoxItem and selects that index.
        /// </summary>
        private void StackPanel_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            if (e.ClickCount >= 2)
            {
                Commit?.Invoke(this, new RoutedEventArgs());
                return;
            }

            for (var dpo = (DependencyObject)sender; dpo != null; dpo = System.Windows.Media.VisualTreeHelper.GetParent(dpo))
            {
                if (dpo is ListBoxItem)
                {
                    int index = listBox.ItemContainerGenerator.IndexFromContainer(dpo as ListBoxItem);
                    listBox.SelectedIndex = index;
                    break;
                }
            }
        }
    }

    public class CompletionPopupItem
    {
        public CompletionPopupItemType Type { get; set; }
        public string DisplayName { get; set; }
        public string Expression { get; set; }
    }
}
