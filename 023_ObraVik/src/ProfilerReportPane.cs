using System;
using System.Windows.Forms;
using LanlaLix;
using LanlaLix.Logic;

/// <summary>
/// Document pane for profiler report files. It owns one ProfilerReportFile at a time and disposes
/// it when the document is reset or replaced.
/// </summary>
internal class ProfilerReportPane : DocumentEditorPane
{
    private ProfilerReportFile _Report;
    public const string ReportExtension = ".sprofreport";
    private ProfilerViewModel _View = new ProfilerViewModel();

    public ProfilerReportPane(IServiceProvider serviceProvider)
        : base(serviceProvider, typeof(SettingsEditorFactory), ReportExtension)
    {
        _View.r(new ProfilerSession.q(OnSourceLocationSelected));
    }

    /// <summary>
    /// Locations without a source file are ignored. Navigation failures are swallowed so that a
    /// selection in the report never throws into the view.
    /// </summary>
    private void OnSourceLocationSelected(ProfilerSession session, AddressInfo address)
    {
        if (!string.IsNullOrEmpty(address.SourceFile))
        {
            try
            {
                var navigator = PackageHost.SettingsManager.s1();
                if (navigator != null)
                    navigator.h2(address.SourceFile, address.LineNumber);
            }
            catch
            {
            }
        }
    }

    public override IWin32Window Window
    {
        get { return _View; }
    }

    protected override void ResetDocument()
    {
        // The view is detached from the trees before the report that owns them is disposed.
        _View.b(null, null, false);
        _View.Dispose();
        if (_Report != null)
            _Report.Dispose();
        _Report = null;
    }

    protected override void LoadDocument(string fileName)
    {
        // The previous report is disposed before a new file is loaded, so reloading does not keep
        // two reports open.
        if (_Report != null)
            _Report.Dispose();
        _Report = new ProfilerReportFile(fileName);
        _View.b(_Report.FunctionLevelTree, _Report.LineLevelTree, _Report.IsInstrumentationReport);
    }
}
