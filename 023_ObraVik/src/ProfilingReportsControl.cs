using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GalleRio.GUI;
using LanlaLix.Logic;
using Microsoft.VisualStudio.Shell;

/// <summary>
/// The Profiling Reports window: the profiler reports (.sprofreport) in the folder of the last report a
/// profiling session wrote, newest first; activating one opens it in its editor.
/// </summary>
public class ProfilingReportsControl : IRefreshable
{
    internal readonly ListView Reports = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, Name = "Reports" };
    internal readonly Label Status = new Label { Dock = DockStyle.Top, Name = "Status", Text = "No profiling reports yet" };
    string _Directory;

    public ProfilingReportsControl()
    {
        q(ToolWindowIcon.Profiler);
        Text = "Profiling Reports";
        foreach (var column in new[] { "Report", "Project", "Created" })
            Reports.Columns.Add(column, 150);
        Reports.ItemActivate += (s, e) =>
        {
            var item = Reports.SelectedItems.Cast<ListViewItem>().FirstOrDefault();
            if (item != null)
                Open((string)item.Tag);
        };
        Controls.Add(Reports);
        Controls.Add(Status);
    }

    /// <summary>A report that a profiling session of the project wrote: listed with the others of its folder and opened</summary>
    public void LoadReport(string reportFile, string projectPath)
    {
        _Directory = Path.GetDirectoryName(Path.GetFullPath(reportFile));
        Refresh();
        foreach (ListViewItem item in Reports.Items)
            item.Selected = string.Equals((string)item.Tag, Path.GetFullPath(reportFile), StringComparison.OrdinalIgnoreCase);
        Open(reportFile);
    }

    /// <summary>Lists the reports of the folder again</summary>
    public override void Refresh()
    {
        base.Refresh();
        if (_Directory == null || !Directory.Exists(_Directory))
            return;
        Reports.BeginUpdate();
        Reports.Items.Clear();
        foreach (var file in new DirectoryInfo(_Directory).GetFiles("*.sprofreport").OrderByDescending(f => f.LastWriteTime))
        {
            string project;
            try
            {
                project = ProfilerReportFile.GetProjectName(file.FullName);
            }
            catch (Exception ex)
            {
                project = ex.Message;
            }
            Reports.Items.Add(new ListViewItem(new[] { Path.GetFileNameWithoutExtension(file.Name), project, file.LastWriteTime.ToString("g") }) { Tag = file.FullName });
        }
        Reports.EndUpdate();
        Status.Text = string.Format("{0}: {1} reports", _Directory, Reports.Items.Count);
    }

    /// <summary>Reports open in their editor (ProfilerReportPane), which Visual Studio hosts</summary>
    static void Open(string reportFile)
    {
        if (ObraVik.VSPackage.ObraVikPackage.IsHosted)
            VsShellUtilities.OpenDocument(ServiceProvider.GlobalProvider, reportFile);
    }
}
