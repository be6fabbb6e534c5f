/*
 * Maps Windows Forms key codes to the escape sequences a terminal sends. It keeps separate lists
 * for normal keys, application-mode cursor keys and application-mode keypad keys. It also splits
 * keypad key codes into extended and non-extended lists.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace VisualTTY
{
    public class TerminalKeyLayout
    {
        public class Entry
        {
            public Keys KeyCode;
            public string EscapeSequence;
        }

        public string Name;
        public List<Entry> Entries = new List<Entry>();
        public List<Entry> AppModeCursorKeys = new List<Entry>();
        public List<Entry> AppModeNumPadKeys = new List<Entry>();

        public List<Keys> NumPadKeyCodesNonExtended = new List<Keys>();
        public List<Keys> NumPadKeyCodesExtended = new List<Keys>();
    }
}
