/*
 * Base control that turns horizontal mouse positions into coordinates on a
 * RealTimeSpanController's span and forwards presses, moves, releases and wheel turns to it.
 * RebuildLayout keeps the pixel-to-span ratio current and invalidates the visual. It runs when
 * VisibleSpan is replaced, when the controller reports any property change, and when the control
 * is resized. Dragging counts as moving when MoveMode is set or Shift is held. Derived classes can
 * adjust the mouse coordinate through FilterMouseMoveCoordinate.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.ComponentModel;

namespace ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    public class RealTimeScaledControlBase : UserControl, INotifyPropertyChanged
    {
        bool _MoveMode;
        /// <summary>
        /// Pixels per span unit; it stays 0 until a non-zero span is laid out, and mouse down, up
        /// and move are ignored while it is 0.
        /// </summary>
        double _VirtualToScreenRatio;

        public static readonly DependencyProperty VisibleSpanProperty = DependencyProperty.Register("VisibleSpan", typeof(RealTimeSpanController),
            typeof(RealTimeScaledControlBase));

        protected virtual void OnSpanChanged(DependencyPropertyChangedEventArgs e)
        {
            var o = e.OldValue as RealTimeSpanController;
            if (o != null)
                o.PropertyChanged -= Span_PropertyChanged;
            o = e.NewValue as RealTimeSpanController;
            if (o != null)
                o.PropertyChanged += Span_PropertyChanged;
            RebuildLayout();
        }

        /// <summary>
        /// Routes VisibleSpan changes to the virtual OnSpanChanged, which moves the PropertyChanged
        /// subscription to the new controller.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == VisibleSpanProperty)
                OnSpanChanged(e);
        }

        private void Span_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RebuildLayout();
        }

        public RealTimeSpanController VisibleSpan
        {
            get { return (RealTimeSpanController)GetValue(VisibleSpanProperty); }
            set { SetValue(VisibleSpanProperty, value); }
        }

        public bool SelectMode { get; set; } = true;

        private bool EffectiveMoveMode => _MoveMode || Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.LeftButton == MouseButtonState.Pressed && _VirtualToScreenRatio != 0)
            {
                if (EffectiveMoveMode || SelectMode)
                {
                    var p = e.GetPosition(this);
                    // Converts the pixel offset to span units; e.g. width 500 over a span of size
                    // 10000 gives a ratio of 0.05, so X 250 becomes 5000.
                    long v = (long)(p.X / _VirtualToScreenRatio);
                    FilterMouseMoveCoordinate(e, ref v);
                    VisibleSpan?.HandleMouseDown(v, EffectiveMoveMode);
                    e.Handled = true;
                }
            }
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.LeftButton == MouseButtonState.Released && _VirtualToScreenRatio != 0)
            {
                if (EffectiveMoveMode || SelectMode)
                {
                    var p = e.GetPosition(this);
                    // The release position is passed unfiltered, and the event is not marked
                    // handled.
                    VisibleSpan?.HandleMouseUp((long)(p.X / _VirtualToScreenRatio));
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_VirtualToScreenRatio != 0)
            {
                if (e.LeftButton == MouseButtonState.Pressed && EffectiveMoveMode || SelectMode)
                {
                    var p = e.GetPosition(this);
                    long v = (long)(p.X / _VirtualToScreenRatio);
                    FilterMouseMoveCoordinate(e, ref v);
                    VisibleSpan?.HandleMouseMove(v, EffectiveMoveMode);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Hook for derived classes to adjust the span coordinate before down and move events are
        /// forwarded; it does nothing here.
        /// </summary>
        protected virtual void FilterMouseMoveCoordinate(MouseEventArgs e, ref long x)
        {
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            VisibleSpan?.HandleMouseWheel(e.Delta, (long)(e.GetPosition(this).X / _VirtualToScreenRatio));
        }

        public bool MoveMode
        {
            get { return _MoveMode; }
            set
            {
                _MoveMode = value;
                // A null cursor falls back to the inherited cursor when move mode is off.
                Cursor = value ? Cursors.Hand : null;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("MoveMode"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void RebuildLayout()
        {
            var span = VisibleSpan?.Span ?? new RealTimeSpan();
            // A zero-size span keeps the previous ratio instead of dividing by zero.
            if (span.Size == 0)
                return;

            _VirtualToScreenRatio = this.ActualWidth / span.Size;
            InvalidateVisual();
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            RebuildLayout();
        }
    }
}
