using System.Collections;
using System.Windows.Forms;
using GalleRio.GUI;
using VisualTTY;

/// <summary>
/// The SSH Channels window: the channels that the session's SSH connection has open, listed with the
/// host and user they run on.
/// </summary>
public class SshChannelControl : IRefreshable
{
    internal readonly ListView Channels = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
    IEnumerable _Channels;

    public SshChannelControl()
    {
        q(ToolWindowIcon.Tux);
        Text = "SSH Channels";
        Channels.Columns.Add("Channel", 400);
        Controls.Add(Channels);
    }

    public void Attach(IEnumerable channels, ObraVik.ObraVikProjectSettings2 settings, SSHConnectionSettings connection)
    {
        _Channels = channels;
        Text = connection != null ? string.Format("SSH Channels ({0}@{1})", connection.UserName, connection.HostName) : "SSH Channels";
        Refresh();
    }

    public override void Refresh()
    {
        base.Refresh();
        Channels.Items.Clear();
        if (_Channels == null)
            return;
        foreach (object channel in _Channels)
            Channels.Items.Add(new ListViewItem(channel?.ToString() ?? "") { Tag = channel });
    }
}
