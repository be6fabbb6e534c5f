using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObraVik.Add_In.Tool_Windows.WPF
{
    /// <summary>
    /// A progress panel docked over the GDB session window. While it is active (a session is
    /// starting), the backend's long operations run in it instead of in a progress dialog: the panel
    /// shows their title, steps and output lines and lets the user cancel them.
    /// </summary>
    public class DockedProgressPresenter : UserControl, IProgressPresenter
    {
        readonly TextBlock _Title = new TextBlock { FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
        readonly TextBlock _Text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        readonly ProgressBar _Bar = new ProgressBar { Height = 16, IsIndeterminate = true, Margin = new Thickness(0, 4, 0, 4) };
        readonly ListBox _Lines = new ListBox { MaxHeight = 200 };
        Reporter _Running;

        public DockedProgressPresenter()
        {
            var cancel = new Button { Content = "Cancel", HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 75 };
            cancel.Click += (s, e) => _Running?.Cancel();
            var panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(_Title);
            panel.Children.Add(_Text);
            panel.Children.Add(_Bar);
            panel.Children.Add(_Lines);
            panel.Children.Add(cancel);
            Content = new Border { Child = panel, Background = SystemColors.ControlBrush, BorderBrush = SystemColors.ActiveBorderBrush, BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Top };
            Visibility = Visibility.Collapsed;
        }

        public bool IsActive { get; set; }

        /// <summary>
        /// The session window gives up its area: later operations go to a dialog, a running one is
        /// cancelled.
        /// </summary>
        public void Deactivate()
        {
            IsActive = false;
            _Running?.Cancel();
        }

        /// <summary>
        /// Runs the operation on the calling thread while the panel shows it; false when the panel is
        /// not active or already runs one.
        /// </summary>
        public bool TryRunInForeground(Action<ProgressReporter> operation, string title, ProgressContext context, string[] details)
        {
            var reporter = new Reporter(this);
            if (!IsActive || Interlocked.CompareExchange(ref _Running, reporter, null) != null)
                return false;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                _Title.Text = title;
                _Text.Text = details != null ? string.Join(", ", details) : "";
                _Bar.IsIndeterminate = true;
                _Lines.Items.Clear();
                Visibility = Visibility.Visible;
            }));
            try
            {
                operation(reporter);
            }
            finally
            {
                _Running = null;
                Dispatcher.BeginInvoke(new Action(() => Visibility = Visibility.Collapsed));
            }
            return true;
        }

        class Reporter : ProgressReporter
        {
            readonly DockedProgressPresenter _Owner;

            public Reporter(DockedProgressPresenter owner)
            {
                _Owner = owner;
            }

            public override void ReportProgress(int done, int total, string text)
            {
                _Owner.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _Owner._Bar.IsIndeterminate = total <= 0;
                    if (total > 0)
                    {
                        _Owner._Bar.Maximum = total;
                        _Owner._Bar.Value = Math.Min(done, total);
                    }
                    if (text != null)
                        _Owner._Text.Text = text;
                }));
            }

            public override void OnMessageEx(string line)
            {
                _Owner.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _Owner._Lines.Items.Add(line);
                    _Owner._Lines.ScrollIntoView(line);
                }));
            }
        }

        /// <summary>
        /// The content of ItemizedProgressWindow: a caption over the stages of an action, the current
        /// one marked, and a Cancel button that aborts the action. The action runs on another thread
        /// and reports through the window's dispatcher.
        /// </summary>
        public class DynamicItemizedProgressContext : StackPanel
        {
            readonly Dispatcher _Dispatcher;
            readonly TextBlock[] _Stages;

            public DynamicItemizedProgressContext(Dispatcher dispatcher, string caption, string[] stages)
            {
                _Dispatcher = dispatcher;
                MinWidth = 300;
                Children.Add(new TextBlock { Text = caption, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 6) });
                _Stages = new TextBlock[stages?.Length ?? 0];
                for (int i = 0; i < _Stages.Length; i++)
                {
                    _Stages[i] = new TextBlock { Text = "   " + stages[i] };
                    Children.Add(_Stages[i]);
                }
                var cancel = new Button { Content = "Cancel", HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 75, Margin = new Thickness(0, 6, 0, 0) };
                cancel.Click += (s, e) =>
                {
                    IsAborted = true;
                    Window.GetWindow(this)?.Close();
                };
                Children.Add(cancel);
            }

            public bool IsAborted { get; private set; }

            /// <summary>
            /// Marks the stages before index done and the one at index current; from any thread.
            /// </summary>
            public void SetCurrentStage(int index)
            {
                _Dispatcher.BeginInvoke(new Action(() =>
                {
                    for (int i = 0; i < _Stages.Length; i++)
                    {
                        string text = _Stages[i].Text.Substring(3);
                        _Stages[i].Text = (i < index ? "\u2713  " : i == index ? "\u25B6  " : "   ") + text;
                        _Stages[i].FontWeight = i == index ? FontWeights.Bold : FontWeights.Normal;
                    }
                }));
            }
        }
    }
}
