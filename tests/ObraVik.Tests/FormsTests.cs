/*
 * Drives WinForms screens and their bases on a real message loop: dialogs, the suggestion list,
 * the log box, the tree browser, the text buffer, the code and preview editors, and panels built
 * on a partly set-up CppEngine2. PumpUntil spins Application.DoEvents until a condition holds, so
 * work posted to the UI thread can land. Modal starts a timer, then calls code that opens a modal
 * dialog, so the test acts on the form from inside the dialog's own loop and rethrows any failure
 * once it returns. NewEngine builds a CppEngine2 without its constructor for the welcome, console,
 * picker and lens tests. Small subclasses expose protected members for the tests to call.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Moq;
using Xunit;

namespace ObraVik.Tests
{
    // WinForms is driven from one thread in the program; libgdiplus (pango) crashes when two test
    // threads measure text at once, so the tests that make controls run alone, not in parallel.
    [CollectionDefinition("WinForms screens", DisableParallelization = true)]
    public class WinFormsScreens
    {
    }

    // The WinForms screens of the C/C++ editor and the bases they derive from; run under Xvfb.
    [Collection("WinForms screens")]
    public class FormsTests
    {
        /// <summary>
        /// Pumps messages every 10 ms until done holds or the timeout passes. The last check of
        /// done decides the final assert, so a timeout fails the test.
        /// </summary>
        internal static void PumpUntil(Func<bool> done, int timeoutMilliseconds = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < timeoutMilliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(done());
        }

        /// <summary>
        /// Controls.Find searches the whole subtree, and Single fails the test if the name is
        /// missing or used twice.
        /// </summary>
        static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        [Fact]
        public void EngineChoiceDialogNamesTheProductAndContinuesOnlyWithAChoice()
        {
            using (var dialog = new EngineChoiceDialog("ObraVik"))
            {
                // UseClang is set beforehand to show that showing the dialog clears it.
                dialog.UseClang = true;
                bool shown = false;
                dialog.Shown += (s, e) => shown = true;
                dialog.Show();
                PumpUntil(() => shown);
                var cont = Find<Button>(dialog, "button1");
                Assert.Contains("ObraVik has detected", Find<Label>(dialog, "label2").Text);
                Assert.False(dialog.UseClang);
                Assert.False(cont.Enabled);
                // Picking rbVax enables the continue button yet leaves UseClang false.
                Find<RadioButton>(dialog, "rbVax").Checked = true;
                Assert.True(cont.Enabled);
                Assert.False(dialog.UseClang);
                dialog.Close();
            }
        }

        [Fact]
        public void SuggestionListSizesToItsVisibleRowsAndClampsTheSelection()
        {
            using (var list = new SuggestionListControl())
            {
                // Both calls pass a 100 by 13 text size and a cap of 10 visible rows. 3 rows give
                // 60 px, and 20 rows are cut to 10, which gives 200.
                var few = list.ComputeSize(new Size(100, 13), 3, 10, null);
                var many = list.ComputeSize(new Size(100, 13), 20, 10, null);
                // Rows are the taller of text (13) and icon (16) plus 4: 20 px.
                Assert.Equal(60, few.Height);
                Assert.Equal(200, many.Height);
                Assert.True(many.Width > few.Width);
                int changes = 0;
                list.SelectionChanged += (s, e) => changes++;
                // Index 25 lies past the end of the 20 rows and is clamped to the last, 19,
                // raising SelectionChanged once.
                list.SelectItem(25);
                Assert.Equal(19, list.SelectedIndex);
                Assert.Equal(1, changes);
            }
        }

        // The screens read their images from the program's resources (pre-serialized; read back
        // through System.Resources.Extensions).
        [Theory]
        [InlineData("CppLanguageService.Properties.Resources", "led_red", typeof(Bitmap))]
        [InlineData("WelcomeDialog", "pictureBox1.Image", typeof(Bitmap))]
        [InlineData("CreateStubForm", "$this.Icon", typeof(Icon))]
        public void ScreenImagesLoadFromTheProgram(string set, string name, Type type)
        {
            // ResourceManager looks up the named set in the assembly that holds the screens, and
            // GetObject returns the stored object with its type.
            var images = new System.Resources.ResourceManager(set, typeof(EngineChoiceDialog).Assembly);
            Assert.IsType(type, images.GetObject(name));
        }

        class TestDialog : DialogFormBase
        {
            /// <summary>
            /// Valid decides whether OK is allowed. Accepts counts every OK, refused ones included.
            /// </summary>
            public bool Valid = true;
            public int Accepts;

            public TestDialog()
            {
                Controls.Add(new TextBox { Name = "input" });
            }

            protected override void OnOkClicked(object sender, EventArgs e)
            {
                Accepts++;
                if (!Valid)
                {
                    // Setting DialogResult to None and skipping the base keeps the form open.
                    DialogResult = DialogResult.None;
                    return;
                }
                base.OnOkClicked(sender, e);
            }

            /// <summary>
            /// Exposes ProcessDialogKey, so a key can be sent without real input.
            /// </summary>
            public bool Key(Keys key)
            {
                return ProcessDialogKey(key);
            }
        }

        [Theory]
        [InlineData(Keys.Return, true, DialogResult.OK, 1)]
        [InlineData(Keys.Return, false, DialogResult.None, 1)]
        [InlineData(Keys.Escape, true, DialogResult.Cancel, 0)]
        public void DialogFormBaseAcceptsOnReturnUnlessTheFormRefusesAndCancelsOnEscape(Keys key, bool valid, DialogResult result, int accepts)
        {
            // Return goes through OnOkClicked, so a refused form counts one accept and stays
            // visible. Escape cancels without calling it.
            using (var dialog = new TestDialog { Valid = valid })
            {
                dialog.Show();
                Assert.True(dialog.Key(key));
                Assert.Equal(result, dialog.DialogResult);
                Assert.Equal(accepts, dialog.Accepts);
                Assert.Equal(result == DialogResult.None, dialog.Visible);
            }
        }

        /// <summary>
        /// Exposes the protected item list and line markers. GetItemStyles colours even rows red
        /// and odd rows blue, each marker spanning the whole line.
        /// </summary>
        class ColouredLog : LogControlBase
        {
            public void Add(string line)
            {
                GetItemList().Add(line);
            }

            public void ClearAll()
            {
                GetItemList().Clear();
            }

            protected override TextMarker[] GetItemStyles(int rowIndex)
            {
                return new[] { new TextMarker { ForeColor = rowIndex % 2 == 0 ? Brushes.Red : Brushes.Blue, Start = 0, End = int.MaxValue } };
            }

            public TextMarker[] Markers(int line)
            {
                return GetLineMarkers(line);
            }
        }

        [Fact]
        public void LogBoxKeepsItsLinesAndColoursRowsThroughGetItemStyles()
        {
            // Twenty lines overflow the 60 px client area, so the log has to scroll.
            using (var form = new Form { ClientSize = new Size(300, 60) })
            using (var log = new ColouredLog { Dock = DockStyle.Fill, Font = new Font("Courier New", 10f) })
            {
                form.Controls.Add(log);
                form.Show();
                for (int i = 0; i < 20; i++)
                    log.Add("line " + i);
                // DoEvents lets the added lines lay out before Text and the scroll position are
                // read.
                Application.DoEvents();
                // Text joins the lines with a line break after each one, the last included.
                Assert.Equal(string.Join("", Enumerable.Range(0, 20).Select(i => "line " + i + Environment.NewLine)), log.Text);
                // Row 1 is odd, so its marker is blue.
                Assert.Same(Brushes.Blue, log.Markers(1)[0].ForeColor);
                // New lines scroll the log to its end.
                Assert.True(-log.AutoScrollPosition.Y > 0);
                log.ClearAll();
                Assert.Equal("", log.Text);
                form.Close();
            }
        }

        /// <summary>
        /// Tree node whose children come from the Children delegate for each direction. By default
        /// the delegate gives a null loader, and Activate only counts calls.
        /// </summary>
        class Node : TreeModel.ITreeNode
        {
            public string Name { get; set; }
            public Func<int, TreeModel.IChildLoader> Children = d => null;
            public int Activated;
            public TreeModel.IChildLoader GetChildNodes(int direction) { return Children(direction); }
            public int ImageIndex { get { return 0; } }
            public ContextMenuStrip ContextMenu { get { return null; } }
            public void Activate() { Activated++; }
        }

        /// <summary>
        /// GetChildren runs Load, which may block. Cancel sets Cancelled so that a blocked Load can
        /// stop waiting.
        /// </summary>
        class Loader : TreeModel.IChildLoader
        {
            public Func<TreeModel.ITreeNode[]> Load;
            public readonly ManualResetEvent Cancelled = new ManualResetEvent(false);
            public TreeModel.ITreeNode[] GetChildren(bool force) { return Load(); }
            public string Label { get { return "Loading..."; } }
            public double Progress { get { return 0.5; } }
            public bool IsPartial { get { return false; } }
            public void Cancel() { Cancelled.Set(); }
        }

        /// <summary>
        /// Category whose label is its format string and whose group text puts the node's name into
        /// it.
        /// </summary>
        class Category : TreeModel.ITreeAction
        {
            public string Format;
            public Image Icon { get { return null; } }
            public string Label { get { return Format; } }
            public string FormatText(TreeModel.ITreeNode node) { return string.Format(Format, node.Name); }
        }

        /// <summary>
        /// Hands out the given root loader and categories, with no images.
        /// </summary>
        class Provider : TreeModel.ITreeProvider
        {
            public TreeModel.ITreeAction[] Categories { get; set; }
            public TreeModel.IChildLoader Root;
            public TreeModel.IChildLoader GetRootNode() { return Root; }
            public ImageList ImageList { get { return null; } }
        }

        [Fact]
        public void TreeBrowserLoadsChildrenPerCategoryOffTheUiThread()
        {
            var callee = new Node { Name = "callee" };
            var main = new Node { Name = "main" };
            // Only direction 1 yields a child, and the asserts below find callee under the second
            // category, "[calls from main]".
            main.Children = d => new Loader { Load = () => d == 1 ? new TreeModel.ITreeNode[] { callee } : new TreeModel.ITreeNode[0] };
            var provider = new Provider
            {
                Root = new Loader { Load = () => new TreeModel.ITreeNode[] { main } },
                Categories = new TreeModel.ITreeAction[] { new Category { Format = "[calls to {0}]" }, new Category { Format = "[calls from {0}]" } },
            };
            var progress = new System.Collections.Generic.List<bool>();
            ToolStripButton[] buttons = null;
            using (var form = new Form())
            using (var view = new TreeBrowserView { Dock = DockStyle.Fill })
            {
                // The handlers record each loading show flag and take the category buttons, adding
                // them to the test's toolbar.
                view.SetLoadingStatusHandler((show, text, fraction) => progress.Add(show));
                var strip = new ToolStrip();
                view.SetExtraButtonHandler((show, b) => { buttons = b; strip.Items.AddRange(b); });
                form.Controls.Add(view);
                form.Controls.Add(strip);
                form.Show();
                var tree = (TreeView)view.Controls[0];
                view.NavigateTo(new TreeBrowserView.TreeBrowserNode(provider));
                // The root loads off the UI thread, so messages are pumped until main appears. The
                // loading indicator was shown first and hidden last.
                PumpUntil(() => tree.Nodes.Count == 1 && tree.Nodes[0].Text == "main");
                Assert.Equal(new[] { true, false }, new[] { progress.First(), progress.Last() });
                Assert.Equal(2, buttons.Length);

                // Expanding at once adds one group node per category, each titled through
                // FormatText.
                tree.Nodes[0].Expand();
                Assert.Equal(new[] { "[calls to main]", "[calls from main]" }, tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
                var callees = tree.Nodes[0].Nodes[1];
                // The group's children load in the background, as the root's did.
                callees.Expand();
                PumpUntil(() => callees.Nodes.Count == 1 && callees.Nodes[0].Text == "callee");
                Assert.Equal(callee, ((TreeBrowserView.TreeBrowserNode)callees.Nodes[0]).ModelNode);

                // Hiding a category drops its group from the expanded nodes.
                buttons[0].PerformClick();
                Assert.Equal(new[] { "[calls from main]" }, tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));

                // Showing another tree replaces the category buttons on the toolbar.
                view.NavigateTo(new TreeBrowserView.TreeBrowserNode(provider));
                Assert.Equal(2, strip.Items.Count);
                form.Close();
            }
        }

        [Fact]
        public void TreeBrowserCancelsALoadAndReportsAFailedOne()
        {
            var slow = new Loader();
            // Load blocks until Cancel is called or 10 s pass, then throws
            // OperationCanceledException.
            slow.Load = () => { slow.Cancelled.WaitOne(10000); throw new OperationCanceledException("search cancelled"); };
            Exception reported = null;
            using (var form = new Form())
            using (var view = new TreeBrowserView { Dock = DockStyle.Fill })
            {
                // The handler keeps the exception and sets handled.
                view.SetExceptionReportHandler((Exception ex, ref bool handled) => { reported = ex; handled = true; });
                form.Controls.Add(view);
                form.Show();
                var tree = (TreeView)view.Controls[0];
                view.NavigateTo(new TreeBrowserView.TreeBrowserNode(new Provider { Root = slow }));
                // While loading, the root node shows the loader's Label.
                Assert.Equal("Loading...", tree.Nodes[0].Text);
                // CancelLoadingRequested reaches Loader.Cancel, which releases Load so it throws.
                // The failure is reported and shown as "Error:" followed by its message.
                view.CancelLoadingRequested();
                PumpUntil(() => reported != null);
                Assert.Equal("Error: search cancelled", tree.Nodes[0].Text);
                form.Close();
            }
        }

        [Theory]
        [InlineData("ab\ncd", 1, 0, 1, 1, "X\nY", "aX\nYd", 1, 1)]
        [InlineData("ab\ncd", 2, 0, 0, 0, "\n", "ab\n\ncd", 0, 1)]
        [InlineData("ab\ncd\nef", 1, 0, 1, 2, "", "af", 1, 0)]
        public void TextBufferReplacesBetweenPositionsAndReturnsTheNewEnd(string text, int startChar, int startLine, int endChar, int endLine, string insert, string result, int newEndChar, int newEndLine)
        {
            var buffer = new TextBufferBase { Text = text };
            // TextPosition takes the char first, then the line. In the first row, (1,0) to (1,1)
            // spans "b\nc", which "X\nY" replaces, giving "aX\nYd" with the new end after Y at
            // (1,1).
            var end = buffer.Replace(new TextBufferBase.TextPosition(startChar, startLine), new TextBufferBase.TextPosition(endChar, endLine), insert);
            Assert.Equal(result, buffer.Text);
            Assert.Equal(new TextBufferBase.TextPosition(newEndChar, newEndLine), end);
            // Line lengths count their line breaks: "aX\nYd" has lines of 3 and 2 characters,
            // which sum to its length of 5.
            Assert.Equal(result.Length, Enumerable.Range(0, buffer.GetLineCount()).Sum(buffer.GetLineLength));
        }

        /// <summary>
        /// Type and Press feed key events to the editor without real input.
        /// </summary>
        class LockedEditor : CodeEditor
        {
            public void Type(char ch)
            {
                OnKeyPress(new KeyPressEventArgs(ch));
            }

            public void Press(Keys key)
            {
                OnKeyDown(new KeyEventArgs(key));
            }

            // Text after the first line is locked, as the code preview locks all but its region.
            protected override void OnSelectionChanging(TextBufferBase.TextPosition ptStart, TextBufferBase.TextPosition ptEnd, bool dragging, TextPointerArgs mode)
            {
                SetReadOnly(ptEnd.Line > 0);
            }
        }

        [Fact]
        public void CodeEditorTypesAtTheCaretOnlyWhereTheTextIsNotLocked()
        {
            using (var editor = new LockedEditor { Text = "int x;\nint y;" })
            {
                editor.Press(Keys.End);
                editor.Type('1');
                editor.Press(Keys.Down);
                editor.Type('2');
                Assert.Equal("int x;1\nint y;", editor.Text);
                // GetConvertedText returns the range with \r\n line breaks, though the buffer
                // holds \n.
                Assert.Equal("int x;1\r\nint y;", editor.TextBuffer.GetConvertedText(new TextBufferBase.TextPosition(0, 0), new TextBufferBase.TextPosition(9, 1)));
            }
        }
        [Fact]
        public void CodePreviewShowsTheStubInItsRegionAndKeepsTheRestOfTheFile()
        {
            // As CreateStubForm: the file's text, then the stub previewed at the insertion line.
            var stub = new SourceText(new[] { new SourceText.i(1, new[] { "-void ", "+Resize", "-(int count);" }), new SourceText.i(1, new[] { "-int size;" }) });
            using (var editor = new CodePreviewEditor())
            {
                editor.SetText("class A\n{\n};\n");
                editor.LoadPreview(stub, 2);
                Assert.Equal(new[] { "\tvoid Resize(int count);", "\tint size;" }, editor.GetPreviewLines());
                Assert.Equal("class A\n{\n\tvoid Resize(int count);\n\tint size;\n};\n", editor.Text);
                // Previewing again replaces the earlier stub.
                editor.LoadPreview(new SourceText(new[] { new SourceText.i(1, new[] { "-int size;" }) }), 2);
                Assert.Equal("class A\n{\n\tint size;\n};\n", editor.Text);
            }
        }

        /// <summary>
        /// CppEngine2 with the settings it starts with, its host a mock editor. Its constructor is not
        /// run: it asks Visual Studio's ServiceProvider for the solution, which needs WPF (not on Mono).
        /// </summary>
        internal static CppEngine2 NewEngine(bool enabled = true)
        {
            // No constructor runs, so every field the tests need is set here by hand.
            var engine = (CppEngine2)FormatterServices.GetUninitializedObject(typeof(CppEngine2));
            typeof(CppEngine2).GetField("Settings").SetValue(engine, new CppLanguageService.CppLanguageServiceSettings());
            var host = new Mock<ColorizerSink>();
            // The mocked host is given an image list, and its other members keep Moq's defaults.
            host.Setup(h => h.GetImageList()).Returns(new ImageList());
            engine.SetSource(host.Object);
            var state = new Mock<CppEngine2.IObservableValue<bool>>();
            // SetupProperty makes Value a stored property that starts at enabled, so a value code
            // writes to it can be read back.
            state.SetupProperty(v => v.Value, enabled);
            typeof(CppEngine2).GetField("enabledState", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(engine, state.Object);
            return engine;
        }

        static T Field<T>(object owner, string name)
        {
            // Reads a private instance field by name.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// Runs show (which opens a modal dialog), and act on the first shown form of type T from the
        /// dialog's message loop; a failure in act closes the form and is thrown here.
        /// </summary>
        static void Modal<T>(Action show, Action<T> act) where T : Form
        {
            Exception failure = null;
            // A WinForms timer ticks on the UI thread, so it fires from inside the modal loop that
            // show starts.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form == null)
                    return;
                // The timer is disposed on the first tick that finds a visible T, so act runs only
                // once.
                timer.Dispose();
                try
                {
                    act(form);
                }
                catch (Exception ex)
                {
                    // Closing the form lets the modal call in show return, and the failure is
                    // rethrown after it.
                    failure = ex;
                    form.Close();
                }
            };
            timer.Start();
            show();
            if (failure != null)
                throw failure;
        }

        [Fact]
        public void WelcomeDialogShowsTheEngineSettingsAndStoresTheChoiceOnOk()
        {
            var engine = NewEngine();
            engine.Settings.Indexing.Search.FindReferencesScope = CppLanguageService.CppLanguageServiceSettings.ProjectSearchMode.EntireSolution;
            // ShowWelcomeMessage set to 1 lets the welcome dialog show. After OK it is expected to
            // be back at 0.
            var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Dravidor\ObraVik\Settings\CppEngine");
            key.SetValue("ShowWelcomeMessage", 1);
            key.SetValue("ShowVAXWarning", 0);
            string shownScope = null;
            bool enabled = true;
            Modal<WelcomeDialog>(() => engine.ShowStartupDialogs(ref enabled, "ObraVik"), dialog =>
            {
                shownScope = Find<ComboBox>(dialog, "cbFindRefs").Text;
                // Unchecking cbEnableEngine is expected to turn enabled false through the ref
                // argument once button1 is clicked.
                Find<CheckBox>(dialog, "cbEnableEngine").Checked = false;
                Find<ComboBox>(dialog, "cbCompletionMode").SelectedIndex = 1;
                Find<CheckBox>(dialog, "cbAutoShow").Checked = false;
                Find<Button>(dialog, "button1").PerformClick();
            });
            Assert.Equal("Entire solution", shownScope);
            Assert.False(enabled);
            // SuggestNamesWhileTyping is expected to stay true despite the changes made to
            // cbCompletionMode and cbAutoShow.
            Assert.True(engine.Settings.CodeCompletion.SuggestNamesWhileTyping);
            Assert.Equal(0, key.GetValue("ShowWelcomeMessage"));
        }

        [Fact]
        public void ClipboardRingListsTheNewestEntryFirstAndHandsBackTheFilteredOne()
        {
            // The entries are given oldest first, and the list is expected to show them newest
            // first.
            var entries = new List<ClipboardHistory.ClipboardEntry>
            {
                new ClipboardHistory.ClipboardEntry { Text = "int a;", CopiedAt = DateTime.Now.AddMinutes(-5) },
                new ClipboardHistory.ClipboardEntry { Text = "if (a)\n  return b;\n", CopiedAt = DateTime.Now.AddMinutes(-2) },
                new ClipboardHistory.ClipboardEntry { Text = "x = a + 1;", CopiedAt = DateTime.Now },
            };
            string[] listed = null, filtered = null;
            using (var form = new ClipboardRingForm(entries))
            {
                Modal<ClipboardRingForm>(() => Assert.Equal(DialogResult.OK, form.ShowDialog()), f =>
                {
                    var list = Find<ListView>(f, "listView1");
                    // VirtualListSize gives the row count of the virtual list, and each row shows
                    // the text and its age.
                    listed = Enumerable.Range(0, list.VirtualListSize).Select(i => list.Items[i].Text + " | " + list.Items[i].SubItems[1].Text).ToArray();
                    // Filtering ignores case. A match shows the matching line first, trimmed.
                    Find<TextBox>(f, "txtFilter").Text = "RETURN";
                    filtered = Enumerable.Range(0, list.VirtualListSize).Select(i => list.Items[i].Text).ToArray();
                    Find<Button>(f, "btnOK").PerformClick();
                });
                // OK while filtered hands back the entry itself, the same object.
                Assert.Same(entries[1], form.SelectedEntry);
            }
            // A multi-line entry shows its first line and the count of other lines. The trailing
            // line break starts no extra line, which gives "if (a) +1 line".
            Assert.Equal(new[] { "x = a + 1; | 0 seconds ago", "if (a) +1 line | 2 minutes ago", "int a; | 5 minutes ago" }, listed);
            Assert.Equal(new[] { "return b; +1 line" }, filtered);
        }

        [Fact]
        public void DiagnosticsConsoleShowsTheLogBacklogAndNewEntriesFromAnyThread()
        {
            // This entry is written before the console exists, so it has to come from the backlog,
            // and each line of the text becomes its own log line.
            DiagnosticsConsole.WriteEntries(Logger.EntryType.Error, Logger.Component.Unknown, "backlog one\r\nbacklog two", DateTime.Now, null, null);
            using (var form = new Form())
            using (var console = new DiagnosticsConsole(NewEngine(false)) { Dock = DockStyle.Fill })
            {
                form.Controls.Add(console);
                form.Show();
                var log = Find<CppEngineLogBox>(console, "cppEngineLogBox1");
                Assert.Contains(" backlog one" + Environment.NewLine, log.Text);
                Assert.Contains(" backlog two" + Environment.NewLine, log.Text);
                // NewEngine(false) starts with the enabled state off, which selects this entry in
                // the combo.
                Assert.Equal("Visual C++ IntelliSense", Field<ToolStripComboBox>(console, "cbEnabled").Text);

                // An entry written from another thread shows only once the UI thread handles it,
                // hence PumpUntil. The 12 ms duration is shown as "[12 msec]".
                new Thread(() => DiagnosticsConsole.WriteEntries(Logger.EntryType.Info, Logger.Component.External, "from a worker", DateTime.Now, TimeSpan.FromMilliseconds(12), null)).Start();
                PumpUntil(() => log.Text.Contains(" from a worker [12 msec]"));

                // The clear button empties the log box.
                Field<ToolStripButton>(console, "tsbtnClear").PerformClick();
                Assert.Equal("", log.Text);
                form.Close();
            }
        }

        /// <summary>
        /// BuildResult posts progress, then waits up to 1000 ms on cancelEvent. Cancelled records
        /// whether the cancel arrived in time.
        /// </summary>
        class TestSearch : ReferenceSearch
        {
            public bool Cancelled;

            public TestSearch() : base(null)
            {
            }

            protected override ReferenceSet BuildResult()
            {
                // The progress is set while holding syncLock.
                lock (syncLock)
                    result.searchState = new GlobalSymbolSearch.SearchProgress { Message = "Scanning main.cpp", Fraction = 0.5 };
                Cancelled = cancelEvent.WaitOne(1000);
                return new ReferenceSet();
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SearchStatusShowsProgressUntilTheSearchEndsOrIsCancelled(bool cancel)
        {
            var search = new TestSearch();
            // The search is started before the dialog opens.
            search.Start(false);
            string status = null;
            Modal<SearchStatusDialog>(() => SearchStatusDialog.ShowSearch(search, "Foo::bar"), dialog =>
            {
                // The label first reads "Searching..." and changes once the posted progress is
                // picked up.
                PumpUntil(() => Find<Label>(dialog, "lblStatus").Text != "Searching...");
                status = dialog.Text + ": " + Find<Label>(dialog, "lblStatus").Text;
                // Without a cancel, the dialog closes by itself when the search ends, which lets
                // the modal ShowSearch return.
                if (cancel)
                    Find<Button>(dialog, "btnCancel").PerformClick();
            });
            Assert.Equal("Searching for references to Foo::bar: Scanning main.cpp", status);
            // Both paths end with found set on the result.
            Assert.True(search.Wait(5000).found);
            Assert.Equal(cancel, search.Cancelled);
        }

        [Theory]
        [InlineData(true, 1)]
        [InlineData(false, -1)]
        public void SymbolPickerHandsBackTheChosenSymbolOrNoneOnCancel(bool ok, int picked)
        {
            // No constructor runs; only the configuration field is set, to a test engine.
            var manager = (SourceFileManager)FormatterServices.GetUninitializedObject(typeof(SourceFileManager));
            typeof(SourceFileManager).GetField("_ManagerConfiguration", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(manager, NewEngine());
            var symbols = new[] { "void f(int)", "void f(char)" }.Select(d => new SourceFileManager.SymbolEntry { Info = new MethodSignature { Declaration = d, Kind = SymbolKind.Function } }).ToArray();
            string[] shown = null;
            // -2 is neither a pick nor the cancel value -1, so it shows whether ShowSymbolPicker
            // returned.
            int index = -2;
            Modal<SymbolPickerForm>(() => index = SymbolPickerForm.ShowSymbolPicker(symbols, manager), form =>
            {
                var list = Find<ListView>(form, "lvSymbols");
                shown = list.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
                list.Items[1].Selected = true;
                // Row 1 is selected before the button is clicked, so OK returns 1 and Cancel
                // returns -1.
                Find<Button>(form, ok ? "btnOK" : "btnCancel").PerformClick();
            });
            Assert.Equal(picked, index);
            Assert.Equal(new[] { "void f(int)", "void f(char)" }, shown);
        }

        [Fact]
        public void TreeBrowserControlShowsLoadingProgressInPlaceOfTheScopeAndCancelsTheLoad()
        {
            var slow = new Loader();
            slow.Load = () => { slow.Cancelled.WaitOne(10000); throw new OperationCanceledException("search cancelled"); };
            using (var form = new Form())
            using (var control = new TreeBrowserControl { Dock = DockStyle.Fill })
            {
                form.Controls.Add(control);
                form.Show();
                control.NavigateTo(new TreeBrowserView.TreeBrowserNode(new Provider { Root = slow }));
                var progress = Field<ToolStripLabel>(control, "tslblProgress");
                var scope = Field<ToolStripComboBox>(control, "cbSearchScope");
                // While loading, the progress label takes the place of the scope combo.
                Assert.Equal(new[] { true, false }, new[] { progress.Available, scope.Available });
                Assert.Equal("Loading...", progress.Text);
                // The cancel button calls Cancel synchronously, so the event is already set when
                // the click returns.
                Field<ToolStripButton>(control, "tsbtnCancel").PerformClick();
                Assert.True(slow.Cancelled.WaitOne(0));
                // After the failed load, the scope combo comes back and the progress label goes.
                PumpUntil(() => scope.Available && !progress.Available);
                form.Close();
            }
        }

        [Fact]
        public void PreprocessorLensShowsThePreprocessedTextWithItsKeywordsColoured()
        {
            var tokenizer = new SourceTokens(null);
            var tokens = tokenizer.f(tokenizer.j("int x = 1; // one\nreturn \"s\";", null, 0, int.MaxValue), true, false).ToArray();
            var colors = new GalleRio.CppEngine.CodeVisualSettings { NormalText = Color.Black, Keyword = Color.Blue, String = Color.DarkRed, TextEditorBackground = Color.White };
            // Factory is a static hook; it is set here and reset to null at the end.
            PreprocessorLensControl.Factory = () => new PreprocessorLensControl();
            using (var form = new Form())
            using (var lens = PreprocessorLensControl.Factory())
            {
                form.Controls.Add(lens);
                form.Show();
                lens.SetSource(tokens, colors, NewEngine());
                var text = (RichTextBox)lens.Controls[0];
                // The lens text does not contain the line comment "// one".
                Assert.Equal("int x = 1;\nreturn \"s\";", text.Text);
                text.Select(text.Text.IndexOf("return"), 6);
                // return is a keyword, so its colour is the blue given as Keyword.
                Assert.Equal(Color.Blue.ToArgb(), text.SelectionColor.ToArgb());
                form.Close();
            }
            PreprocessorLensControl.Factory = null;
        }
    }
}
