/*
 * A small fixed-size dialog with one text box docked at the top and OK and Cancel buttons at the
 * bottom right. Enter presses OK and Escape presses Cancel, and each button closes the form with
 * its own DialogResult. HostName reads the text with surrounding spaces trimmed.
 */
using System.Windows.Forms;

namespace ObraVik
{
    /// <summary>
    /// Asks for the name of a host to add to the per-host settings.
    /// </summary>
    public class HostNameForm : Form
    {
        readonly TextBox _HostName = new TextBox { Dock = DockStyle.Top };

        public HostNameForm()
        {
            Text = "Add host";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new System.Drawing.Size(300, 60);
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            // OK sits one button width plus gap to the left of Cancel. With the default 75x23
            // buttons, OK is at x = 300 - 2*81 = 138, Cancel at x = 300 - 81 = 219, and both are
            // at y = 60 - 23 - 6 = 31.
            ok.Location = new System.Drawing.Point(ClientSize.Width - 2 * (ok.Width + 6), ClientSize.Height - ok.Height - 6);
            cancel.Location = new System.Drawing.Point(ClientSize.Width - cancel.Width - 6, ClientSize.Height - cancel.Height - 6);
            Controls.Add(_HostName);
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public string HostName
        {
            // Trimmed, so a name of only spaces reads as an empty string.
            get { return _HostName.Text.Trim(); }
            set { _HostName.Text = value; }
        }
    }
}
