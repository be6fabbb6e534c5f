/*
 * A ListBox that shows a DiagnosticsLog: its items come from the Lines of the DataContext, and
 * each item is drawn by a TextBlock bound to the line's Text and Color. After every change to the
 * items, the last item is scrolled into view.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace ObraVik.Common_GUI.WPF
{
    /// <summary>
    /// Shows the coloured lines of the DiagnosticsLog that is its DataContext, in a fixed-width font;
    /// a line whose colour was left unset (transparent) takes the box's own text colour.
    /// </summary>
    public class FastLogTextBox : ListBox
    {
        class LineColorConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // A colour with alpha 0 gives UnsetValue, so the binding sets nothing and the
                // TextBlock inherits the list box's Foreground.
                if (value is Color color && color.A != 0)
                    return new SolidColorBrush(color);
                return DependencyProperty.UnsetValue;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // The Foreground binding is one-way, so nothing converts back.
                throw new NotSupportedException();
            }
        }

        public FastLogTextBox()
        {
            FontFamily = new FontFamily("Consolas");
            // The path is relative to DataContext, so no lines appear until a DiagnosticsLog is
            // set there.
            SetBinding(ItemsSourceProperty, new Binding(nameof(DiagnosticsLog.Lines)));
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(nameof(DiagnosticsLog.Line.Text)));
            text.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(DiagnosticsLog.Line.Color)) { Converter = new LineColorConverter() });
            ItemTemplate = new DataTemplate { VisualTree = text };
        }

        protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            // This runs on adds, removes and clears alike, so the newest line stays visible as the
            // log grows.
            if (Items.Count > 0)
                ScrollIntoView(Items[Items.Count - 1]);
        }
    }
}
