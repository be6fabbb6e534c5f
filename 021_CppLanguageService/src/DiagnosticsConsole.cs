/*
 * A WinForms panel for the Clang IntelliSense engine that shows a running log and a per-project
 * status view. Log text enters through the static WriteEntries, which splits messages and
 * exception chains into LogEntry lines. It appends them to a static list under that list's lock
 * and forwards them to the registered console (ms_Instance) on its UI thread. A console registers
 * itself once its window handle exists, after replaying every stored entry, and unregisters when
 * the handle is destroyed. A timer polls the engine for memory use and drives a status LED from
 * s_ActiveCount (raised by errors) and ms_IntellisenseProgress (counted by BusyScope).
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using CppLanguageService.Properties;
using System.IO;

public class DiagnosticsConsole : UserControl
{
    readonly SolutionTracker m_ProjectManager;
    readonly CppEngine2 m_LanguageService;
    /// <summary>
    /// Set while code itself changes cbEnabled, so cbEnabled_SelectedIndexChanged does not write
    /// the value back to the engine setting.
    /// </summary>
    bool m_Silent;

    /// <summary>
    /// Every entry written since startup, shared by all consoles; also the lock that guards
    /// ms_Instance.
    /// </summary>
    private static List<LogEntry> ms_List = new List<LogEntry>();
    /// <summary>
    /// The console whose handle is currently created, or null; the only one that receives live
    /// entries and label updates.
    /// </summary>
    static DiagnosticsConsole ms_Instance;

    /// <summary>
    /// Remaining timer ticks during which the LED shows red; an error sets it to 3 and each tick
    /// counts it down.
    /// </summary>
    private static int s_ActiveCount = 0;

    /// <summary>
    /// Timestamp of the first entry ever written; every entry's Elapsed is measured from it, so the
    /// first one shows +0:00:00.000.
    /// </summary>
    private static DateTime ms_FirstLineDate = DateTime.MinValue;

    static SourceFile ms_ActiveSourceFile;
    /// <summary>
    /// Number of BusyScope objects not yet disposed.
    /// </summary>
    static long ms_IntellisenseProgress;

    /// <summary>
    /// The designer's initial lblStatus image, restored whenever no busy scope is open and no error
    /// is pending.
    /// </summary>
    Image m_CheckingImage;

    private IContainer components;
    private CppEngineLogBox m_LogContainer;
    private ToolStrip toolStrip1;
    private ToolStripLabel toolStripLabel1;
    private ToolStripComboBox cbView;
    private Panel m_ProjectStatusPanel;
    private SplitContainer splitContainer1;
    private ListView m_ProjectsList;
    private ColumnHeader chProject;
    private ColumnHeader chSourceFiles;
    private Label label1;
    private Panel m_ProjectInfoBox;
    private TextBox m_ProjectPath;
    private Label label2;
    private ListView m_FilesList;
    private ColumnHeader chFile;
    private ColumnHeader chStatus;
    private TextBox m_CXXFLAGS;
    private Label label4;
    private TextBox m_CFLAGS;
    private Label label3;
    private Panel m_FileInfoBox;
    private TextBox m_SampleFileFlags;
    private Label label6;
    private TextBox m_SampleFilePath;
    private Label label7;
    private ToolStripButton tsbtnClear;
    private ToolStripLabel lblMemoryUsage;
    private Timer timer1;
    private ToolStripLabel lblStatus;
    private ToolStripLabel toolStripLabel2;
    private ToolStripComboBox cbEnabled;
    private ToolStripButton toolStripButton1;
    private SaveFileDialog logSaveFileDialog;
    private ToolStripLabel lblSourceFile;
    private ToolStripButton tsbtnExport;
    private SaveFileDialog langSaveFileDialog;

    public DiagnosticsConsole(CppEngine2 langService)
    {
        InitializeComponent();
        Text = "Clang IntelliSense Diagnostics Console";
        cbView.SelectedIndex = 0;

        m_ProjectManager = langService.projectManager;
        m_LanguageService = langService;

        m_CheckingImage = lblStatus.Image;

        // SetActiveSource reaches the label only through ms_Instance, which this console becomes
        // later in OnHandleCreated.
        if (ms_ActiveSourceFile.IsValid())
            SetActiveSource(ms_ActiveSourceFile);

        lblSourceFile.Visible = false;
        tsbtnExport.Visible = false;
        // Muting the handler keeps this initial sync from writing enabledState back and
        // invalidating projects.
        m_Silent = true;
        cbEnabled.SelectedIndex = (langService.enabledState.Value ? 0 : 1);
        langService.enabledState.ValueChanged += EnableSettingChanged;
        m_Silent = false;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);

        // Replay and registration share the lock that WriteEntries holds while appending, so no
        // entry is missed or shown twice at the switch to live forwarding.
        lock (ms_List)
        {
            PrintRecentEntries(ms_List);
            ms_Instance = this;
        }
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        // Cleared under the lock so WriteEntries stops forwarding to a console whose handle is
        // going away.
        lock (ms_List)
        {
            ms_Instance = null;
        }

        base.OnHandleDestroyed(e);
    }

    /// <summary>
    /// Converts one log call into display lines, stores them, pushes them to the live console and
    /// returns them. Example: text "a\r\nb" with an exception whose inner exception says "x" gives
    /// "a", "b", "Stack trace:", the outer frames, "Related exception: x", then the inner frames.
    /// </summary>
    internal static List<LogEntry> WriteEntries(Logger.EntryType type, Logger.Component component, string text, DateTime time, TimeSpan? elapsedTime, Exception exception)
    {
        // Errors and exceptions turn the LED red for the next three timer ticks (about 1.5 s at
        // 500 ms).
        if (type == Logger.EntryType.Exception || type == Logger.EntryType.Error)
            s_ActiveCount = 3;

        TimeSpan elapsed = TimeSpan.Zero;
        if (ms_FirstLineDate == DateTime.MinValue)
            ms_FirstLineDate = time;
        else
            elapsed = time - ms_FirstLineDate;

        var list = new List<LogEntry>();

        // Splitting on LF and trimming CR turns CRLF text into clean separate lines.
        if (text.Contains("\n"))
        {
            foreach (string s in text.Split('\n'))
                list.Add(new LogEntry(type, component, s.TrimEnd('\r'), elapsed, elapsedTime));
        }
        else
            list.Add(new LogEntry(type, component, text, elapsed, elapsedTime));

        if (exception != null)
        {
            // Walks the InnerException chain: the outermost exception gets only a "Stack trace:"
            // header, and each inner one adds its message under the caller's entry type.
            for (Exception e = exception; e != null; e = e.InnerException)
            {
                if (e != exception)
                    list.Add(new LogEntry(type, component, "Related exception: " + e.Message, elapsed, elapsedTime));
                else
                    list.Add(new LogEntry(Logger.EntryType.Exception, component, "Stack trace:", elapsed, elapsedTime));

                if (e.StackTrace != null)
                {
                    // Splitting on both CR and LF with empties removed yields one tab-indented
                    // line per frame.
                    foreach (string s in e.StackTrace.Split(new char[] {'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries))
                        list.Add(new LogEntry(Logger.EntryType.Exception, component, "\t" + s, elapsed, elapsedTime));
                }
            }
        }

        lock (ms_List)
        {
            ms_List.AddRange(list);

            if (ms_Instance != null)
            {
                try
                {
                    // Callers may be on any thread, so lines are marshalled to the UI thread; any
                    // exception from the console here is swallowed.
                    if (ms_Instance.InvokeRequired)
                        ms_Instance.BeginInvoke(new Action(() => ms_Instance.PrintRecentEntries(list)));
                    else
                        ms_Instance.PrintRecentEntries(list);
                }
                catch
                {
                }
            }
        }

        return list;
    }

    /// <summary>
    /// Records the active file and shows it as "file.cpp (project.vcxproj)", or just the file name
    /// when it has no project; if building the text throws, the default text is kept.
    /// </summary>
    public static void SetActiveSource(SourceFile newActiveFile)
    {
        string text = "No source file active";

        try
        {
            if (newActiveFile.ProjectFilePath != null)
                text = Path.GetFileName(newActiveFile.ToString()) + " (" + Path.GetFileName(newActiveFile.ProjectFilePath) + ")";
            else
                text = Path.GetFileName(newActiveFile.ToString());
        }
        catch
        {
        }

        ms_ActiveSourceFile = newActiveFile;
        // Only the registered console's label changes, and always through its message queue.
        if (ms_Instance != null)
            ms_Instance.BeginInvoke(new Action(() => ms_Instance.lblSourceFile.Text = text));
    }

    /// <summary>
    /// Swaps the active file only when oldFile is the one currently recorded.
    /// </summary>
    public static void ReplaceActiveSource(SourceFile oldFile, SourceFile newFile)
    {
        if (ms_ActiveSourceFile.Equals(oldFile))
            SetActiveSource(newFile);
    }

    /// <summary>
    /// Must run on the UI thread; WriteEntries and OnHandleCreated arrange that.
    /// </summary>
    void PrintRecentEntries(List<LogEntry> recentEntries)
    {
        m_LogContainer.AddEntries(recentEntries);
    }

    private void cbView_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Index 0 shows the log and index 1 the project status panel; both fill the same area.
        m_LogContainer.Visible = (cbView.SelectedIndex == 0);
        m_ProjectStatusPanel.Visible = (cbView.SelectedIndex == 1);

        if (m_ProjectManager != null)
        {
            // The console listens for project changes only while the status view is shown, and
            // loads it at once on entering it.
            if (cbView.SelectedIndex == 1)
            {
                m_ProjectManager.ProjectsChanged += ReportPrimaryFilesMaybeChanged;
                m_ReloadProjectEngineCaches();
            }
            else
            {
                m_ProjectManager.ProjectsChanged -= ReportPrimaryFilesMaybeChanged;
            }
        }
    }

    /// <summary>
    /// ProjectsChanged may fire on any thread, so the handler re-posts itself to the UI thread
    /// before reloading; exceptions such as a missing handle are ignored.
    /// </summary>
    private void ReportPrimaryFilesMaybeChanged(object sender, EventArgs e)
    {
        try
        {
            if (this.InvokeRequired)
                BeginInvoke(new EventHandler(ReportPrimaryFilesMaybeChanged), new object[] { sender, e });
            else
                m_ReloadProjectEngineCaches();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Rebuilds the projects list and re-selects the row whose Summary matches the previously
    /// selected one, so a refresh keeps the user's place.
    /// </summary>
    void m_ReloadProjectEngineCaches()
    {
        string wasSelectedProjectPath = null;
        if (m_ProjectsList.SelectedItems.Count > 0)
        {
            ManifestData data = m_ProjectsList.SelectedItems[0].Tag as ManifestData;
            if (data != null)
            {
                wasSelectedProjectPath = data.Summary;
            }
        }

        m_ProjectsList.Items.Clear();
        // The files list is emptied as well, because its rows belong to the old project objects.
        m_FilesList.Items.Clear();

        foreach (string projectPath in m_ProjectManager.GetProjectPaths())
        {
            ListViewItem item = new ListViewItem(Path.GetFileName(projectPath));

            ManifestData engineData = m_ProjectManager.GetProjectSettings(projectPath);

            if (engineData == null)
            {
                // A project whose settings come back null is listed with "<ERROR>" and keeps a
                // null Tag.
                item.SubItems.Add("<ERROR>");
            }
            else
            {
                int numFiles = 0, numExcludedFiles = 0;
                if (engineData.Entries != null)
                {
                    foreach (ManifestData.FieldSpec fileData in engineData.Entries)
                    {
                        numFiles++;
                        if (!fileData.IsRequired)
                            numExcludedFiles++;
                    }
                }
                // Entries with IsRequired false count as excluded; for 12 entries with 3 such the
                // column reads "12 (3 excluded)".
                if (numExcludedFiles == 0)
                    item.SubItems.Add(numFiles.ToString());
                else
                    item.SubItems.Add(string.Format("{0} ({1} excluded)", numFiles, numExcludedFiles));
            }

            item.Tag = engineData;

            m_ProjectsList.Items.Add(item);

            if (engineData != null && engineData.Summary == wasSelectedProjectPath)
            {
                // Selecting the row fires m_ProjectsList_SelectedIndexChanged, which refills the
                // files list.
                item.Selected = true;
                item.Focused = true;
            }
        }
    }

    /// <summary>
    /// Shows the selected project's path, Aliases as CFLAGS and Tags as CXXFLAGS, and lists its
    /// files with a status column.
    /// </summary>
    private void m_ProjectsList_SelectedIndexChanged(object sender, EventArgs e)
    {
        m_FilesList.Items.Clear();
        m_ProjectInfoBox.Visible = true;
        m_FileInfoBox.Visible = false;

        if (m_ProjectsList.SelectedItems.Count > 0)
        {
            ManifestData data = m_ProjectsList.SelectedItems[0].Tag as ManifestData;
            if (data != null)
            {
                m_ProjectPath.Text = data.Summary;
                m_CFLAGS.Text = string.Join(" ", data.Aliases);
                m_CXXFLAGS.Text = string.Join(" ", data.Tags);
                if (data.Entries != null)
                {
                    foreach (ManifestData.FieldSpec fileData in data.Entries)
                    {
                        ListViewItem item = new ListViewItem(Path.GetFileName(fileData.ContentType));

                        // Flags are appended with leading commas and trimmed afterwards, giving
                        // "excluded,args", "excluded", "args" or an empty status.
                        string classification = "";
                        if (!fileData.IsRequired)
                            classification += ",excluded";
                        if (fileData.Values != null)
                            classification += ",args";

                        item.SubItems.Add((classification.Trim(new char[] { ',' })));
                        item.Tag = fileData;
                        m_FilesList.Items.Add(item);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The file and project info boxes sit at the same spot; selecting a file swaps the project box
    /// for the file box.
    /// </summary>
    private void m_FilesList_SelectedIndexChanged(object sender, EventArgs e)
    {
        m_ProjectInfoBox.Visible = true;
        if (m_FilesList.SelectedItems.Count > 0)
        {
            if (m_FilesList.SelectedItems[0].Tag is ManifestData.FieldSpec)
            {
                ManifestData.FieldSpec perFileData = (ManifestData.FieldSpec)m_FilesList.SelectedItems[0].Tag;
                m_ProjectInfoBox.Visible = false;
                m_FileInfoBox.Visible = true;
                m_SampleFilePath.Text = perFileData.ContentType;
                // A null Values means the file uses the project's flags, shown as "(default)".
                m_SampleFileFlags.Text = (perFileData.Values == null) ? "(default)" : string.Join(" ", perFileData.Values);
            }
        }
    }

    private void tsbtnClear_Click(object sender, EventArgs e)
    {
        m_LogContainer.ClearEntries();
    }

    /// <summary>
    /// Runs on every timer tick on the UI thread.
    /// </summary>
    void m_UpdateMemoryUsageOnTimer(object sender, EventArgs e)
    {
        try
        {
            if (m_LanguageService != null)
            {
                MemoryMonitor.MemoryStatus perfData = m_LanguageService.GetEngineInfo();
                // A total of zero is reported as the engine being unloaded.
                if (perfData.totalMemoryUsed == 0)
                    lblMemoryUsage.Text = "Clang IntelliSense unloaded";
                else
                {
                    // Integer division truncates: 157,286,400 bytes shows as 150 MB.
                    int mb = (int)(perfData.totalMemoryUsed / (1024 * 1024));
                    lblMemoryUsage.Text = string.Format("Memory usage: {0} MB ({1} loaded RDBs)", mb, perfData.rdbStatistics.numberOfLoadedRdb);
                    // Restores the normal polling rate after a failure slowed it to 3 s.
                    if (timer1.Interval != 500)
                        timer1.Interval = 500;
                }
            }

            // With s_ActiveCount 3 after an error, ticks see 2, 1 and 0 and show red; the fourth
            // sees -1 and the increment puts it back to 0, so the count settles at zero.
            if (System.Threading.Interlocked.Decrement(ref s_ActiveCount) >= 0)
                lblStatus.Image = Resources.led_red;
            else
            {
                System.Threading.Interlocked.Increment(ref s_ActiveCount);
                // Green while any busy scope is open, otherwise the initial image.
                if (ms_IntellisenseProgress > 0)
                    lblStatus.Image = Resources.led_green;
                else
                    lblStatus.Image = m_CheckingImage;
            }
        }
        catch
        {
            // On any failure the label says unknown and polling drops to every 3 s until a tick
            // succeeds.
            lblMemoryUsage.Text = "Memory usage: unknown";
            timer1.Interval = 3000;
        }
    }

    /// <summary>
    /// Callers wrap busy work in a using block; the LED stays green while at least one scope is
    /// open.
    /// </summary>
    public static IDisposable BeginBusyScope()
    {
        return new BusyScope();
    }

    private void cbEnabled_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Ignores changes made by EnableSettingChanged or the constructor.
        if (m_Silent)
            return;

        // Index 0 means Clang IntelliSense is enabled; projects are then invalidated through the
        // tracker with a null argument.
        m_LanguageService.enabledState.Value = (cbEnabled.SelectedIndex == 0);
        m_LanguageService.projectManager.InvalidateProject(null);
    }

    private void toolStripButton1_Click(object sender, EventArgs e)
    {
        // The log text is captured before the modal dialog opens.
        string text = m_LogContainer.Text;
        if (logSaveFileDialog.ShowDialog() == DialogResult.OK)
            File.WriteAllText(logSaveFileDialog.FileName, text);
    }

    /// <summary>
    /// Only the chosen file's directory is used; each project's settings are serialized there as
    /// &lt;project name&gt;.testxproj. The button is hidden by the constructor.
    /// </summary>
    private void tsbtnWriteGeneratedFunctions_Click(object sender, EventArgs e)
    {
        if (langSaveFileDialog.ShowDialog() != DialogResult.OK)
            return;

        string dir = Path.GetDirectoryName(langSaveFileDialog.FileName);

        foreach (string projectPath in m_ProjectManager.GetProjectPaths())
        {
            ManifestData data = m_ProjectManager.GetProjectSettings(projectPath);

            BSPEngine.XmlTools.SaveObject(data, Path.Combine(dir, Path.GetFileNameWithoutExtension(projectPath) + ".testxproj"), new Type[0]);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer layout; the timer starts enabled at 500 ms, and the log box and project panel
    /// overlap below the tool strip, with cbView deciding which is visible.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new Container();
        ComponentResourceManager resources = new ComponentResourceManager(typeof(DiagnosticsConsole));
        ControlLayout controlLayout1 = new ControlLayout();
        this.toolStrip1 = new ToolStrip();
        this.toolStripLabel1 = new ToolStripLabel();
        this.cbView = new ToolStripComboBox();
        this.tsbtnClear = new ToolStripButton();
        this.lblStatus = new ToolStripLabel();
        this.lblMemoryUsage = new ToolStripLabel();
        this.toolStripButton1 = new ToolStripButton();
        this.tsbtnExport = new ToolStripButton();
        this.toolStripLabel2 = new ToolStripLabel();
        this.cbEnabled = new ToolStripComboBox();
        this.lblSourceFile = new ToolStripLabel();
        this.m_ProjectStatusPanel = new Panel();
        this.splitContainer1 = new SplitContainer();
        this.m_ProjectsList = new ListView();
        this.chProject = new ColumnHeader();
        this.chSourceFiles = new ColumnHeader();
        this.label1 = new Label();
        this.m_FilesList = new ListView();
        this.chFile = new ColumnHeader();
        this.chStatus = new ColumnHeader();
        this.m_FileInfoBox = new Panel();
        this.m_SampleFileFlags = new TextBox();
        this.label6 = new Label();
        this.m_SampleFilePath = new TextBox();
        this.label7 = new Label();
        this.m_ProjectInfoBox = new Panel();
        this.m_CXXFLAGS = new TextBox();
        this.label4 = new Label();
        this.m_CFLAGS = new TextBox();
        this.label3 = new Label();
        this.m_ProjectPath = new TextBox();
        this.label2 = new Label();
        this.timer1 = new Timer(this.components);
        this.logSaveFileDialog = new SaveFileDialog();
        this.m_LogContainer = new CppEngineLogBox();
        this.langSaveFileDialog = new SaveFileDialog();
        this.toolStrip1.SuspendLayout();
        this.m_ProjectStatusPanel.SuspendLayout();
        this.splitContainer1.Panel1.SuspendLayout();
        this.splitContainer1.Panel2.SuspendLayout();
        this.splitContainer1.SuspendLayout();
        this.m_FileInfoBox.SuspendLayout();
        this.m_ProjectInfoBox.SuspendLayout();
        this.SuspendLayout();
        // 
        // toolStrip1
        // 
        this.toolStrip1.Items.AddRange(new ToolStripItem[] {
            this.toolStripLabel1,
            this.cbView,
            this.tsbtnClear,
            this.lblStatus,
            this.lblMemoryUsage,
            this.toolStripButton1,
            this.tsbtnExport,
            this.toolStripLabel2,
            this.cbEnabled,
            this.lblSourceFile});
        this.toolStrip1.Location = new Point(0, 0);
        this.toolStrip1.Name = "toolStrip1";
        this.toolStrip1.Size = new Size(763, 25);
        this.toolStrip1.TabIndex = 1;
        this.toolStrip1.Text = "toolStrip1";
        // 
        // toolStripLabel1
        // 
        this.toolStripLabel1.Name = "toolStripLabel1";
        this.toolStripLabel1.Size = new Size(32, 22);
        this.toolStripLabel1.Text = "View";
        // 
        // cbView
        // 
        this.cbView.DropDownStyle = ComboBoxStyle.DropDownList;
        this.cbView.Items.AddRange(new object[] {
            "Engine log",
            "Project status"});
        this.cbView.Name = "toolStripComboBox1";
        this.cbView.Size = new Size(121, 25);
        this.cbView.SelectedIndexChanged += new EventHandler(this.cbView_SelectedIndexChanged);
        // 
        // tsbtnClear
        // 
        this.tsbtnClear.DisplayStyle = ToolStripItemDisplayStyle.Image;
        this.tsbtnClear.Image = ((Image)(resources.GetObject("tsbtnClear.Image")));
        this.tsbtnClear.ImageTransparentColor = Color.Magenta;
        this.tsbtnClear.Name = "tsbtnClear";
        this.tsbtnClear.Size = new Size(23, 22);
        this.tsbtnClear.Text = "Clear log";
        this.tsbtnClear.Click += new EventHandler(this.tsbtnClear_Click);
        // 
        // lblStatus
        // 
        this.lblStatus.Alignment = ToolStripItemAlignment.Right;
        this.lblStatus.DisplayStyle = ToolStripItemDisplayStyle.Image;
        this.lblStatus.Image = ((Image)(resources.GetObject("lblStatus.Image")));
        this.lblStatus.Name = "lblStatus";
        this.lblStatus.Size = new Size(16, 22);
        this.lblStatus.Text = "lblStatus";
        // 
        // lblMemoryUsage
        // 
        this.lblMemoryUsage.Alignment = ToolStripItemAlignment.Right;
        this.lblMemoryUsage.Name = "lblMemoryUsage";
        this.lblMemoryUsage.Size = new Size(142, 22);
        this.lblMemoryUsage.Text = "Memory usage: unknown";
        // 
        // toolStripButton1
        // 
        this.toolStripButton1.DisplayStyle = ToolStripItemDisplayStyle.Image;
        this.toolStripButton1.Image = ((Image)(resources.GetObject("toolStripButton1.Image")));
        this.toolStripButton1.ImageTransparentColor = Color.Magenta;
        this.toolStripButton1.Name = "toolStripButton1";
        this.toolStripButton1.Size = new Size(23, 22);
        this.toolStripButton1.Text = "Save log";
        this.toolStripButton1.Click += new EventHandler(this.toolStripButton1_Click);
        // 
        // tsbtnExport
        // 
        this.tsbtnExport.DisplayStyle = ToolStripItemDisplayStyle.Image;
        this.tsbtnExport.Image = ((Image)(resources.GetObject("tsbtnExport.Image")));
        this.tsbtnExport.ImageTransparentColor = Color.Magenta;
        this.tsbtnExport.Name = "tsbtnExport";
        this.tsbtnExport.Size = new Size(23, 22);
        this.tsbtnExport.Text = "Export";
        this.tsbtnExport.Click += new EventHandler(this.tsbtnWriteGeneratedFunctions_Click);
        // 
        // toolStripLabel2
        // 
        this.toolStripLabel2.Name = "toolStripLabel2";
        this.toolStripLabel2.Size = new Size(87, 22);
        this.toolStripLabel2.Text = "Default engine:";
        // 
        // cbEnabled
        // 
        this.cbEnabled.DropDownStyle = ComboBoxStyle.DropDownList;
        this.cbEnabled.Items.AddRange(new object[] {
            "Clang IntelliSense",
            "Visual C++ IntelliSense"});
        this.cbEnabled.Name = "cbEnabled";
        this.cbEnabled.Size = new Size(150, 25);
        this.cbEnabled.SelectedIndexChanged += new EventHandler(this.cbEnabled_SelectedIndexChanged);
        // 
        // lblSourceFile
        // 
        this.lblSourceFile.Name = "lblSourceFile";
        this.lblSourceFile.Size = new Size(114, 22);
        this.lblSourceFile.Text = "No source file active";
        // 
        // m_ProjectStatusPanel
        // 
        this.m_ProjectStatusPanel.Controls.Add(this.splitContainer1);
        this.m_ProjectStatusPanel.Controls.Add(this.m_FileInfoBox);
        this.m_ProjectStatusPanel.Controls.Add(this.m_ProjectInfoBox);
        this.m_ProjectStatusPanel.Dock = DockStyle.Fill;
        this.m_ProjectStatusPanel.Location = new Point(0, 25);
        this.m_ProjectStatusPanel.Name = "pnlProjectStatus";
        this.m_ProjectStatusPanel.Size = new Size(763, 218);
        this.m_ProjectStatusPanel.TabIndex = 2;
        // 
        // splitContainer1
        // 
        this.splitContainer1.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)
            | AnchorStyles.Right)));
        this.splitContainer1.Location = new Point(0, 0);
        this.splitContainer1.Name = "splitContainer1";
        // 
        // splitContainer1.Panel1
        // 
        this.splitContainer1.Panel1.Controls.Add(this.m_ProjectsList);
        this.splitContainer1.Panel1.Controls.Add(this.label1);
        // 
        // splitContainer1.Panel2
        // 
        this.splitContainer1.Panel2.Controls.Add(this.m_FilesList);
        this.splitContainer1.Size = new Size(763, 124);
        this.splitContainer1.SplitterDistance = 380;
        this.splitContainer1.TabIndex = 0;
        // 
        // m_ProjectsList
        // 
        this.m_ProjectsList.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
            | AnchorStyles.Left)
            | AnchorStyles.Right)));
        this.m_ProjectsList.Columns.AddRange(new ColumnHeader[] {
            this.chProject,
            this.chSourceFiles});
        this.m_ProjectsList.FullRowSelect = true;
        this.m_ProjectsList.GridLines = true;
        this.m_ProjectsList.HideSelection = false;
        this.m_ProjectsList.Location = new Point(6, 18);
        this.m_ProjectsList.Name = "lvProjects";
        this.m_ProjectsList.Size = new Size(371, 106);
        this.m_ProjectsList.TabIndex = 1;
        this.m_ProjectsList.UseCompatibleStateImageBehavior = false;
        this.m_ProjectsList.View = View.Details;
        this.m_ProjectsList.SelectedIndexChanged += new EventHandler(this.m_ProjectsList_SelectedIndexChanged);
        // 
        // chProject
        // 
        this.chProject.Text = "Project";
        this.chProject.Width = 200;
        // 
        // chSourceFiles
        // 
        this.chSourceFiles.Text = "Source files";
        this.chSourceFiles.Width = 100;
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new Point(3, 2);
        this.label1.Name = "label1";
        this.label1.Size = new Size(48, 13);
        this.label1.TabIndex = 0;
        this.label1.Text = "Projects:";
        // 
        // m_FilesList
        // 
        this.m_FilesList.Columns.AddRange(new ColumnHeader[] {
            this.chFile,
            this.chStatus});
        this.m_FilesList.Dock = DockStyle.Fill;
        this.m_FilesList.FullRowSelect = true;
        this.m_FilesList.GridLines = true;
        this.m_FilesList.HideSelection = false;
        this.m_FilesList.Location = new Point(0, 0);
        this.m_FilesList.Name = "lvFiles";
        this.m_FilesList.Size = new Size(379, 124);
        this.m_FilesList.TabIndex = 2;
        this.m_FilesList.UseCompatibleStateImageBehavior = false;
        this.m_FilesList.View = View.Details;
        this.m_FilesList.SelectedIndexChanged += new EventHandler(this.m_FilesList_SelectedIndexChanged);
        // 
        // chFile
        // 
        this.chFile.Text = "File";
        this.chFile.Width = 200;
        // 
        // chStatus
        // 
        this.chStatus.Text = "Status";
        this.chStatus.Width = 100;
        // 
        // m_FileInfoBox
        // 
        this.m_FileInfoBox.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left)
            | AnchorStyles.Right)));
        this.m_FileInfoBox.Controls.Add(this.m_SampleFileFlags);
        this.m_FileInfoBox.Controls.Add(this.label6);
        this.m_FileInfoBox.Controls.Add(this.m_SampleFilePath);
        this.m_FileInfoBox.Controls.Add(this.label7);
        this.m_FileInfoBox.Location = new Point(6, 130);
        this.m_FileInfoBox.Name = "pnlFileInfo";
        this.m_FileInfoBox.Size = new Size(754, 88);
        this.m_FileInfoBox.TabIndex = 2;
        // 
        // m_SampleFileFlags
        // 
        this.m_SampleFileFlags.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
            | AnchorStyles.Right)));
        this.m_SampleFileFlags.Location = new Point(85, 26);
        this.m_SampleFileFlags.Name = "txtFileFlags";
        this.m_SampleFileFlags.ReadOnly = true;
        this.m_SampleFileFlags.Size = new Size(666, 20);
        this.m_SampleFileFlags.TabIndex = 1;
        // 
        // label6
        // 
        this.label6.AutoSize = true;
        this.label6.Location = new Point(3, 29);
        this.label6.Name = "label6";
        this.label6.Size = new Size(76, 13);
        this.label6.TabIndex = 0;
        this.label6.Text = "Flags override:";
        // 
        // m_SampleFilePath
        // 
        this.m_SampleFilePath.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
            | AnchorStyles.Right)));
        this.m_SampleFilePath.Location = new Point(85, 0);
        this.m_SampleFilePath.Name = "txtFilePath";
        this.m_SampleFilePath.ReadOnly = true;
        this.m_SampleFilePath.Size = new Size(666, 20);
        this.m_SampleFilePath.TabIndex = 1;
        // 
        // label7
        // 
        this.label7.AutoSize = true;
        this.label7.Location = new Point(3, 3);
        this.label7.Name = "label7";
        this.label7.Size = new Size(50, 13);
        this.label7.TabIndex = 0;
        this.label7.Text = "Full path:";
        // 
        // m_ProjectInfoBox
        // 
        this.m_ProjectInfoBox.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left)
            | AnchorStyles.Right)));
        this.m_ProjectInfoBox.Controls.Add(this.m_CXXFLAGS);
        this.m_ProjectInfoBox.Controls.Add(this.label4);
        this.m_ProjectInfoBox.Controls.Add(this.m_CFLAGS);
        this.m_ProjectInfoBox.Controls.Add(this.label3);
        this.m_ProjectInfoBox.Controls.Add(this.m_ProjectPath);
        this.m_ProjectInfoBox.Controls.Add(this.label2);
        this.m_ProjectInfoBox.Location = new Point(6, 130);
        this.m_ProjectInfoBox.Name = "pnlProjectInfo";
        this.m_ProjectInfoBox.Size = new Size(754, 88);
        this.m_ProjectInfoBox.TabIndex = 1;
        // 
        // m_CXXFLAGS
        // 
        this.m_CXXFLAGS.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
            | AnchorStyles.Right)));
        this.m_CXXFLAGS.Location = new Point(71, 52);
        this.m_CXXFLAGS.Name = "txtCXXFLAGS";
        this.m_CXXFLAGS.ReadOnly = true;
        this.m_CXXFLAGS.Size = new Size(680, 20);
        this.m_CXXFLAGS.TabIndex = 1;
        // 
        // label4
        // 
        this.label4.AutoSize = true;
        this.label4.Location = new Point(3, 55);
        this.label4.Name = "label4";
        this.label4.Size = new Size(65, 13);
        this.label4.TabIndex = 0;
        this.label4.Text = "CXXFLAGS:";
        // 
        // m_CFLAGS
        // 
        this.m_CFLAGS.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
            | AnchorStyles.Right)));
        this.m_CFLAGS.Location = new Point(71, 26);
        this.m_CFLAGS.Name = "txtCFLAGS";
        this.m_CFLAGS.ReadOnly = true;
        this.m_CFLAGS.Size = new Size(680, 20);
        this.m_CFLAGS.TabIndex = 1;
        // 
        // label3
        // 
        this.label3.AutoSize = true;
        this.label3.Location = new Point(3, 29);
        this.label3.Name = "label3";
        this.label3.Size = new Size(51, 13);
        this.label3.TabIndex = 0;
        this.label3.Text = "CFLAGS:";
        // 
        // m_ProjectPath
        // 
        this.m_ProjectPath.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
            | AnchorStyles.Right)));
        this.m_ProjectPath.Location = new Point(71, 0);
        this.m_ProjectPath.Name = "txtProjectPath";
        this.m_ProjectPath.ReadOnly = true;
        this.m_ProjectPath.Size = new Size(680, 20);
        this.m_ProjectPath.TabIndex = 1;
        // 
        // label2
        // 
        this.label2.AutoSize = true;
        this.label2.Location = new Point(3, 3);
        this.label2.Name = "label2";
        this.label2.Size = new Size(50, 13);
        this.label2.TabIndex = 0;
        this.label2.Text = "Full path:";
        // 
        // timer1
        // 
        this.timer1.Enabled = true;
        this.timer1.Interval = 500;
        this.timer1.Tick += new EventHandler(this.m_UpdateMemoryUsageOnTimer);
        // 
        // logSaveFileDialog
        // 
        this.logSaveFileDialog.DefaultExt = "log";
        this.logSaveFileDialog.Filter = "Log files|*.log";
        // 
        // m_LogContainer
        // 
        this.m_LogContainer.AutoScroll = true;
        this.m_LogContainer.BackColor = SystemColors.Window;
        this.m_LogContainer.BorderVisible = false;
        this.m_LogContainer.ContentBounds = new Rectangle(0, 0, 0, 0);
        this.m_LogContainer.DetectUrls = false;
        this.m_LogContainer.Dock = DockStyle.Fill;
        this.m_LogContainer.DrawFocusRectangle = false;
        this.m_LogContainer.Font = new Font("Courier New", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
        this.m_LogContainer.FullRowHighlight = false;
        this.m_LogContainer.HighlightCurrentLine = false;
        this.m_LogContainer.HotTracking = false;
        this.m_LogContainer.IncludeComponent = true;
        this.m_LogContainer.IncludeSeverity = true;
        this.m_LogContainer.IncludeTimestamp = true;
        this.m_LogContainer.LineSpacing = 0;
        this.m_LogContainer.Location = new Point(0, 25);
        this.m_LogContainer.LogLayout = controlLayout1;
        this.m_LogContainer.Margin = new Padding(5, 4, 5, 4);
        this.m_LogContainer.Name = "cppEngineLogBox1";
        this.m_LogContainer.PauseUpdates = false;
        this.m_LogContainer.ShowColors = true;
        this.m_LogContainer.ShowLineNumbers = false;
        this.m_LogContainer.Size = new Size(763, 218);
        this.m_LogContainer.SuppressAutoScroll = false;
        this.m_LogContainer.TabIndex = 0;
        this.m_LogContainer.TabWidth = 4;
        this.m_LogContainer.TrackSelection = false;
        this.m_LogContainer.UseAlternateColors = false;
        this.m_LogContainer.WordWrap = true;
        // 
        // DiagnosticsConsole
        // 
        this.AutoScaleDimensions = new SizeF(6F, 13F);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.Controls.Add(this.m_ProjectStatusPanel);
        this.Controls.Add(this.m_LogContainer);
        this.Controls.Add(this.toolStrip1);
        this.Name = "CppEngineLogControl";
        this.Size = new Size(763, 243);
        this.toolStrip1.ResumeLayout(false);
        this.toolStrip1.PerformLayout();
        this.m_ProjectStatusPanel.ResumeLayout(false);
        this.splitContainer1.Panel1.ResumeLayout(false);
        this.splitContainer1.Panel1.PerformLayout();
        this.splitContainer1.Panel2.ResumeLayout(false);
        this.splitContainer1.ResumeLayout(false);
        this.m_FileInfoBox.ResumeLayout(false);
        this.m_FileInfoBox.PerformLayout();
        this.m_ProjectInfoBox.ResumeLayout(false);
        this.m_ProjectInfoBox.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    /// <summary>
    /// Mirrors a change of the engine setting into the combo; finally clears m_Silent even if
    /// setting the index throws.
    /// </summary>
    private void EnableSettingChanged(bool enabled)
    {
        try
        {
            m_Silent = true;
            cbEnabled.SelectedIndex = (enabled ? 0 : 1);
        }
        finally
        {
            m_Silent = false;
        }
    }

    /// <summary>
    /// One immutable display line: its kind, component, text, offset from the first logged entry
    /// and an optional duration.
    /// </summary>
    internal struct LogEntry
    {
        public readonly Logger.EntryType Kind;
        public readonly Logger.Component Component;
        public readonly string Message;
        public readonly TimeSpan Elapsed;
        public readonly TimeSpan? Duration;

        public LogEntry(Logger.EntryType type, Logger.Component component, string text, TimeSpan time, TimeSpan? elapsedTime)
        {
            this.Kind = type;
            this.Component = component;
            this.Message = text;
            this.Elapsed = time;
            this.Duration = elapsedTime;
        }

        /// <summary>
        /// Example: Elapsed 1 h 2 min 3.004 s, Error, duration 12.7 ms gives "[+1:02:03.004]
        /// [component] [Error] message [12 msec]"; hours come from TotalHours, so they are not
        /// capped at 24, and milliseconds are truncated.
        /// </summary>
        public string Format(bool includeComponent, bool includeSeverity)
        {
            string s = string.Format("[+{0}:{1:d2}:{2:d2}.{3:d3}]", (int)Elapsed.TotalHours, Elapsed.Minutes, Elapsed.Seconds, Elapsed.Milliseconds);
            if (includeComponent)
                s += string.Format(" [{0}]", Component);
            if (includeSeverity)
                s += string.Format(" [{0}]", Kind);
            s = s + " " + Message;
            if (Duration != null)
                s += string.Format(" [{0} msec]", (int)Duration.Value.TotalMilliseconds);
            return s;
        }
    }

    /// <summary>
    /// Counts nested or concurrent busy sections with interlocked operations; only the 0→1 step
    /// turns the LED green and only the 1→0 step restores it.
    /// </summary>
    private class BusyScope : IDisposable
    {
        public BusyScope()
        {
            if (System.Threading.Interlocked.Increment(ref ms_IntellisenseProgress) == 1)
            {
                // ms_Instance is read once into a local so a concurrent unregister cannot null it
                // between the check and the call.
                DiagnosticsConsole instance = ms_Instance;
                try
                {
                    if (instance != null && instance.IsHandleCreated)
                    {
                        instance.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                instance.lblStatus.Image = Resources.led_green;
                            }
                            catch
                            {
                            }
                        }));
                    }
                }
                catch
                {
                }
            }
        }

        public void Dispose()
        {
            // The LED returns to the initial image, not to red, even if an error is pending; the
            // next timer tick sets red again.
            if (System.Threading.Interlocked.Decrement(ref ms_IntellisenseProgress) == 0)
            {
                DiagnosticsConsole instance = ms_Instance;
                try
                {
                    if (instance != null && instance.IsHandleCreated)
                    {
                        instance.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                instance.lblStatus.Image = instance.m_CheckingImage;
                            }
                            catch
                            {
                            }
                        }));
                    }
                }
                catch
                {
                }
            }
        }
    }
}
