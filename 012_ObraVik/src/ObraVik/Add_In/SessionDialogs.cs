/*
 * Builds the session toolbar's forms in code, each around SessionDialogLayout.Arrange, which docks
 * one content control above a row of buttons. SourceDirectoryMappingWindow shows a mapping as
 * editable text lines and parses them back, keeping the source of entries left unchanged;
 * BreakpointDiagnosticWindow adds a report of unresolved breakpoints and appends mapping lines
 * built from gdb's source file list. The other forms show gdb's files with their local paths, edit
 * signal handling and catchpoints in a grid and a checklist, and run a kernel source download on a
 * background thread whose log lines are passed back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ObraVik.Add_In.Tool_Windows.WPF;
using ObraVikProjectHelpers;
using ZalmeZa.Commands;

namespace ObraVik.Add_In
{
    // The dialogs of the GDB Session window's toolbar (GDBSessionToolControl).

    static class SessionDialogLayout
    {
        /// <summary>Docks content in a sizable dialog above a row of buttons (OK and Cancel, or Close)</summary>
        public static void Arrange(Form form, string title, Control content, bool okAndCancel)
        {
            form.Text = title;
            form.StartPosition = FormStartPosition.CenterParent;
            form.MinimizeBox = false;
            form.ClientSize = new Size(640, 420);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            // Carrying DialogResult.Cancel makes the button close the form; as CancelButton it
            // also answers Escape.
            var cancel = new Button { Text = okAndCancel ? "Cancel" : "Close", DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(cancel);
            if (okAndCancel)
            {
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
                // With right-to-left flow, Cancel, added first, sits at the right edge and OK to
                // its left.
                buttons.Controls.Add(ok);
                form.AcceptButton = ok;
            }
            form.CancelButton = cancel;
            content.Dock = DockStyle.Fill;
            // Content is added before the button row: WinForms docks the last-added control first,
            // so the bottom row takes its height and the Fill content gets the rest.
            form.Controls.Add(content);
            form.Controls.Add(buttons);
        }
    }

    /// <summary>
    /// Edits a source directory mapping: a line "local directory => directory gdb reports" for each entry.
    /// </summary>
    public class SourceDirectoryMappingWindow : Form
    {
        protected readonly TextBox Lines = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font(FontFamily.GenericMonospace, 9), AcceptsReturn = true };
        SourceDirMapping _Original;

        public SourceDirectoryMappingWindow(RemoteHostSettings remoteHost)
        {
            SessionDialogLayout.Arrange(this, "Source directory mapping" + (remoteHost != null ? " (gdb paths on " + remoteHost + ")" : ""), Lines, true);
        }

        public SourceDirMapping Mapping
        {
            get
            {
                // Starts from the mapping last set (through Clone) or a new one; only Directories
                // is then rebuilt from the text.
                var mapping = _Original?.Clone() ?? new SourceDirMapping();
                // Each line splits at its first "=>" only, so "C:\src => /build/src" gives
                // LocalDir "C:\src" and RemoteDir "/build/src", and a later "=>" stays in the
                // remote part; lines without "=>" are dropped.
                mapping.Directories = Lines.Lines.Select(l => l.Split(new[] { "=>" }, 2, StringSplitOptions.None)).Where(p => p.Length == 2)
                    .Select(p => new SourceDirMappingEntry { LocalDir = p[0].Trim(), RemoteDir = p[1].Trim() }).ToList();
                // Entries left as they were keep where they came from (the user, the source cache, a transfer command ...).
                foreach (var entry in mapping.Directories)
                    entry.Source = _Original?.Directories.FirstOrDefault(e => e.LocalDir == entry.LocalDir && e.RemoteDir == entry.RemoteDir)?.Source ?? SourceDirMappingEntry.MappingSource.User;
                return mapping;
            }
            set
            {
                _Original = value;
                // Writes the same "local => remote" form that the getter parses, and an empty box
                // for a null mapping.
                Lines.Lines = (value?.Directories ?? new List<SourceDirMappingEntry>()).Select(e => e.LocalDir + " => " + e.RemoteDir).ToArray();
            }
        }
    }

    /// <summary>
    /// Lists the breakpoints gdb found no code for, with the source files gdb knows by the same names, and lets the
    /// user fix the source directory mapping; the directories of those files are offered as new mapping lines.
    /// </summary>
    public class BreakpointDiagnosticWindow : SourceDirectoryMappingWindow
    {
        readonly SourceDirMapping _Mapping;
        public RemoteHostSettings RemoteHost;

        public BreakpointDiagnosticWindow(DebugSession session, SourceDirMapping mapping, List<EngineCore.MIContext.BreakpointEntry> problems)
            : base(null)
        {
            _Mapping = mapping;
            // Fills Lines with the existing entries before suggestions are appended below them.
            Mapping = mapping;
            // Replaces the title that the base constructor set through Arrange.
            Text = "Breakpoint problems";
            var engine = session.GetController();
            var gdbFiles = engine.GetSourceFiles();
            var report = new ListBox { Dock = DockStyle.Top, Height = 150, HorizontalScrollbar = true };
            var suggestions = new List<string>();
            foreach (var problem in problems)
            {
                // Asks gdb for the breakpoint's table entry and takes original-location from the
                // first body row; a missing level anywhere in the chain gives null.
                string location = engine.ExecuteMI("-break-info " + problem.Number)?.Results["BreakpointTable"]?["body"]?.Values.FirstOrDefault()?.GetString("original-location");
                // The location reads "file:line", and cutting at the last colon keeps a drive
                // colon, e.g. "C:\src\main.c:42" gives "C:\src\main.c"; with no colon at all,
                // Math.Max turns -1 into 0 and file is empty.
                string file = location == null ? null : location.Substring(0, Math.Max(0, location.LastIndexOf(':')));
                // Only file names are compared, case-insensitively and with backslashes made
                // slashes, so gdb's "/build/src/Main.c" matches "C:\src\main.c".
                var known = gdbFiles.Where(f => file != null && Path.GetFileName(f.Replace('\\', '/')).Equals(Path.GetFileName(file.Replace('\\', '/')), StringComparison.OrdinalIgnoreCase)).ToList();
                report.Items.Add("Breakpoint " + problem.Number + " at " + (location ?? "?") + ": no code found" + (known.Count == 0 ? "; gdb knows no source file of that name" : "; gdb knows " + string.Join(", ", known)));
                foreach (var path in known)
                {
                    // Pairs the breakpoint file's local directory with the directory of gdb's
                    // file, e.g. "C:\src => /build/src"; a gdb path with no slash gives an empty
                    // right side.
                    string line = Path.GetDirectoryName(file) + " => " + path.Substring(0, Math.Max(0, path.Replace('\\', '/').LastIndexOf('/')));
                    // Lines already suggested or already present in the text are not offered
                    // again.
                    if (!suggestions.Contains(line) && !Lines.Lines.Contains(line))
                        suggestions.Add(line);
                }
            }
            Lines.Lines = Lines.Lines.Concat(suggestions).ToArray();
            Controls.Add(report);
            Controls.Add(new Label { Dock = DockStyle.Top, AutoSize = true, Text = "Source directory mapping (local directory => directory gdb reports):" });
            // Moving Lines to the front makes it docked last, so the report and label added above
            // at the top keep their space and Lines fills what is left.
            Lines.BringToFront();
        }

        /// <summary>The edited mapping; the mapping the window was given when it was cancelled</summary>
        public SourceDirMapping CustomSourceDirectories => DialogResult == DialogResult.OK ? Mapping : _Mapping;
    }

    /// <summary>Lists the source files gdb reports for the program and where they are here; a double click opens one</summary>
    public class SourceFileNavigatorWindow : Form
    {
        readonly ListView _Files = new ListView { View = View.Details, FullRowSelect = true };

        public SourceFileNavigatorWindow(SessionWrapper session)
        {
            SessionDialogLayout.Arrange(this, "Source files", _Files, false);
            _Files.Columns.Add("File (gdb)", 300);
            _Files.Columns.Add("Local file", 300);
            var mapper = session.Session.GetPathMapper();
            // Each gdb path is mapped through the session's path mapper, and the list is sorted by
            // gdb path.
            _Files.Items.AddRange(session.Session.GetController().GetSourceFiles().OrderBy(f => f).Select(file =>
            {
                string local = mapper.MapPath(file, 0, null, false);
                // "(not found)" marks both paths that did not map and mapped files that do not
                // exist; the activation handler's File.Exists check then refuses it.
                return new ListViewItem(new[] { file, local != null && File.Exists(local) ? local : "(not found)" });
            }).ToArray());
            _Files.ItemActivate += (s, e) =>
            {
                string local = _Files.SelectedItems.Count == 0 ? null : _Files.SelectedItems[0].SubItems[1].Text;
                // Only a file that exists when the item is activated is passed on, with 1 as the
                // second argument.
                if (local != null && File.Exists(local))
                    ObraVik.VSPackage.ObraVikPackage.Instance?.h2(local, 1);
            };
        }

        public ListView Files => _Files;
    }

    /// <summary>How gdb handles each signal (stop, print, pass it to the program), and which events stop the program (catchpoints)</summary>
    public class SignalHandlingConfigurationWindow : Form
    {
        readonly DataGridView _Signals = new DataGridView { AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells };
        readonly CheckedListBox _Catchpoints = new CheckedListBox { Dock = DockStyle.Bottom, Height = 110, CheckOnClick = true };

        public SignalHandlingConfigurationWindow(DebuggerTypes.SignalInfo[] signals, CatchpointManager.CatchpointList.CatchpointSummary catchpoints, bool isLinux)
        {
            SessionDialogLayout.Arrange(this, "Signals and catchpoints", _Signals, true);
            _Signals.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Signal", ReadOnly = true });
            _Signals.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Stop" });
            _Signals.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Print" });
            _Signals.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Pass" });
            _Signals.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Description", ReadOnly = true });
            foreach (var signal in signals)
                _Signals.Rows.Add(signal.Name, signal.Stop, signal.Print, signal.Pass, signal.Description);

            // C++ exceptions, and on Linux the forks and program starts of the debugged program.
            var events = isLinux ? new[] { "throw", "catch", "fork", "vfork", "exec" } : new[] { "throw", "catch" };
            foreach (var name in events)
                _Catchpoints.Items.Add(name, catchpoints?.Events.Contains(name) == true);
            Controls.Add(_Catchpoints);
            Controls.Add(new Label { Dock = DockStyle.Bottom, AutoSize = true, Text = "Stop the program at these events (gdb catchpoints):" });
            // Brought to the front so that it is docked last and fills the space left by the
            // checklist and label docked at the bottom.
            _Signals.BringToFront();
        }

        public DataGridView Signals => _Signals;
        public CheckedListBox Catchpoints => _Catchpoints;

        /// <summary>Every signal with the handling the user chose</summary>
        public DebuggerTypes.SignalInfo[] Configuration => _Signals.Rows.Cast<DataGridViewRow>().Select(r => new DebuggerTypes.SignalInfo
        {
            Name = (string)r.Cells[0].Value,
            Stop = (bool)r.Cells[1].Value,
            Print = (bool)r.Cells[2].Value,
            Pass = (bool)r.Cells[3].Value,
            Description = (string)r.Cells[4].Value,
        }).ToArray();

        /// <summary>
        /// Only the checked event names form the new summary, in list order.
        /// </summary>
        public CatchpointManager.CatchpointList.CatchpointSummary NewCatchpoints => new CatchpointManager.CatchpointList.CatchpointSummary { Events = _Catchpoints.CheckedItems.Cast<string>().ToList() };
    }

    /// <summary>Fetches the sources of a kernel session's kernel, showing its progress</summary>
    public class AutomaticSourceDownloadWindow : Form
    {
        readonly TextBox _Log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

        public AutomaticSourceDownloadWindow(KernelDebugSession session)
        {
            SessionDialogLayout.Arrange(this, "Download sources", _Log, false);
            // Starting on Shown means the window handle exists before the worker calls
            // BeginInvoke, and Shown is raised only the first time the form is shown; as a
            // background thread, it does not keep the process alive.
            Shown += (s, e) => new Thread(() =>
            {
                try
                {
                    // The callback runs on the worker thread, so each line is appended to the log
                    // through BeginInvoke on the UI thread.
                    session.DownloadSources(line => BeginInvoke(new Action(() => _Log.AppendText(line + Environment.NewLine))));
                }
                catch (Exception ex)
                {
                    // A failure ends the download, and its message becomes the last line in the
                    // log.
                    BeginInvoke(new Action(() => _Log.AppendText(ex.Message + Environment.NewLine)));
                }
            }) { IsBackground = true }.Start();
        }
    }
}
