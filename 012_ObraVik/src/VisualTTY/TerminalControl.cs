using System;
using System.Drawing;
using System.Media;
using System.Text;
using System.Windows.Forms;

namespace VisualTTY
{
    /// <summary>
    /// A terminal screen: text received from a device or program is appended as it comes (line
    /// feeds start a new line, backspace removes a character, BEL beeps), and what the user types
    /// is handed on through TextTyped instead of being shown.
    /// </summary>
    public class TerminalControl : UserControl
    {
        public enum BeepMode { None, SystemBeep, WaveFile }

        public static readonly Color DefaultTextColor = Color.LightGray;

        readonly RichTextBox _Screen = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            WordWrap = true,
            BorderStyle = BorderStyle.None,
            DetectUrls = false,
            BackColor = Color.Black,
            ForeColor = DefaultTextColor,
            Font = new Font(FontFamily.GenericMonospace, 9),
        };

        public TerminalControl()
        {
            _Screen.KeyPress += (s, e) =>
            {
                HandleTypedChar(e.KeyChar);
                e.Handled = true;
            };
            Controls.Add(_Screen);
        }

        public event Action<string> TextTyped;

        public BeepMode Beep { get; set; } = BeepMode.SystemBeep;
        public string BeepFileName { get; set; }

        public Color ScreenBackColor
        {
            get { return _Screen.BackColor; }
            set { _Screen.BackColor = value; }
        }

        public Color ScreenTextColor
        {
            get { return _Screen.ForeColor; }
            set { _Screen.ForeColor = value; }
        }

        internal void HandleTypedChar(char ch)
        {
            TextTyped?.Invoke(new string(ch, 1));
        }

        /// <summary>
        /// Appends received text in the given colour (Color.Empty: the screen's text colour); may be
        /// called from any thread.
        /// </summary>
        public void AppendText(string text, Color color)
        {
            if (string.IsNullOrEmpty(text))
                return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => AppendText(text, color)));
                return;
            }

            var sb = new StringBuilder();
            foreach (char ch in text)
            {
                switch (ch)
                {
                    case '\r':
                        break;
                    case '\b':
                        if (sb.Length > 0)
                            sb.Length--;
                        else if (_Screen.TextLength > 0)
                        {
                            _Screen.Select(_Screen.TextLength - 1, 1);
                            _Screen.ReadOnly = false;
                            _Screen.SelectedText = "";
                            _Screen.ReadOnly = true;
                        }
                        break;
                    case '\a':
                        DoBeep();
                        break;
                    default:
                        if (ch >= ' ' || ch == '\n' || ch == '\t')
                            sb.Append(ch);
                        break;
                }
            }

            if (sb.Length == 0)
                return;
            _Screen.SelectionStart = _Screen.TextLength;
            _Screen.SelectionLength = 0;
            _Screen.SelectionColor = color.IsEmpty ? _Screen.ForeColor : color;
            _Screen.AppendText(sb.ToString());
            _Screen.ScrollToCaret();
        }

        void DoBeep()
        {
            try
            {
                if (Beep == BeepMode.SystemBeep)
                    SystemSounds.Beep.Play();
                else if (Beep == BeepMode.WaveFile && BeepFileName != null)
                    new SoundPlayer(BeepFileName).Play();
            }
            catch
            {
                // A missing sound device or file is no reason to lose the text.
            }
        }

        public string GetText()
        {
            return _Screen.Text;
        }

        public void Clear()
        {
            if (InvokeRequired)
                BeginInvoke(new Action(Clear));
            else
                _Screen.Clear();
        }
    }
}
