using System;
using System.Windows.Forms;
using GalleRio.GUI;

/// <summary>
/// The Visual Watch window: expressions the user watches, evaluated by the session's gdb each time
/// the target stops (and when one is added or the window refreshed). Delete removes a watch.
/// </summary>
public class VisualWatchControl : IRefreshable
{
    internal readonly ListView Watches = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
    DebugSession _Session;
    string _Configuration;

    public VisualWatchControl()
    {
        q(ToolWindowIcon.Graph);
        Text = "Visual Watch";
        Watches.Columns.Add("Expression", 200);
        Watches.Columns.Add("Value", 300);
        Watches.KeyDown += (s, e) =>
        {
            if (e.KeyCode != Keys.Delete)
                return;
            foreach (ListViewItem item in Watches.SelectedItems)
                Watches.Items.Remove(item);
        };
        Controls.Add(Watches);
    }

    /// <summary>
    /// Watches the session's target in the given project configuration; the values follow its stops.
    /// </summary>
    public void AttachSession(DebugSession session, string configuration)
    {
        _Session = session;
        _Configuration = configuration;
        session?.GetController()?.AddStopHandler((gdb, args) => BeginInvoke(new MethodInvoker(() =>
        {
            if (_Session == session)
                Refresh();
        })));
        Refresh();
    }

    public void AddWatch(string expression, object tag)
    {
        if (string.IsNullOrWhiteSpace(expression))
            return;
        var item = new ListViewItem(new[] { expression, Evaluate(expression) }) { Tag = tag };
        Watches.Items.Add(item);
    }

    string Evaluate(string expression)
    {
        var gdb = _Session?.GetController();
        if (gdb == null)
            return "";
        return gdb.EvaluateExpression(expression, -1, -1, true) ?? "<cannot evaluate>";
    }

    public override void Refresh()
    {
        base.Refresh();
        foreach (ListViewItem item in Watches.Items)
            item.SubItems[1].Text = Evaluate(item.Text);
    }

    /// <summary>
    /// The session ended: the watches stay, without values.
    /// </summary>
    public override void OnWindowDisablingFromArbitraryThread()
    {
        _Session = null;
    }
}
