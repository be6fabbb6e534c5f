/*
 * Overlay that makes hint content follow the mouse across a canvas while keeping it inside the
 * control's bounds. The host forwards mouse events to HandleMouseEvent, which either moves
 * contentPresenter to the pointer or sets HideHint when the pointer leaves. Hint and the three
 * brush properties are plain dependency properties for bindings. HintTemplateSelector picks a
 * template only for BasicFloatingHint values.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    public partial class FloatingHintOverlay : UserControl
    {
        public FloatingHintOverlay()
        {
            InitializeComponent();
        }

        public Brush HintBackground
        {
            get { return (Brush)GetValue(HintBackgroundProperty); }
            set { SetValue(HintBackgroundProperty, value); }
        }

        public Brush HintForeground
        {
            get { return (Brush)GetValue(HintForegroundProperty); }
            set { SetValue(HintForegroundProperty, value); }
        }

        public Brush HintBorder
        {
            get { return (Brush)GetValue(HintBorderProperty); }
            set { SetValue(HintBorderProperty, value); }
        }

        public static readonly DependencyProperty HintBackgroundProperty = DependencyProperty.Register("HintBackground", typeof(Brush), typeof(FloatingHintOverlay));
        public static readonly DependencyProperty HintForegroundProperty = DependencyProperty.Register("HintForeground", typeof(Brush), typeof(FloatingHintOverlay));
        public static readonly DependencyProperty HintBorderProperty = DependencyProperty.Register("HintBorder", typeof(Brush), typeof(FloatingHintOverlay));

        /// <summary>
        /// Mouse-out only sets HideHint and leaves the position as it was; any other event clears
        /// HideHint and repositions the hint.
        /// </summary>
        public void HandleMouseEvent(MouseEventArgs e, bool isMouseOut)
        {
            if (isMouseOut)
            {
                HideHint = true;
                return;
            }

            HideHint = false;
            var p = e.GetPosition(this);
            // Left is clamped between 0 and the largest start that keeps the hint's right edge
            // inside; e.g. width 300, a hint 100 wide with left margin 5 and pointer X 250 gives
            // 195. Top is only limited so that the bottom edge stays inside.
            Canvas.SetLeft(contentPresenter, Math.Max(0, Math.Min(p.X, ActualWidth - contentPresenter.ActualWidth - contentPresenter.Margin.Left)));
            Canvas.SetTop(contentPresenter, Math.Min(p.Y, ActualHeight - contentPresenter.ActualHeight - contentPresenter.Margin.Top));
        }

        public static readonly DependencyProperty HintProperty = DependencyProperty.Register("Hint", typeof(object), typeof(FloatingHintOverlay));
        public static readonly DependencyProperty HideHintProperty = DependencyProperty.Register("HideHint", typeof(bool), typeof(FloatingHintOverlay), new PropertyMetadata(false));

        public object Hint
        {
            get { return GetValue(HintProperty); }
            set { SetValue(HintProperty, value); }
        }

        public bool HideHint
        {
            get { return (bool)GetValue(HideHintProperty); }
            set { SetValue(HideHintProperty, value); }
        }
    }

    public class BasicFloatingHint
    {
        public BasicFloatingHint(string text, string italicText)
        {
            Text = text;
            ItalicText = italicText;
        }
        public string Text { get; set; }
        public string ItalicText { get; set; }
    }

    public class HintTemplateSelector : DataTemplateSelector
    {
        public DataTemplate FloatingHintTemplate { get; set; }

        /// <summary>
        /// Anything other than a BasicFloatingHint, including null, gets an empty DataTemplate, so
        /// no visual content is produced for it.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is BasicFloatingHint)
                return FloatingHintTemplate;
            return new DataTemplate();
        }
    }
}
