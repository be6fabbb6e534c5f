/*
 * Tests for the package's tool windows and the models behind them. A raw terminal talks to a
 * loopback TCP listener. The memory editor's document is driven through stub caret and edit
 * managers. The gdb console is filled with a fixed set of log lines. The session windows follow a
 * real gdb debugging a small program that gcc builds into a per-test temp folder. Classes in the
 * "WinForms screens" collection run one at a time under xUnit, since they all show real forms.
 * Each session test starts its own session, waits on an AutoResetEvent for stops, and disposes
 * session, control and form before Dispose deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using VisualTTY.DeviceTerminal;
using System.Drawing;
using System.Windows.Forms;
using ObraVik.Add_In;
using ObraVik.GUI.WinForms;
using AlviVia;
using Diag = ObraVik.Add_In.Tool_Windows.WPF;
using GalleRio.GUI;
using Xunit;

namespace ObraVik.Tests
{
    // The contents of the package's tool windows, made as their panes make them (AutoCreatedToolWindow
    // calls the parameterless constructor; the pane itself needs WPF) and driven through
    // IToolWindowBase as ToolWindowHost2 and ToolWindowHost drive them.
    [Collection("WinForms screens")]
    public class ToolWindowTests
    {
        /// <summary>
        /// Docks the content to fill a new form, shows it and pumps pending messages, so handles
        /// and layout exist before the caller asserts sizes or text.
        /// </summary>
        static void ShowIn(Form form, Control content)
        {
            content.Dock = DockStyle.Fill;
            form.Controls.Add(content);
            form.Show();
            Application.DoEvents();
        }

        [Fact]
        public void RawTerminalShowsWhatTheDeviceSendsAndSendsTypedLinesWithTheConfiguredEnding()
        {
            // Port 0 lets the system choose a free port; the tests read it back from LocalEndpoint
            // for the settings and for the title check.
            var device = new TcpListener(IPAddress.Loopback, 0);
            device.Start();
            var settings = new DeviceTerminalSettings
            {
                Connection = new DeviceTerminalSettings.ConnectionSettings.Tcp { Host = "127.0.0.1", Port = ((IPEndPoint)device.LocalEndpoint).Port },
                EchoTypedCharacters = true,
                LineEnding = DeviceTerminalSettings.LineEndingType.CRLF,
            };
            using (var form = new Form())
            using (var terminal = new RawTerminalControl())
            {
                ShowIn(form, terminal);
                // The listener was started before Connect, so the connection is queued and
                // AcceptTcpClient on the next line completes once the terminal connects.
                terminal.Connect(settings, true);
                using (var client = device.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    // The device ends lines with CR LF, but the terminal's text keeps only the LF:
                    // "boot ok\r\n> " is shown as "boot ok\n> ".
                    var hello = Encoding.ASCII.GetBytes("boot ok\r\n> ");
                    stream.Write(hello, 0, hello.Length);
                    FormsTests.PumpUntil(() => terminal.Terminal.GetText() == "boot ok\n> ");
                    // The window title seen through IToolWindowBase names the connection as
                    // host:port.
                    Assert.Equal("Raw Terminal - 127.0.0.1:" + ((IPEndPoint)device.LocalEndpoint).Port, ((IToolWindowBase)terminal).Text);

                    // Typing "ls" then CR both echoes the line (EchoTypedCharacters) and sends it
                    // with the CRLF ending: four bytes, "ls\r\n".
                    foreach (char ch in "ls\r")
                        terminal.Terminal.HandleTypedChar(ch);
                    var received = new byte[4];
                    int count = 0;
                    // Read may return fewer bytes than asked for, so the loop keeps reading until
                    // all four have arrived.
                    while (count < 4)
                        count += stream.Read(received, count, 4 - count);
                    Assert.Equal("ls\r\n", Encoding.ASCII.GetString(received));
                    Assert.Equal("boot ok\n> ls\n", terminal.Terminal.GetText());
                }
                // Leaving the using block closes the device side; the terminal then notes
                // "[Disconnected]" and is no longer connected.
                FormsTests.PumpUntil(() => terminal.Terminal.GetText().EndsWith("[Disconnected]\n"));
                Assert.False(terminal.IsConnected);

                // In HEX mode with two bytes per line, "ABC" (bytes 41 42 43) is formatted as "41
                // 42", a line break, then "43".
                settings.DisplayMode = DeviceTerminalSettings.CharacterDisplayMode.HEX;
                settings.HexSettings.MaximumBytesPerLine = 2;
                terminal.Connect(settings, false);
                // Accepts the new connection so Connect has a peer, then closes it at once; only
                // the formatting is checked after this.
                device.AcceptTcpClient().Dispose();
                Assert.Equal("41 42\n43", terminal.FormatReceived(Encoding.ASCII.GetBytes("ABC"), 3));
                form.Close();
            }
            device.Stop();
        }

        [Fact]
        public void LensAndTreeBrowserWindowsHostTheEditorControlsFillingThePane()
        {
            using (var form = new Form())
            using (var lens = new FirstControlToolWindow())
            {
                // The parameterless constructor is what the pane uses; a null GetFrameworkElement
                // shows this content is a WinForms control rather than a WPF element.
                IToolWindowBase pane = lens;
                Assert.Equal("Preprocessor Lens [Clang]", pane.Text);
                Assert.Equal(ToolWindowIcon.Lens, pane.IconIndex);
                Assert.Null(pane.GetFrameworkElement());
                ShowIn(form, lens);
                // The hosted editor control must be as large as the window's client area, i.e. it
                // fills the pane.
                Assert.Equal(lens.ClientSize, lens.HostedControl.Size);
                form.Close();
            }
            using (var form = new Form())
            using (var tree = new SecondControlToolWindow())
            {
                // The tree window hosts a TreeBrowserControl, which becomes visible once the form
                // is shown.
                Assert.IsType<TreeBrowserControl>(tree.HostedControl);
                Assert.Equal("Tree Browser [Clang]", ((IToolWindowBase)tree).Text);
                Assert.Equal(ToolWindowIcon.Tree, ((IToolWindowBase)tree).IconIndex);
                ShowIn(form, tree);
                Assert.True(tree.HostedControl.Visible);
                form.Close();
            }
        }
    }

    // The memory editor's document model and its shared caret, as FastBlockEditor drives them (the
    // editor itself is WPF). Positions here are columns of one line of one-byte hex items.
    public class MemoryEditorTests
    {
        /// <summary>
        /// A caret position is a column on a single line of hex items. Each item takes three
        /// columns, two digits plus one space of padding, so Left and Right step by 3 and every
        /// other move kind returns null.
        /// </summary>
        class Column : IAbstractCursorPosition
        {
            public int Value;
            public IAbstractCursorPosition Move(CursorMoveKind kind)
            {
                return kind == CursorMoveKind.Left ? new Column { Value = Value - 3 } : kind == CursorMoveKind.Right ? new Column { Value = Value + 3 } : null;
            }
            public IAbstractCursorPosition AdjustPositionFromMouseAction(MouseCursorActionKind kind)
            {
                // After an edit the caret jumps to the start of the next item: column 4 or 5 gives
                // 4/3*3+3 = 5/3*3+3 = 6. Other mouse actions leave the position unchanged.
                return kind == MouseCursorActionKind.AfterEdit ? new Column { Value = Value / 3 * 3 + 3 } : this;
            }
            public int CompareTo(IAbstractCursorPosition right) => Value.CompareTo(((Column)right).Value);
        }

        class Carets : IBlockEditorCaretManager
        {
            public void EnsureLocationVisible(IAbstractCursorPosition coord) { }
            public IAbstractCursorPosition ParseCursorPosition(int line, int col) => new Column { Value = col };
            public BlockDocument.Coordinates TranslateCursorPosition(IAbstractCursorPosition pos) => new BlockDocument.Coordinates(0, ((Column)pos).Value);
            public AbstractCursorRange HandleDoubleClick(IAbstractCursorPosition coord) => null;
            public bool CopyToClipboard(BlockDocument doc, AbstractCursorRange range) => false;
            public bool InsertSpacesBetweenCopiedRuns => true;
            public bool TryHandleTextWithActiveSelection(AbstractCursorRange range, string text) => false;
        }

        // Overwrites hex digits of the run and writes the byte once the caret leaves it.
        class HexEdits : IBlockEditorEditManager, IPendingBlockEdit
        {
            /// <summary>
            /// Bytes committed by the edit, keyed by the address of their run.
            /// </summary>
            public Dictionary<ulong, byte> Written = new Dictionary<ulong, byte>();
            BlockDocument.Run _Run;
            char[] _Text;
            public IPendingBlockEdit ActiveEdit { get; private set; }
            /// <summary>
            /// A hex digit on a run starts an edit that copies the run's text. Any other key starts
            /// nothing, and that key is left unhandled.
            /// </summary>
            public void HandleKey(char key, BlockDocument.Run run)
            {
                if (Uri.IsHexDigit(key))
                {
                    _Run = run;
                    _Text = run.Text.ToCharArray();
                    ActiveEdit = this;
                }
            }
            public void CancelEdit() => ActiveEdit = null;
            public string AlignedText => new string(_Text);
            public ulong RunAddress => _Run.Address;
            /// <summary>
            /// Writes the digit at the caret's offset in the run and advances it. When the offset
            /// reaches the end of the run, the text is parsed as a hex byte, stored under the run's
            /// address, and the edit ends.
            /// </summary>
            public void HandleKey(char key, ref int offsetInRun)
            {
                _Text[offsetInRun] = key;
                if (++offsetInRun < _Text.Length)
                    return;
                Written[_Run.Address] = Convert.ToByte(AlignedText, 16);
                ActiveEdit = null;
            }
        }

        /// <summary>
        /// Builds one line with one two-digit run per byte, at addresses from 0x1000 up. Every run
        /// except the last has one column of padding, so items start at columns 0, 3, 6 and so on.
        /// </summary>
        static BlockDocument HexLine(params byte[] bytes)
        {
            var line = new BlockDocument.Line();
            for (int i = 0; i < bytes.Length; i++)
                line.Runs.Add(new BlockDocument.Run { Address = 0x1000 + (ulong)i, Text = bytes[i].ToString("x2"), RightPadding = i < bytes.Length - 1 ? 1 : 0 });
            return new BlockDocument { Lines = { line } };
        }

        [Fact]
        public void TypedDigitsEditTheItemUnderTheCaretAndMoveToTheNextOneOnCommit()
        {
            // Columns: "00" at 0–1, padding at 2, "ff" at 3–4, padding at 5, "10" at 6–7. The
            // caret starts on the first digit of "ff", address 0x1001.
            var doc = HexLine(0x00, 0xff, 0x10);
            var edits = new HexEdits();
            IAbstractCursorPosition caret = new Column { Value = 3 };

            // The first digit replaces 'f' at offset 0, giving "af" in the pending text. The caret
            // moves to 4 and nothing is written yet.
            caret = doc.HandleTypedChar('a', caret, new Carets(), edits);
            Assert.Equal(4, ((Column)caret).Value);
            Assert.Equal("00 af 10", doc.GetLineText(0, edits.ActiveEdit));
            Assert.Empty(edits.Written);

            // The second digit fills offset 1, which completes the run: 0xab is written to 0x1001.
            // The caret takes the after-edit adjustment, 4/3*3+3 = 6.
            caret = doc.HandleTypedChar('b', caret, new Carets(), edits);
            Assert.Equal(0xab, edits.Written[0x1001]);
            Assert.Null(edits.ActiveEdit);
            Assert.Equal(6, ((Column)caret).Value);

            // Padding belongs to no item: nothing is edited there, and keys no edit accepts do nothing.
            Assert.Null(doc.FindRun(new BlockDocument.Coordinates(0, 2), out _, out _));
            // Column 2 is padding, so no run is found and the caret stays at 2. At column 6, 'x'
            // is not a hex digit and starts no edit.
            Assert.Equal(2, ((Column)doc.HandleTypedChar('1', new Column { Value = 2 }, new Carets(), edits)).Value);
            Assert.Equal(6, ((Column)doc.HandleTypedChar('x', caret, new Carets(), edits)).Value);
            Assert.Single(edits.Written);
        }

        [Fact]
        public void SharedCaretExtendsAndCollapsesTheSelectionForEveryEditorUsingIt()
        {
            // One shared manager holds the caret and selection that several editors use;
            // CursorMoved fires for each successful move.
            var shared = new SharedSelectionManager();
            int moves = 0;
            shared.CursorMoved += (s, e) => moves++;
            shared.SetCursor(new Column { Value = 6 }, false);
            Assert.Null(shared.SelectedRange);

            // Moving left from 6 with extend set twice reaches 0. The selection runs from 0 to 6:
            // 3 is inside, and 6, the end, is not.
            shared.MoveCursor(CursorMoveKind.Left, true);
            shared.MoveCursor(CursorMoveKind.Left, true);
            var range = shared.SelectedRange;
            Assert.Equal(new[] { 0, 6 }, new[] { ((Column)range.Start).Value, ((Column)range.End).Value });
            Assert.True(range.Contains(new Column { Value = 3 }));
            Assert.False(range.Contains(new Column { Value = 6 }));

            // Moving back right to 6 collapses the selection, since the caret has returned to its
            // anchor.
            shared.MoveCursor(CursorMoveKind.Right, true);
            shared.MoveCursor(CursorMoveKind.Right, true);
            Assert.False(shared.Selection.Active);
            // Column.Move returns null for Up, so the caret does not move. The count stays at
            // five: one SetCursor plus four horizontal moves.
            shared.MoveCursor(CursorMoveKind.Up, true);
            Assert.Equal(5, moves);
        }
    }

    public class DiagnosticsWindowTests
    {
        /// <summary>
        /// Stands in for the diagnostics window. Adds to the list and the test's reads both take
        /// the list's lock, so they cannot interleave.
        /// </summary>
        class Window : Diag.IDiagnosticsToolControl
        {
            public List<Diag.LogEntry> Entries = new List<Diag.LogEntry>();
            public void AddLogMessage(Diag.LogEntry entry) { lock (Entries) Entries.Add(entry); }
        }

        [Fact]
        public void ReportedExceptionsReachTheDiagnosticsWindowOnlyWhileItLogs()
        {
            var window = new Window();
            var ex = new InvalidOperationException("broken");
            // The window is installed as the logger's static instance for this report only. The
            // finally block clears it so later reports and other tests are not logged here.
            Diag.Logger.Instance = window;
            try
            {
                DiagnosticsLog.ReportException(ex, "Failed to load");
            }
            finally
            {
                Diag.Logger.Instance = null;
            }
            // With no instance set, this report reaches no window.
            DiagnosticsLog.ReportException(new Exception("later"), "Not logged");
            lock (window.Entries)
            {
                Assert.Contains(window.Entries, e => e.Message == "Failed to load" && e.Exception == ex);
                Assert.DoesNotContain(window.Entries, e => e.Message == "Not logged");
            }
        }
    }

    public class GdbConsoleTests
    {
        [Fact]
        public void CommandHistoryBrowsesOlderAndNewerCommandsAndRestartsAfterEachNewOne()
        {
            var history = new ObraVik.Add_In.History();
            // An empty history has nothing older to return.
            Assert.Null(history.GetHistoricCommand(-1));
            // The two "bt" entries are consecutive; the walk back below meets "bt" only once, so
            // the repeat is kept as a single entry.
            foreach (var cmd in new[] { "info threads", "bt", "bt", "p x" })
                history.AddCommand(cmd);
            Assert.Equal("p x", history.PreviousCommand);
            // Walking back gives the newest command first and null past the oldest. Walking
            // forward again returns "bt", then "p x", then null past the newest.
            Assert.Equal(new[] { "p x", "bt", "info threads", null }, Enumerable.Range(0, 4).Select(i => history.GetHistoricCommand(-1)));
            Assert.Equal("bt", history.GetHistoricCommand(1));
            Assert.Equal("p x", history.GetHistoricCommand(1));
            Assert.Null(history.GetHistoricCommand(1));
            // Adding a command restarts browsing, so the next step back returns the command just
            // added.
            history.AddCommand("c");
            Assert.Equal("c", history.GetHistoricCommand(-1));
        }
    }

    // The GDB session window's console (WinForms, hosted by the WPF session window) as the session fills it.
    [Collection("WinForms screens")]
    public class GdbConsoleViewTests
    {
        /// <summary>
        /// Exposes the console's per-line coloured chunks and the editor document's lines, so the
        /// test can see what is drawn.
        /// </summary>
        class Console : GDBConsoleTextBox
        {
            public ColoredChunk[] Chunks(int line) => RetrieveChunks(line);
            public string[] Lines => Enumerable.Range(0, Editor.Document.LineCount).Select(i => Editor.Document[i]).ToArray();
        }

        static Console Fill(Form form)
        {
            var console = new Console { Dock = DockStyle.Fill };
            form.Controls.Add(console);
            form.Show();
            var t = new DateTime(2024, 1, 2, 10, 0, 0);
            // The arguments are kind, direction, raw gdb text, display text, a flag and a
            // timestamp. The two lines flagged true are those the default view leaves out. The
            // command replies come 40 ms and 6 s after their commands.
            console.AppendLine(LogType.Command, LogDirection.Tx, "5-exec-continue", "continue", false, t);
            console.AppendLine(LogType.Running, LogDirection.Rx, "5^running", "Running", false, t.AddMilliseconds(40));
            console.AppendLine(LogType.Command, LogDirection.Tx, "6-stack-list-frames", "-stack-list-frames", true, t.AddSeconds(1));
            console.AppendLine(LogType.Error, LogDirection.Rx, "6^error,msg=\"No stack.\"", "No stack.", true, t.AddSeconds(7));
            console.AppendLine(LogType.TargetOutput, LogDirection.Rx, "@\"hello\\n\"", "hello", false, t.AddSeconds(8));
            // Applies the appended lines to the editor document; Lines and Chunks are read only
            // after this call.
            console.HandleDocumentChanges(true);
            return console;
        }

        [Fact]
        public void ConsoleShowsUserTrafficColouredByKindAndInternalCommandsOnlyInWiderViews()
        {
            using (var form = new Form { Size = new Size(500, 300), BackColor = Color.White })
            using (var console = Fill(form))
            {
                // The default view shows the user command, its reply and the target's output, but
                // not the flagged internal command or its error.
                Assert.Equal(new[] { "continue", "Running", "hello" }, console.Lines);
                Assert.Equal(Brushes.DarkOliveGreen, console.Chunks(0).Single().Brush);
                // A line with no chunks is drawn with the default brush.
                Assert.Null(console.Chunks(1));
                Assert.Equal(Brushes.DarkCyan, console.Chunks(2).Single().Brush);

                // This view adds the flagged error reply, drawn in red.
                console.ViewMode = GDBConsoleViewFilter.UserCommandsAndErrors;
                Assert.Equal(new[] { "continue", "Running", "No stack.", "hello" }, console.Lines);
                Assert.Equal(Brushes.Red, console.Chunks(2).Single().Brush);
                // The raw view shows each entry's raw gdb text instead of its display text. Export
                // returns all five entries whatever the view.
                console.ViewMode = GDBConsoleViewFilter.RawGDBOutput;
                Assert.Equal("6-stack-list-frames", console.Lines[2]);
                Assert.Equal(5, console.ExportContents().Count);

                // The timing bar draws each command's time from its Command to its Running/Done/Error line.
                using (var bitmap = new Bitmap(console.Width, console.Height))
                {
                    console.DrawToBitmap(bitmap, new Rectangle(Point.Empty, console.Size));
                    // Collects every pixel of the leftmost 60 columns, where the timing bar lies.
                    // The two commands, one answered after 40 ms and one erroring after 6 s, must
                    // give DarkGreen and DarkRed but no DarkGoldenrod.
                    var colors = Enumerable.Range(0, 60).SelectMany(x => Enumerable.Range(0, console.Height).Select(y => bitmap.GetPixel(x, y).ToArgb())).ToList();
                    Assert.Contains(Color.DarkGreen.ToArgb(), colors);
                    Assert.Contains(Color.DarkRed.ToArgb(), colors);
                    Assert.DoesNotContain(Color.DarkGoldenrod.ToArgb(), colors);
                }
                form.Close();
            }
        }

        [Fact]
        public void SearchHighlightsMatchesAndCanKeepOnlyTheMatchingCommandsWithTheirReplies()
        {
            using (var form = new Form { Size = new Size(500, 300) })
            using (var console = Fill(form))
            {
                console.ViewMode = GDBConsoleViewFilter.AllCommands;
                console.SetTextToHighlight("stack", true, false);
                Assert.Equal(new TextLocation(2, 1), console.CurrentLocation);
                var chunks = console.Chunks(2);
                // The line splits into chunks at 0 ("-"), 1 (the match "stack") and 6 (the rest);
                // the match chunk gets a yellow text brush and becomes the selection.
                Assert.Equal(new[] { 0, 1, 6 }, chunks.Select(c => c.First));
                Assert.Equal(Brushes.Yellow, chunks[1].TextColorBrush);
                Assert.Equal("stack", console.SelectedText);

                // With the third argument true, only matching lines are kept: the command, its "No
                // stack." reply and the target output line after it.
                console.SetTextToHighlight("No STACK", true, true);
                Assert.Equal(new[] { "-stack-list-frames", "No stack.", "hello" }, console.Lines);
                // A null search removes the filter, and all five lines return.
                console.SetTextToHighlight(null, false, false);
                Assert.Equal(5, console.Lines.Length);
                form.Close();
            }
        }
    }

    // The windows that follow a debug session (watches, live variables, hardware registers) with the machine's gdb
    // on a small program built here, and the Memory Explorer on that program's ELF file.
    [Collection("WinForms screens")]
    public class SessionToolWindowTests : IDisposable
    {
        /// <summary>
        /// counter starts at 0x1234 (4660); main increments it to 4661 and prints it. level is a
        /// short holding −3, and flags starts at 5.
        /// </summary>
        const string Source = @"#include <stdio.h>
unsigned int counter = 0x1234;
unsigned char flags = 5;
short level = -3;
int main(void)
{
    counter++;
    flags |= 2;
    printf(""%u\n"", counter);
    return 0;
}
";
        /// <summary>
        /// A new instance is made for each test, so each test builds into its own folder, removed
        /// by Dispose.
        /// </summary>
        readonly string _Dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ObraVikWindows-" + Guid.NewGuid().ToString("N"));
        readonly string _Program;

        public SessionToolWindowTests()
        {
            System.IO.Directory.CreateDirectory(_Dir);
            System.IO.File.WriteAllText(System.IO.Path.Combine(_Dir, "regs.c"), Source);
            _Program = System.IO.Path.Combine(_Dir, "regs");
            // Debug info and no optimisation keep counter, flags and level as real variables gdb
            // can read and write. A failing build fails the test here.
            using (var gcc = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("gcc", "-g -O0 -o regs regs.c") { WorkingDirectory = _Dir, UseShellExecute = false }))
            {
                gcc.WaitForExit();
                Assert.Equal(0, gcc.ExitCode);
            }
        }

        public void Dispose()
        {
            System.IO.Directory.Delete(_Dir, true);
        }

        // A session stopped at the program's entry; Continue runs it to the line after counter++.
        DebugSession StartSession(System.Threading.AutoResetEvent stopped)
        {
            var session = new DebugSession(new GDBSessionLaunchOptions
            {
                QuickDebugPreset = new QuickDebugPreset { Name = "test", Settings = new ProgramQuickDebugSettings { DebuggedProgram = new ZalmeZa.Commands.CommandLineAction { Command = _Program } } }
            }, null, null, true);
            session.StartGDBSession();
            session.GetController().AddStopHandler((gdb, args) => stopped.Set());
            Assert.True(session.GetController().RootMIContext.CreateLineBreakpoint(System.IO.Path.Combine(_Dir, "regs.c"), 8, true).IsBound());
            session.StartTarget();
            // Each wait has a 30-second limit, so a hung gdb fails the test instead of blocking
            // it.
            Assert.True(stopped.WaitOne(30000));
            return session;
        }

        static void Continue(DebugSession session, System.Threading.AutoResetEvent stopped)
        {
            Assert.True(session.GetController().Resume());
            Assert.True(stopped.WaitOne(30000));
        }

        static Form Show(Control content)
        {
            var form = new Form();
            content.Dock = DockStyle.Fill;
            form.Controls.Add(content);
            form.Show();
            return form;
        }

        [Fact]
        public void ProgramConsoleShowsWhatTheProgramPrintsAndClearsWithItsOwner()
        {
            var stopped = new System.Threading.AutoResetEvent(false);
            using (var session = StartSession(stopped))
            using (var console = new ProgramConsoleControl())
            using (var form = Show(console))
            {
                int cleared = 0;
                // The callback counts how often the console asks its owner to clear.
                console.Attach(session.GetProgramOutput(), () => cleared++, false);
                // The first Continue reaches the breakpoint; the second runs main to its end, so
                // printf has written "4661\n".
                Continue(session, stopped);
                Continue(session, stopped);
                FormsTests.PumpUntil(() => console.GetText() == "4661\n", 20000);
                // Clicking the console's only button clears its text and calls the owner's
                // callback once.
                form.Controls[0].Controls.OfType<Button>().Single().PerformClick();
                Application.DoEvents();
                Assert.Equal(1, cleared);
                Assert.Equal("", console.GetText());
                form.Close();
            }
        }

        [Fact]
        public void VisualWatchEvaluatesItsExpressionsWhenAddedAndAtEachStop()
        {
            var stopped = new System.Threading.AutoResetEvent(false);
            using (var session = StartSession(stopped))
            using (var watch = new VisualWatchControl())
            using (var form = Show(watch))
            {
                watch.AttachSession(session, "Debug");
                watch.AddWatch("counter", null);
                watch.AddWatch("no_such_thing", null);
                // Watches are evaluated as they are added. At the entry stop, counter still holds
                // 0x1234 = 4660, and an unknown name shows "<cannot evaluate>".
                Assert.Equal(new[] { "4660", "<cannot evaluate>" }, watch.Watches.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));
                Continue(session, stopped);
                // At the breakpoint, counter++ has run, so the watch updates to 4661.
                FormsTests.PumpUntil(() => watch.Watches.Items[0].SubItems[1].Text == "4661", 20000);
                form.Close();
            }
        }

        [Fact]
        public void LiveVariablesReadTheirMemoryInTheFormOfTheirType()
        {
            var stopped = new System.Threading.AutoResetEvent(false);
            using (var session = StartSession(stopped))
            using (var live = new LiveVariablesControl())
            using (var form = Show(live))
            {
                live.AttachSession(session, "Debug");
                live.AddNewVariableFromExpression("level");
                // Asks gdb for the address of flags as a decimal number, so the variable can be
                // activated directly at that address.
                ulong flags = ulong.Parse(session.GetController().EvaluateExpression("(unsigned long)&flags", -1, -1, true));
                live.ActivateVariable("flags", "flags", flags, ObraVik.Backend.Subsystems.Debugging.ScalarVariableType.HexInt8);
                // level's two bytes of −3 read as unsigned give 65536 − 3 = 65533. flags, read as
                // an 8-bit hex value, shows "0x05".
                Assert.Equal(new[] { "65533", "0x05" }, live.Variables.Items.Cast<ListViewItem>().Select(i => i.SubItems[3].Text));
                Assert.Equal("flags", live.Variables.SelectedItems.Cast<ListViewItem>().Single().Text);
                // An expression gdb cannot resolve makes the add throw instead of adding a row.
                Assert.Throws<Exception>(() => live.AddNewVariableFromExpression("no_such_variable"));

                // Writes memory through gdb behind the control's back; Refresh rereads it and
                // shows the new value.
                session.GetController().EvaluateExpression("flags = 0x7f", -1, -1, true);
                live.Refresh();
                Assert.Equal("0x7f", live.Variables.Items[1].SubItems[3].Text);
                form.Close();
            }
        }

        [Fact]
        public void RegisterTableShowsPeripheralsRegistersAndFieldsInHexAndMarksChangedValues()
        {
            var stopped = new System.Threading.AutoResetEvent(false);
            // One register set with a 32-bit COUNTER, which has an 8-bit LOW field at bit 0, and
            // an 8-bit FLAGS. Values are read through the given GDB expressions.
            var definition = new BSPEngine.MCUDefinition
            {
                RegisterSets = new[] { new BSPEngine.HardwareRegisterSet { UserFriendlyName = "PERIPH", Registers = new[] {
                    new BSPEngine.HardwareRegister { Name = "COUNTER", SizeInBits = 32, GDBExpression = "counter", Address = "0x1000",
                        SubRegisters = new[] { new BSPEngine.HardwareSubRegister { Name = "LOW", FirstBit = 0, SizeInBits = 8 } } },
                    new BSPEngine.HardwareRegister { Name = "FLAGS", SizeInBits = 8, GDBExpression = "flags", Address = "0x1004" } } } }
            };
            using (var session = StartSession(stopped))
            using (var registers = new EmbeddedRegisterControl())
            using (var form = Show(registers))
            {
                var gdb = session.GetController();
                registers.ShowRegisters(definition, expression => gdb.EvaluateExpression(expression, -1, -1, true));
                var table = registers.Table;
                // At first only the set's row is listed; expanding row 0 shows its registers, and
                // expanding row 1 (COUNTER) adds its field.
                Assert.Equal(new[] { "PERIPH" }, table.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[1].Value));
                table.ToggleRow(0);
                Assert.True(registers.IsRowExpanded(0));
                table.ToggleRow(1);
                Assert.Equal(new[] { "PERIPH", "PERIPH.COUNTER", "PERIPH.COUNTER.LOW", "PERIPH.FLAGS" }, table.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[1].Value));
                // Values are hex, padded to the width in bits: 32 bits give 8 digits (0x00001234);
                // LOW is bits 0–7 of that, 0x34. The set row has no value.
                Assert.Equal(new[] { "", "0x00001234", "0x34", "0x05" }, table.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[2].Value));

                Continue(session, stopped);
                registers.Refresh();
                // At the breakpoint counter is 0x1235, so COUNTER and LOW change and turn red.
                // FLAGS has not yet been changed by the program and keeps its colour.
                Assert.Equal(new[] { "", "0x00001235", "0x35", "0x05" }, table.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[2].Value));
                Assert.Equal(new[] { Color.Red, Color.Red }, new[] { table.Rows[1].Cells[2].Style.ForeColor, table.Rows[2].Cells[2].Style.ForeColor });
                Assert.NotEqual(Color.Red, table.Rows[3].Cells[2].Style.ForeColor);

                // Attaching a session clears the table.
                registers.AttachSession(session);
                Assert.Empty(table.Rows);
                form.Close();
            }
        }

        [Fact]
        public void MemoryExplorerShowsTheMemoriesSectionsAndSymbolsOfTheBuiltProgram()
        {
            var settings = new ObraVikProjectSettings2 { Build = new ObraVik.Backend.Subsystems.Build.BasicCustomBuildSubsystemSettings { AbsoluteTargetPath = _Program } };
            using (var explorer = new MemoryExplorerControl())
            using (var form = Show(explorer))
            {
                // Loads the program's ELF file from the project's target path. Nodes are looked up
                // by slash-separated path, and their children come back as display strings.
                explorer.LoadProject(settings, "Debug");
                Assert.Contains(explorer.LookupNode("FLASH"), n => n.StartsWith(".text ("));
                Assert.DoesNotContain(explorer.LookupNode("RAM"), n => n.StartsWith(".text ("));
                var data = explorer.LookupNode("RAM/.data");
                // Symbol entries show their address and size; counter is an unsigned int, so it is
                // listed with 4 bytes.
                Assert.Contains(data, n => n.StartsWith("counter (0x") && n.EndsWith(", 4 bytes)"));
                Assert.Contains(explorer.LookupNode("RAM/.bss") ?? new string[0], n => n.StartsWith("level ") || n.StartsWith("completed"));
                Assert.StartsWith("RAM: ", explorer.GetMemoryStatistics("RAM"));
                // An unknown memory gives no statistics, and an unknown path gives no children.
                Assert.Null(explorer.GetMemoryStatistics("EEPROM"));
                Assert.Null(explorer.LookupNode("RAM/.nothing"));

                // With the ELF file gone, reopening the window from the menu leaves the tree
                // empty.
                System.IO.File.Delete(_Program);
                explorer.OnShownViaMenuCommand();
                Assert.Empty(explorer.Tree.Nodes);
                form.Close();
            }
        }
    }
}
