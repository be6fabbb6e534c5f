/*
 * Polls a SimpleWaitContext on a DispatcherTimer that runs only while the control is visible. When
 * it sees cancel, done or timed out, it sets the context's WaitConditionMet event, and otherwise
 * it updates the progress bar. The cancel button runs the context's CancelHandler, marks
 * CancelPressed and ticks at once, so the event is set without waiting for the next interval.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObraVik.Common_GUI.WPF
{
	/// <summary>
	/// Interaction logic for SimpleWaitControl.xaml
	/// </summary>
	public partial class SimpleWaitControl : UserControl
	{
		public SimpleWaitControl()
		{
			InitializeComponent();
			IsVisibleChanged += new DependencyPropertyChangedEventHandler(SimpleWaitControl_IsVisibleChanged);
		}

		public SimpleWaitContext Context
		{
			get { return DataContext as SimpleWaitContext; }
			set { DataContext = value; }
		}

		void Button_Click(object sender, RoutedEventArgs e)
		{
			SimpleWaitContext ctx = Context;
			if (ctx == null)
				return;
			
			if (ctx.CancelHandler != null)
				ctx.CancelHandler();

			ctx.CancelPressed = true;
			// The immediate tick sets WaitConditionMet now instead of after up to one timer
			// interval.
			_Timer_Tick(sender, e);
		}

		void SimpleWaitControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (this.IsVisible && _Timer == null)
			{
				_Timer = new DispatcherTimer();
				_Timer.Tick += new EventHandler(_Timer_Tick);
				// The interval is read once, when the control becomes visible. For example, a
				// context set afterwards still leaves the timer ticking at 200 ms.
				_Timer.Interval = TimeSpan.FromMilliseconds(Context == null ? 200 : Context.ConditionCheckInterval);
				_Timer.Start();
			}
			else if (!IsVisible && _Timer != null)
			{
				_Timer.Stop();
				_Timer = null;
			}
		}

		void _Timer_Tick(object sender, EventArgs e)
		{
			SimpleWaitContext ctx = Context;
			// WaitOne(0) tests the event without blocking, so once it is set, later ticks return
			// here.
			if (ctx == null || ctx.WaitConditionMet.WaitOne(0))
				return;

			if (ctx.CancelPressed || ctx.IsDone || ctx.TimedOut)
			{
				ctx.WaitConditionMet.Set();
				return;
			}

			// A TimeLimit of zero leaves the progress bar untouched.
			if (ctx.TimeLimit != 0)
				progressBar.Value = ctx.Progress;
		}

		/// <summary>
		/// Null whenever the control is hidden. The visibility handler creates the timer on show
		/// and discards it on hide.
		/// </summary>
		DispatcherTimer _Timer = null;

		public System.Windows.Media.Brush ButtonPanelBackground
		{
			get { return (System.Windows.Media.Brush)GetValue(ButtonPanelBackgroundProperty); }
			set { SetValue(ButtonPanelBackgroundProperty, value); }
		}

		// Using a DependencyProperty as the backing store for ButtonPanelBackground.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty ButtonPanelBackgroundProperty =
			DependencyProperty.Register("ButtonPanelBackground", typeof(System.Windows.Media.Brush), typeof(SimpleWaitControl), new PropertyMetadata(null));

		private void HyperlinkClicked(object sender, RoutedEventArgs e)
		{
			string link = Context == null ? null : Context.HyperlinkTarget;

			if (link == null)
				return;

			if (!link.StartsWith("http://") && !link.StartsWith("https://"))
				return;

			System.Diagnostics.Process.Start(link);
		}
	}
}
