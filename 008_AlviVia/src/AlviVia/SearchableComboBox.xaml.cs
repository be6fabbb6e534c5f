/*
 * A WPF user control that pairs a combo box with a search text box which narrows the list of items
 * it offers. Assigning AllItems copies the items into a private list and rebuilds Data, which is
 * announced through PropertyChanged. Each real edit of the search text rebuilds Data, keeping
 * items whose text contains the filter, ignoring case. A placeholder text is swapped in and out on
 * focus changes and is never used as a filter. SelectedIndexChanged forwards selection changes. If
 * the drop-down closes with no real selection, the item selected when it opened is restored.
 * IconConverter turns an item's icon index into a bitmap through IImageListHolder and caches the
 * result per control.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using GalleRio.GUI;
using LanguageServiceInterfaces;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;

namespace AlviVia
{
    /// <summary>
    /// Marker type for the placeholder entry; the DropDownClosed handler treats a selected
    /// SearchItem as having no selection.
    /// </summary>
    public class SearchItem
    {
        /// <summary>
        /// Static and not readonly, so reassigning it changes the text that the focus handlers
        /// write and that TextChanged skips.
        /// </summary>
        public static string DEFAULTSEARCHTEXT = "<Search>";
    }

	public partial class SearchableComboBox : UserControl,INotifyPropertyChanged
	{
		/// <summary>
		/// Like the other brush properties below, the change callback only raises PropertyChanged
		/// under the CLR name, so INotifyPropertyChanged listeners see new values too.
		/// </summary>
		public static readonly DependencyProperty SelectionBackgroundProperty =
			DependencyProperty.Register("SelectionBackground", typeof(Brush), typeof(SearchableComboBox), new PropertyMetadata(Brushes.DarkGray, OnSelectionBackgroundPropertyChanged));

		public Brush SelectionBackground
		{
			get
			{
				return (Brush)GetValue(SelectionBackgroundProperty);
			}
			set
			{
				SetValue(SelectionBackgroundProperty, value);
			}
		}


		/// <summary>
		/// The callback runs only for instances of the owner type, so the cast gives a
		/// SearchableComboBox.
		/// </summary>
		private static void OnSelectionBackgroundPropertyChanged(DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
		{
			(d as SearchableComboBox).OnPropertyChanged("SelectionBackground");
		}

		public static readonly DependencyProperty SelectionForegroundProperty =
			DependencyProperty.Register("SelectionForeground", typeof(Brush), typeof(SearchableComboBox), new PropertyMetadata(Brushes.White, OnSelectionForegroundPropertyChanged));

		public Brush SelectionForeground
		{
			get
			{
				return (Brush)GetValue(SelectionForegroundProperty);
			}
			set
			{
				SetValue(SelectionForegroundProperty, value);
			}
		}

		private static void OnSelectionForegroundPropertyChanged(DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
		{
			(d as SearchableComboBox).OnPropertyChanged("SelectionForeground");
		}

		public static readonly DependencyProperty ComboBoxBorderProperty =
			DependencyProperty.Register("ComboBoxBorder", typeof(Brush), typeof(SearchableComboBox), new PropertyMetadata(Brushes.LightGray, OnComboBoxBorderPropertyChanged));

		public Brush ComboBoxBorder
		{
			get
			{
				return (Brush)GetValue(ComboBoxBorderProperty);
			}
			set
			{
				SetValue(ComboBoxBorderProperty, value);
			}
		}

		private static void OnComboBoxBorderPropertyChanged(DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
		{
			(d as SearchableComboBox).OnPropertyChanged("ComboBoxBorder");
		}

		  public static readonly DependencyProperty ComboBoxMouseDownBorderProperty =
			DependencyProperty.Register("ComboBoxMouseDownBorder", typeof(Brush), typeof(SearchableComboBox), new PropertyMetadata(Brushes.LightGray, OnComboBoxBorderMouseDownPropertyChanged));

		public Brush ComboBoxMouseDownBorder
		{
			get
			{
				return (Brush)GetValue(ComboBoxMouseDownBorderProperty);
			}
			set
			{
				SetValue(ComboBoxMouseDownBorderProperty, value);
			}
		}

		private static void OnComboBoxBorderMouseDownPropertyChanged(DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
		{
			(d as SearchableComboBox).OnPropertyChanged("ComboBoxMouseDownBorder");
		}

		public static readonly DependencyProperty ComboBoxMouseOverBorderProperty =
		DependencyProperty.Register("ComboBoxMouseOverBorder", typeof(Brush), typeof(SearchableComboBox), new PropertyMetadata(Brushes.LightGray, OnComboBoxBorderMouseOverPropertyChanged));

		public Brush ComboBoxMouseOverBorder
		{
			get
			{
				return (Brush)GetValue(ComboBoxMouseOverBorderProperty);
			}
			set
			{
				SetValue(ComboBoxMouseOverBorderProperty, value);
			}
		}

		private static void OnComboBoxBorderMouseOverPropertyChanged(DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
		{
			(d as SearchableComboBox).OnPropertyChanged("ComboBoxMouseOverBorder");
		}


		public static readonly DependencyProperty ComboBoxMouseDownBackgroundProperty =
		DependencyProperty.Register("ComboBoxMouseDownBackground", typeof(Brush), typeof(SearchableComboBox), new PropertyMetadata(Brushes.LightGray, OnComboBoxMouseDownBackgroundPropertyChanged));

		public Brush ComboBoxMouseDownBackground
		{
			get
			{
				return (Brush)GetValue(ComboBoxMouseDownBackgroundProperty);
			}
			set
			{
				SetValue(ComboBoxMouseDownBackgroundProperty, value);
			}
		}

		private static void OnComboBoxMouseDownBackgroundPropertyChanged(DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
		{
			(d as SearchableComboBox).OnPropertyChanged("ComboBoxMouseDownBackground");
		}


		public static readonly DependencyProperty ComboBoxMouseOverBackgroundProperty =
		DependencyProperty.Register("ComboBoxMouseOverBackground", typeof(Brush), typeof(SearchableComboBox), new PropertyMetadata(Brushes.LightGray, OnComboBoxMouseOverBackgroundPropertyChanged));

		public Brush ComboBoxMouseOverBackground
		{
			get
			{
				return (Brush)GetValue(ComboBoxMouseOverBackgroundProperty);
			}
			set
			{
				SetValue(ComboBoxMouseOverBackgroundProperty, value);
			}
		}

		private static void OnComboBoxMouseOverBackgroundPropertyChanged(DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
		{
			(d as SearchableComboBox).OnPropertyChanged("ComboBoxMouseOverBackground");
		}

		public static readonly DependencyProperty ComboBoxGlyphProperty =
		DependencyProperty.Register("ComboBoxGlyph", typeof(Brush), typeof(SearchableComboBox), new PropertyMetadata(Brushes.Black, OnComboBoxGlyphPropertyChanged));

		public Brush ComboBoxGlyph
		{
			get
			{
				return (Brush)GetValue(ComboBoxGlyphProperty);
			}
			set
			{
				SetValue(ComboBoxGlyphProperty, value);
			}
		}

		private static void OnComboBoxGlyphPropertyChanged(DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
		{
			(d as SearchableComboBox).OnPropertyChanged("ComboBoxGlyph");
		}

		public static readonly DependencyProperty ComboBoxMouseOverGlyphProperty =
		DependencyProperty.Register("ComboBoxMouseOverGlyph", typeof(Brush), typeof(SearchableComboBox), new PropertyMetadata(Brushes.Black, OnComboBoxMouseOverGlyphPropertyChanged));

		public Brush ComboBoxMouseOverGlyph
		{
			get
			{
				return (Brush)GetValue(ComboBoxMouseOverGlyphProperty);
			}
			set
			{
				SetValue(ComboBoxMouseOverGlyphProperty, value);
			}
		}

		private static void OnComboBoxMouseOverGlyphPropertyChanged(DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
		{
			(d as SearchableComboBox).OnPropertyChanged("ComboBoxMouseOverGlyph");
		}



		/// <summary>
		/// Defaults to null; IconConverter yields no icon while it is unset.
		/// </summary>
		public static readonly DependencyProperty IconListProperty =
		DependencyProperty.Register("IconList", typeof(IImageListHolder), typeof(SearchableComboBox), new PropertyMetadata(null, OnIconListPropertyChanged));

		public IImageListHolder IconList
		{
			get
			{
				return (IImageListHolder)GetValue(IconListProperty);
			}
			set
			{
				SetValue(IconListProperty, value);
			}
		}

		private static void OnIconListPropertyChanged(DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
		{
			(d as SearchableComboBox).OnPropertyChanged("IconList");
		}

		/// <summary>
		/// Plain CLR property with no change notification, so changing it after load notifies
		/// nothing.
		/// </summary>
		public bool ShowSearchBox { get; set; } = true;

		/// <summary>
		/// The setter copies the items into a new list, so later changes to the caller's collection
		/// are not seen; null gives an empty list. Data is then rebuilt unfiltered, but
		/// _CachedSearchText keeps the old filter.
		/// </summary>
		public IEnumerable<LeafItem> AllItems
		{
			get { return _AllItems; ; }
			set
			{
				_AllItems = new List<LeafItem>();                
					if (value != null)
					{
						_AllItems.AddRange(value);
					}
				UpdateFilteredItemList();
			}
		}

        private List<LeafItem> _AllItems = new List<LeafItem>();

		/// <summary>
		/// Keyed by icon index only; nothing here clears it, so entries stay when IconList is
		/// replaced.
		/// </summary>
		internal Dictionary<int, BitmapImage> CachedIcons = new Dictionary<int, BitmapImage>();

		/// <summary>
		/// Data is replaced by a new collection on each filter rather than changed in place, so
		/// consumers must react to the "Data" property change.
		/// </summary>
		public ObservableCollection<object> Data { get; protected set; }		
		/// <summary>
		/// Starts with an empty delegate, so OnPropertyChanged can invoke it with no null check.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged = delegate { };

		public SearchableComboBox()
		{
			this.InitializeComponent();
			// Runs the AllItems setter so Data is non-null before any text handler reads
			// Data.Count.
			AllItems = new List<LeafItem>();
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
		}

		/// <summary>
		/// Last filter applied; null until the first real edit, and restored into a newly
		/// initialised text box.
		/// </summary>
		string _CachedSearchText;

        /// <summary>
        /// Checks run in order: same text as the last filter, placeholder text, then empty text.
        /// Only new, real text reaches the filter.
        /// </summary>
        private void TextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			if (!(sender is TextBox))
				return;

			if (_CachedSearchText == (sender as TextBox).Text)
				return;

            if (SearchItem.DEFAULTSEARCHTEXT == (sender as TextBox).Text)
                return;

            // When the text is cleared, Data is rebuilt only if the filter had removed items;
            // otherwise a rebuild would just repeat the same list.
            if ((sender as TextBox).Text == "")
			{
				_CachedSearchText = "";

				if (Data.Count != _AllItems.Count)
					UpdateFilteredItemList(null);
				
				return;
			}

			_CachedSearchText = (sender as TextBox).Text;


			UpdateFilteredItemList(_CachedSearchText);
		}

		private void UpdateFilteredItemList(string filter = null)
		{
			// IndexOf with InvariantCultureIgnoreCase gives a substring match: filter "AB" keeps
			// "Cabinet" because "ab" is found at index 1.
			var filteredItems = string.IsNullOrEmpty(filter) ?  new ObservableCollection<object>(AllItems) : new ObservableCollection<object>(AllItems.Where(i => i.Text.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1));

            Data = filteredItems;
			OnPropertyChanged("Data");
		}

		/// <summary>
		/// Takes the first item of the unfiltered list, not of Data; the SelectedItem setter
		/// handles the case where the current filter hides it.
		/// </summary>
		public void SelectFirstItem()
		{
			if (_AllItems.Count > 0)
				this.SelectedItem = _AllItems[0];
		}

        protected void OnPropertyChanged(string prop)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(prop));
        }

        /// <summary>
        /// Puts the last filter back into the text box, focuses it and moves the caret to the end,
        /// so typing carries on after the filter text.
        /// </summary>
        private void TextBox_Initialized(object sender, EventArgs e)
        {
            if (sender is TextBox)
            {
                if (_CachedSearchText != null)
                {
                    (sender as TextBox).Text = _CachedSearchText;
                    (sender as TextBox).Focus();
                    (sender as TextBox).CaretIndex = (sender as TextBox).Text.Length;
                }
            }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Marking Enter handled stops the key event from bubbling on to enclosing elements.
            if (e.Key == Key.Enter || e.Key == Key.Return)
                e.Handled = true;
        }

        object _SelectionBeforeDropDown;

        /// <summary>
        /// Saved here so DropDownClosed can restore it if the drop-down closes with no real
        /// selection.
        /// </summary>
        private void cmbTest_DropDownOpened(object sender, EventArgs e)
        {
            _SelectionBeforeDropDown = (this.cmbTest.SelectedItem);
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Clearing the placeholder makes TextChanged take its empty-text path, which restores
            // the full list if a filter was active.
            if (sender is TextBox)
                if ((sender as TextBox).Text == SearchItem.DEFAULTSEARCHTEXT)
                    (sender as TextBox).Text = "";
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // The placeholder is skipped by TextChanged, so writing it back does not change the
            // filter.
            if (sender is TextBox)
                if ((sender as TextBox).Text == "")
                    (sender as TextBox).Text = SearchItem.DEFAULTSEARCHTEXT;
        }

        public event EventHandler SelectedIndexChanged;
		private void cmbTest_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
            // Pure deselection adds no items, so it does not raise SelectedIndexChanged.
            if (e.AddedItems.Count == 0)
                return;

            if (!(sender is ComboBox))
				return;

            if (SelectedIndexChanged != null)
                SelectedIndexChanged(this, EventArgs.Empty);
		}

		public LeafItem SelectedItem
		{
			// Returns null when the selection is not a LeafItem, for example a SearchItem.
			get
			{
				return this.cmbTest.SelectedItem as LeafItem;
			}
			set
			{
				this.cmbTest.SelectedItem = value;

				// If the value is hidden by the current filter, the combo box leaves the selection
				// null; Data is rebuilt unfiltered and the same value is tried again.
				if (this.cmbTest.SelectedItem == null && this.cmbTest.Items.Count > 0)
				{
					this.UpdateFilteredItemList(null);
					this.cmbTest.SelectedItem = value;
				}
				
			}
		}

        private void cmbTest_DropDownClosed(object sender, EventArgs e)
        {
            // Puts back the item saved when the drop-down opened, so closing on nothing or on the
            // search entry keeps the previous choice.
            if (this.cmbTest.SelectedItem == null || this.cmbTest.SelectedItem is SearchItem)
            {
                this.cmbTest.SelectedItem = _SelectionBeforeDropDown;
            }
        }
    }

	public class IconConverter : System.Windows.Data.IMultiValueConverter
	{
		/// <summary>
		/// values must be, in order, the control, its IImageListHolder and an int icon index. A
		/// failed cast or any exception thrown by GetImage returns null instead of failing the
		/// binding.
		/// </summary>
		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
            try
            {
                var control = (SearchableComboBox)values[0];
                var handle = (IImageListHolder)values[1];
                var iconIndex = (int)values[2];

                if (control == null || handle == null)
                    return null;

                BitmapImage finalIcon;

                if (!control.CachedIcons.TryGetValue(iconIndex, out finalIcon))
                {
                    // The image list holder cuts the icon out of the native list.
                    finalIcon = handle.GetImage(iconIndex);

                    // The result is stored even if it is null, so each index is asked for only
                    // once per control.
                    control.CachedIcons[iconIndex] = finalIcon;
                }

                return finalIcon;


            }
            catch
            {
                return null;
            }
        }

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			// Conversion works in one direction only.
			throw new NotSupportedException();
		}
	}

}
