/*
 * Builds a WPF panel with an address box, three format selectors and a status text above a
 * MemoryEditorControl, and keeps them in step with per-window preferences. AttachMemoryAccessor
 * stores the window number and accessor, hands the accessor to the editor, loads that number's
 * preferences into the selectors and jumps to the newest remembered expression. Pressing Enter in
 * the address box evaluates the text through the accessor and moves the editor there. Changing a
 * selector rebuilds the format. Both paths write _Preferences back through the accessor under
 * _Number.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalleRio;
using LanguageServiceInterfaces;

namespace AlviVia
{
    /// <summary>
    /// The content of a "Memory N" window: an address expression, the display format and the memory
    /// editor. Each window number keeps its preferences (format, expression history) in the session's
    /// memory accessor.
    /// </summary>
    public class AdvancedMemoryToolControl : UserControl
    {
        readonly IAdvancedControlHost _Host;
        readonly MemoryEditorControl _Editor = new MemoryEditorControl();
        readonly ComboBox _Address = new ComboBox { IsEditable = true, MinWidth = 200, Margin = new Thickness(2) };
        readonly ComboBox _Width = new ComboBox { Margin = new Thickness(2), ItemsSource = Enum.GetValues(typeof(MemoryWindowDataWidth)) };
        readonly ComboBox _Format = new ComboBox { Margin = new Thickness(2), ItemsSource = Enum.GetValues(typeof(MemoryWindowDataFormat)) };
        readonly ComboBox _Text = new ComboBox { Margin = new Thickness(2), ItemsSource = Enum.GetValues(typeof(MemoryWindowTextFormat)) };
        readonly TextBlock _Status = new TextBlock { Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        IBackgroundMemoryAccessor _Accessor;
        /// <summary>
        /// Starts as defaults so ShowPreferences and ApplyFormat have an object to read and write
        /// before any accessor is attached.
        /// </summary>
        MemoryWindowPreferences _Preferences = new MemoryWindowPreferences();
        /// <summary>
        /// The key for GetPreferences and SetPreferences; it is set only by AttachMemoryAccessor.
        /// </summary>
        int _Number;

        public AdvancedMemoryToolControl(IAdvancedControlHost host)
        {
            _Host = host;
            if (host != null)
            {
                _Editor.VisualSettings = host.GetMemoryVisualSettings();
                _Editor.IconList = host.GetThemedImageList();
            }

            var bar = new StackPanel { Orientation = Orientation.Horizontal };
            bar.Children.Add(new Label { Content = "Address:" });
            bar.Children.Add(_Address);
            bar.Children.Add(_Width);
            bar.Children.Add(_Format);
            bar.Children.Add(_Text);
            bar.Children.Add(_Status);
            var dock = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            dock.Children.Add(bar);
            dock.Children.Add(_Editor);
            Content = dock;

            _Address.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return)
                    GoTo(_Address.Text);
            };
            // Each selector change rebuilds the whole format from all three selectors, not just
            // the one that changed.
            _Width.SelectionChanged += (s, e) => ApplyFormat();
            _Format.SelectionChanged += (s, e) => ApplyFormat();
            _Text.SelectionChanged += (s, e) => ApplyFormat();
            IsVisibleChanged += (s, e) => _Editor.OnParentVisibilityChanged(IsVisible);
            ShowPreferences();
        }

        public bool HasAccessor => _Accessor != null;

        /// <summary>
        /// Shows the memory of a session (null: none) as memory window number shows it.
        /// </summary>
        public void AttachMemoryAccessor(int number, IBackgroundMemoryAccessor accessor)
        {
            _Number = number;
            _Accessor = accessor;
            _Editor.MemoryAccessor = accessor;
            if (accessor == null)
            {
                _Status.Text = "No debug session";
                return;
            }

            _Status.Text = "";
            _Editor.AddressSizeInBytes = accessor.AddressSizeInBytes;
            // A session with nothing stored for this number gets default preferences.
            _Preferences = accessor.GetPreferences(number) ?? new MemoryWindowPreferences();
            ShowPreferences();
            // GoTo keeps the newest expression first, so index 0 is the last address shown in this
            // window.
            if (_Preferences.ExpressionHistory?.Length > 0)
                GoTo(_Preferences.ExpressionHistory[0]);
        }

        void ShowPreferences()
        {
            _Width.SelectedItem = _Preferences.Format.DataWidth;
            _Format.SelectedItem = _Preferences.Format.DataFormat;
            _Text.SelectedItem = _Preferences.Format.TextFormat;
            _Address.ItemsSource = _Preferences.ExpressionHistory;
        }

        void ApplyFormat()
        {
            // Unboxing a null SelectedItem to an enum would throw, so nothing changes until all
            // three selectors hold a value.
            if (_Width.SelectedItem == null || _Format.SelectedItem == null || _Text.SelectedItem == null)
                return;
            _Preferences.Format = new MemoryWindowFormat
            {
                DataWidth = (MemoryWindowDataWidth)_Width.SelectedItem,
                DataFormat = (MemoryWindowDataFormat)_Format.SelectedItem,
                TextFormat = (MemoryWindowTextFormat)_Text.SelectedItem,
            };
            _Editor.FormatWrapper.Format = _Preferences.Format;
            // Without a session the format reaches only the editor and the in-memory preferences.
            _Accessor?.SetPreferences(_Number, _Preferences);
        }

        /// <summary>
        /// Shows memory from the address an expression evaluates to, remembering the expression.
        /// </summary>
        void GoTo(string expression)
        {
            // Blank input and a detached window do nothing.
            if (_Accessor == null || string.IsNullOrWhiteSpace(expression))
                return;
            try
            {
                _Editor.StartAddress = _Accessor.EvaluateAddressExpression(expression, _Preferences.TakeAddressMode);
                _Status.Text = "";
            }
            catch (Exception ex)
            {
                // On a failed evaluation the message replaces the status, the editor keeps its old
                // start address and the history is left unchanged.
                _Status.Text = ex.Message;
                return;
            }

            // Moves the expression to the front, drops its older copy and keeps at most 20
            // entries; for example, history a, b, c followed by GoTo("b") gives b, a, c.
            _Preferences.ExpressionHistory = new[] { expression }.Concat((_Preferences.ExpressionHistory ?? new string[0]).Where(e => e != expression)).Take(20).ToArray();
            _Address.ItemsSource = _Preferences.ExpressionHistory;
            _Address.Text = expression;
            // Stores the updated history under this window's number, so AttachMemoryAccessor can
            // reopen at it later.
            _Accessor.SetPreferences(_Number, _Preferences);
        }
    }
}
