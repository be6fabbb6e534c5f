using System;
using System.IO;
using System.Windows.Forms;
using GalleRio.GUI;
using LanlaLix;
using LanlaLix.Logic;

/// <summary>
/// The Profiler window of a debug session: the call trees the session's profiler has collected so far (shown
/// from a snapshot report, updated with Refresh) and saving them as a report.
/// </summary>
public class ProfilerControl : IRefreshable
{
    internal readonly ProfilerViewModel View = new ProfilerViewModel { Dock = DockStyle.Fill };
    internal readonly Label Status = new Label { Dock = DockStyle.Top, Name = "Status", Text = "No profiling session" };
    ProfilerSession _Profiler;
    string _ProjectName, _SnapshotPath;
    ProfilerReportFile _Snapshot;

    public ProfilerControl()
    {
        q(ToolWindowIcon.Profiler);
        Text = "Profiler";
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        var refresh = new Button { Text = "Refresh", AutoSize = true, Name = "RefreshButton" };
        refresh.Click += (s, e) => Refresh();
        var save = new Button { Text = "Save report...", AutoSize = true, Name = "SaveButton" };
        save.Click += (s, e) =>
        {
            if (_Profiler == null)
                return;
            using (var dialog = new SaveFileDialog { Filter = "Profiler reports|*" + ".sprofreport", FileName = _ProjectName })
                if (dialog.ShowDialog() == DialogResult.OK)
                    _Profiler.SaveReport(dialog.FileName, _ProjectName);
        };
        buttons.Controls.Add(refresh);
        buttons.Controls.Add(save);
        Controls.Add(View);
        Controls.Add(buttons);
        Controls.Add(Status);
    }

    /// <summary>Shows the data of a session's profiler (null: no session)</summary>
    public void AttachProfiler(ProfilerSession profiler, string projectName)
    {
        _Profiler = profiler;
        _ProjectName = projectName;
        Refresh();
    }

    /// <summary>Shows what the profiler has collected until now</summary>
    public override void Refresh()
    {
        base.Refresh();
        if (_Profiler == null)
        {
            View.b(null, null, false);
            CloseSnapshot();
            Status.Text = "No profiling session";
            return;
        }

        // The view reads the trees from the report as nodes are expanded: the snapshot stays open until the next one.
        string snapshot = Path.GetTempFileName();
        _Profiler.SaveReport(snapshot, _ProjectName);
        var report = new ProfilerReportFile(snapshot);
        View.b(report.FunctionLevelTree, report.LineLevelTree, report.IsInstrumentationReport);
        Status.Text = string.Format("{0}: {1} samples", _ProjectName, report.FunctionLevelTree.Root?.InclusiveSamples ?? 0);
        CloseSnapshot();
        _Snapshot = report;
        _SnapshotPath = snapshot;
    }

    void CloseSnapshot()
    {
        _Snapshot?.Dispose();
        if (_SnapshotPath != null)
            File.Delete(_SnapshotPath);
        _Snapshot = null;
        _SnapshotPath = null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            CloseSnapshot();
        base.Dispose(disposing);
    }
}
