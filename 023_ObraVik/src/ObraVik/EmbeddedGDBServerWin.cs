/*
 * A fixed-size modal dialog with one text box; Enter triggers OK and Escape triggers Cancel
 * through AcceptButton and CancelButton. The caller reads GetPortName after the dialog closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObraVik
{
    /// <summary>
    /// The port picker's dialog (Attach to Process, "Find..."): asks for the name of the port whose
    /// gdb lists and attaches to the processes, in one of the forms that GDBPortSupplier accepts.
    /// </summary>
    public class EmbeddedGDBServerWin : Form
    {
        private Label label1;
        private TextBox portName;
        private Button okButton;
        private Button cancelButton;

        public EmbeddedGDBServerWin()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The entered port name, or null when none was entered.
        /// </summary>
        public string GetPortName()
        {
            string name = portName.Text.Trim();
            // Trimming first means whitespace-only input such as "   " also returns null, the same
            // as an empty box.
            return name == "" ? null : name;
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.portName = new TextBox();
            this.okButton = new Button();
            this.cancelButton = new Button();
            this.SuspendLayout();
            this.label1.Location = new Point(12, 9);
            this.label1.Size = new Size(420, 56);
            this.label1.Text = "GDB port: ssh://[user@]host[/path/to/gdb][@PID][,nosudo] for a remote machine, " +
                "cygwin://<folder> or mingw://<folder> for a local toolchain, or the full path to a gdb executable.";
            this.portName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.portName.Location = new Point(15, 70);
            this.portName.Size = new Size(417, 20);
            this.okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Location = new Point(276, 100);
            this.okButton.Size = new Size(75, 23);
            this.okButton.Text = "OK";
            this.cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new Point(357, 100);
            this.cancelButton.Size = new Size(75, 23);
            this.cancelButton.Text = "Cancel";
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(444, 135);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.portName);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Select GDB port";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
