/*
 * Row editor for a RealTimeWatchItem that switches between a read-only textBlock and an editable
 * textEdit as the item's IsEditing flag changes. It follows the item through DataContext changes.
 * By hooking the enclosing ListBoxItem, it lets typing or pasting on a selected row start an edit
 * seeded with that text. While editing, keys go to the completion popup first; Up, Down, Return
 * and Escape then end the edit through the item's EndEdit, and EditCompleted is raised whenever
 * IsEditing turns false.
 */
using System;

using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using System.ComponentModel;

namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    public partial class OnDemandEditBox : UserControl
    {
        private ListBoxItem _ParentItem;

        public static readonly DependencyProperty CompletionItemsProperty = DependencyProperty.Register("CompletionItems", typeof(ICompletionPopupContentProvider), typeof(OnDemandEditBox));

        public OnDemandEditBox()
        {
            InitializeComponent();
        }

        public ICompletionPopupContentProvider CompletionItems
        {
            get { return (ICompletionPopupContentProvider)GetValue(CompletionItemsProperty); }
            set { SetValue(CompletionItemsProperty, value); }
        }


        /// <summary>
        /// Losing focus closes the popup and, if the edit is still open, keeps the typed text;
        /// IsEditing is cleared before the text is stored in item.Text.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var item = (sender as FrameworkElement)?.DataContext as RealTimeWatchItem;
            if (item == null)
                return;
            if (completionPopup.IsOpen)
                completionPopup.IsOpen = false;

            if (!item.IsEditing)
                return;
            item.IsEditing = false;
            
            item.Text = (sender as TextBox).Text;
        }

        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2 && IsEnabled)
            {
                var item = (sender as FrameworkElement).DataContext as RealTimeWatchItem;
                item.IsEditing = true;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Moves the PropertyChanged subscription from the old item to the new one, so only the
        /// current item drives this control.
        /// </summary>
        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var old = e.OldValue as RealTimeWatchItem;
            if (old != null)
                old.PropertyChanged -= Item_PropertyChanged;
            old = e.NewValue as RealTimeWatchItem;
            if (old != null)
                old.PropertyChanged += Item_PropertyChanged;
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsEditing")
            {
                RealTimeWatchItem item = sender as RealTimeWatchItem;
                // Both parts are made visible first because Focus does nothing on a hidden
                // element; selecting all lets typing replace the text, and the final visibility is
                // applied afterwards.
                textBlock.Visibility = textEdit.Visibility = Visibility.Visible;

                if (item.IsEditing)
                {
                    textEdit.SelectionStart = 0;
                    textEdit.SelectionLength = textEdit.Text.Length;
                    textEdit.Focus();
                }
                else
                    EditCompleted?.Invoke(this, EventArgs.Empty);

                textBlock.Visibility = item.IsEditing ? Visibility.Hidden : Visibility.Visible;
                textEdit.Visibility = !item.IsEditing ? Visibility.Hidden : Visibility.Visible;
            }
        }

        /// <summary>
        /// Keys go to the open popup first; any key not handled below opens the popup, which Show
        /// ignores if it is already open.
        /// </summary>
        private void textEdit_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            RealTimeWatchItem item = (sender as FrameworkElement)?.DataContext as RealTimeWatchItem;
            if (item == null || !IsEnabled)
                return;

            if (completionPopup.IsOpen && completionPopup.TryHandleKey(e))
            {
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Down || e.Key == Key.Return)
            {
                item.EndEdit(e.Key, textEdit.Text);
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                item.EndEdit(e.Key, textEdit.Text);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Restoring the item's stored text first means EndEdit receives the pre-edit
                // value.
                textEdit.Text = item.Text;
                item.EndEdit(e.Key, textEdit.Text);
                e.Handled = true;
            }
            else
                completionPopup.Show();
        }

        /// <summary>
        /// Re-hooks TextInput and KeyDown onto the nearest ListBoxItem ancestor on each
        /// re-parenting, detaching from the previous one first so the handlers are not attached
        /// twice.
        /// </summary>
        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
            for (var dpo = (DependencyObject)this; dpo != null; dpo = System.Windows.Media.VisualTreeHelper.GetParent(dpo))
            {
                if (dpo is ListBoxItem)
                {
                    if (_ParentItem != null)
                    {
                        _ParentItem.TextInput -= _ParentItem_TextInput;
                        _ParentItem.KeyDown -= _ParentItem_KeyDown;
                    }

                    _ParentItem = dpo as ListBoxItem;
                    _ParentItem.TextInput += _ParentItem_TextInput;
                    _ParentItem.KeyDown += _ParentItem_KeyDown;
                    break;
                }
            }
        }

        private void _ParentItem_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+V or Ctrl+Insert starts an edit seeded with the clipboard text.
            if (e.Key == Key.V || e.Key == Key.Insert)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    BeginAutoInit(System.Windows.Clipboard.GetText());
                    e.Handled = true;
                }
            }
        }

        private void _ParentItem_TextInput(object sender, TextCompositionEventArgs e)
        {
            // Typed characters on the row are always consumed and open the popup, even when
            // BeginAutoInit declines to start an edit.
            e.Handled = true;
            BeginAutoInit(e.Text);
            completionPopup.Show();
        }

        /// <summary>
        /// Starts an edit only for a selected, enabled row that has an item. The caret is moved to
        /// the end last, after any select-all that entering edit mode performs, so further typing
        /// appends to the seeded text.
        /// </summary>
        private void BeginAutoInit(string text)
        {
            RealTimeWatchItem item = DataContext as RealTimeWatchItem;
            if (item == null || _ParentItem?.IsSelected != true || !IsEnabled)
                return;

            item.Text = text;
            textEdit.Text = text;
            item.IsEditing = true;
            textEdit.SelectionStart = textEdit.Text.Length;
            textEdit.SelectionLength = 0;
        }

        public event EventHandler EditCompleted;

        /// <summary>
        /// With no selected completion, the editor text becomes empty before EndEdit is called with
        /// Key.None; the popup closes either way.
        /// </summary>
        private void completionPopup_Commit(object sender, RoutedEventArgs e)
        {
            RealTimeWatchItem i = (sender as FrameworkElement)?.DataContext as RealTimeWatchItem;
            if (i != null)
            {
                textEdit.Text = completionPopup.SelectedItem?.Expression ?? "";
                i.EndEdit(Key.None, textEdit.Text);
            }
            completionPopup.IsOpen = false;
        }
    }
}
