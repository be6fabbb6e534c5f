using System.Windows.Forms;

namespace ObraVik.GUI.WinForms
{
    /// <summary>
    /// The GDB console's text view (GDBConsoleTextBox adds the lines and their colours): its side
    /// bar of command timings can be hidden, and Ctrl+C either interrupts the session or copies.
    /// </summary>
    public class GDBConsoleTextBoxImplementation : ColoredTextBrowser
    {
        public ColoredTextBrowser Editor => this;

        public bool HideTimingBar
        {
            get { return SideBarHidden; }
            set { SideBarHidden = value; }
        }

        /// <summary>
        /// When set, Ctrl+C copies the selection instead of reaching the session as an interrupt.
        /// </summary>
        public bool DisableControlCInterception { get; set; }

        /// <summary>
        /// Gives the view its context menu, the way to copy while Ctrl+C interrupts the session.
        /// </summary>
        protected void RegisterValueSources()
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("Copy", null, (s, e) => CopySelection());
            menu.Items.Add("Select all", null, (s, e) => SelectAll());
            ContextMenuStrip = menu;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Unless interception is disabled, Ctrl+C goes on as a character to the console's owner.
            if (e.Control && e.KeyCode == Keys.C && !DisableControlCInterception)
                return;
            base.OnKeyDown(e);
        }
    }
}
