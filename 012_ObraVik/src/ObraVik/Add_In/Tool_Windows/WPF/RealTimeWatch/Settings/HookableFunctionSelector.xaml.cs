/*
 * A WPF user control lets the user mark potentially hookable symbols for instrumentation and
 * choose whether only the marked ones are instrumented. The InstrumentSelectedOnly dependency
 * property and the two radio buttons mirror each other: checking a button sets the property, and a
 * property change checks the matching button. The Space key and the select-all and select-none
 * buttons change Selected only on symbols whose Hookability is Hookable.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shapes;
using LanlaLix.Logic;

namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch.Settings
{
	public partial class HookableFunctionSelector : UserControl
	{
		//InstrumentSelectedOnly
		public static readonly DependencyProperty InstrumentSelectedOnlyProperty = DependencyProperty.Register("InstrumentSelectedOnly", typeof(bool), typeof(HookableFunctionSelector),
		   new PropertyMetadata(false, (s, e) => { (s as HookableFunctionSelector).OnInstrumentSelectedOnlyChanged(e); }));

		/// <summary>
		/// When the property is data-bound, the setter writes the value to the bound source
		/// property by reflection on the binding path rather than calling SetValue, so the binding
		/// is not replaced by a local value; any reflection failure is swallowed.
		/// </summary>
		public bool InstrumentSelectedOnly { get { return (bool)GetValue(InstrumentSelectedOnlyProperty); } set { var b = GetBindingExpression(InstrumentSelectedOnlyProperty); if (b != null) { try { var o = b.DataItem; o.GetType().GetProperty(b.ParentBinding.Path.Path).SetValue(o, value, null); } catch { } } else { SetValue(InstrumentSelectedOnlyProperty, value); } } }
		//Handle Property Changed
		private void OnInstrumentSelectedOnlyChanged(DependencyPropertyChangedEventArgs e) { if ((bool)e.NewValue) { rbSelectedOnly.IsChecked = true; } else { rbAll.IsChecked = true; } }

		public HookableFunctionSelector()
		{
			InitializeComponent();
		}

		private void ColumnHeader_Click(object sender, RoutedEventArgs e)
		{

		}

		private void ListView_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			var lv = sender as ListView;
			// Example: a 500-pixel list with other columns of 100 and 80 gives the name column 500
			// - (102 + 82) = 316, as each other column counts 2 extra pixels.
			nameColumn.Width = lv.ActualWidth - (from c in (lv.View as GridView).Columns where c != nameColumn select c.ActualWidth + 2).Sum();	//make the name column larger if there is room
		}

		private void rbAll_Checked(object sender, RoutedEventArgs e)
		{
			InstrumentSelectedOnly = false;
		}

		private void rbSelectedOnly_Checked(object sender, RoutedEventArgs e)
		{
			InstrumentSelectedOnly = true;
		}

		private void ListView_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Space)
			{
				var lv = sender as ListView;
				foreach (var s in lv.SelectedItems.OfType<PotentiallyHookableSymbol>())
					if (s.Hookability == HookabilityStatus.Hookable)
						s.Selected = !s.Selected;
				// Refreshing the default view makes the list re-read each item's Selected state
				// after the toggle.
				CollectionViewSource.GetDefaultView(lv.ItemsSource).Refresh();
			}
		}

		private void CheckAll(bool check)
		{
			foreach (var s in lvItems.Items.OfType<PotentiallyHookableSymbol>())
				if (s.Hookability == HookabilityStatus.Hookable)
					s.Selected = check;
			CollectionViewSource.GetDefaultView(lvItems.ItemsSource).Refresh();
		}

		private void SelectAll_Click(object sender, RoutedEventArgs e)
		{
			CheckAll(true);
		}

		private void SelectNone_Click(object sender, RoutedEventArgs e)
		{
			CheckAll(false);
		}
	}
}
