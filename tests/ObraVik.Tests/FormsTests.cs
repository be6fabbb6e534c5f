using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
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
        static void PumpUntil(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(done());
        }

        static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        [Fact]
        public void EngineChoiceDialogNamesTheProductAndContinuesOnlyWithAChoice()
        {
            using (var dialog = new EngineChoiceDialog("ObraVik"))
            {
                dialog.UseClang = true;
                bool shown = false;
                dialog.Shown += (s, e) => shown = true;
                dialog.Show();
                PumpUntil(() => shown);
                var cont = Find<Button>(dialog, "button1");
                Assert.Contains("ObraVik has detected", Find<Label>(dialog, "label2").Text);
                Assert.False(dialog.UseClang);
                Assert.False(cont.Enabled);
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
                var few = list.ComputeSize(new Size(100, 13), 3, 10, null);
                var many = list.ComputeSize(new Size(100, 13), 20, 10, null);
                // Rows are the taller of text (13) and icon (16) plus 4: 20 px.
                Assert.Equal(60, few.Height);
                Assert.Equal(200, many.Height);
                Assert.True(many.Width > few.Width);
                int changes = 0;
                list.SelectionChanged += (s, e) => changes++;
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
            var images = new System.Resources.ResourceManager(set, typeof(EngineChoiceDialog).Assembly);
            Assert.IsType(type, images.GetObject(name));
        }

        class TestDialog : DialogFormBase
        {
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
                    DialogResult = DialogResult.None;
                    return;
                }
                base.OnOkClicked(sender, e);
            }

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
            using (var dialog = new TestDialog { Valid = valid })
            {
                dialog.Show();
                Assert.True(dialog.Key(key));
                Assert.Equal(result, dialog.DialogResult);
                Assert.Equal(accepts, dialog.Accepts);
                Assert.Equal(result == DialogResult.None, dialog.Visible);
            }
        }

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
            using (var form = new Form { ClientSize = new Size(300, 60) })
            using (var log = new ColouredLog { Dock = DockStyle.Fill, Font = new Font("Courier New", 10f) })
            {
                form.Controls.Add(log);
                form.Show();
                for (int i = 0; i < 20; i++)
                    log.Add("line " + i);
                Application.DoEvents();
                Assert.Equal(string.Join("", Enumerable.Range(0, 20).Select(i => "line " + i + Environment.NewLine)), log.Text);
                Assert.Same(Brushes.Blue, log.Markers(1)[0].ForeColor);
                // New lines scroll the log to its end.
                Assert.True(-log.AutoScrollPosition.Y > 0);
                log.ClearAll();
                Assert.Equal("", log.Text);
                form.Close();
            }
        }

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

        class Category : TreeModel.ITreeAction
        {
            public string Format;
            public Image Icon { get { return null; } }
            public string Label { get { return Format; } }
            public string FormatText(TreeModel.ITreeNode node) { return string.Format(Format, node.Name); }
        }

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
                view.SetLoadingStatusHandler((show, text, fraction) => progress.Add(show));
                var strip = new ToolStrip();
                view.SetExtraButtonHandler((show, b) => { buttons = b; strip.Items.AddRange(b); });
                form.Controls.Add(view);
                form.Controls.Add(strip);
                form.Show();
                var tree = (TreeView)view.Controls[0];
                view.NavigateTo(new TreeBrowserView.TreeBrowserNode(provider));
                PumpUntil(() => tree.Nodes.Count == 1 && tree.Nodes[0].Text == "main");
                Assert.Equal(new[] { true, false }, new[] { progress.First(), progress.Last() });
                Assert.Equal(2, buttons.Length);

                tree.Nodes[0].Expand();
                Assert.Equal(new[] { "[calls to main]", "[calls from main]" }, tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
                var callees = tree.Nodes[0].Nodes[1];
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
            slow.Load = () => { slow.Cancelled.WaitOne(10000); throw new OperationCanceledException("search cancelled"); };
            Exception reported = null;
            using (var form = new Form())
            using (var view = new TreeBrowserView { Dock = DockStyle.Fill })
            {
                view.SetExceptionReportHandler((Exception ex, ref bool handled) => { reported = ex; handled = true; });
                form.Controls.Add(view);
                form.Show();
                var tree = (TreeView)view.Controls[0];
                view.NavigateTo(new TreeBrowserView.TreeBrowserNode(new Provider { Root = slow }));
                Assert.Equal("Loading...", tree.Nodes[0].Text);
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
            var end = buffer.Replace(new TextBufferBase.TextPosition(startChar, startLine), new TextBufferBase.TextPosition(endChar, endLine), insert);
            Assert.Equal(result, buffer.Text);
            Assert.Equal(new TextBufferBase.TextPosition(newEndChar, newEndLine), end);
            Assert.Equal(result.Length, Enumerable.Range(0, buffer.GetLineCount()).Sum(buffer.GetLineLength));
        }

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
                Assert.Equal("int x;1\r\nint y;", editor.TextBuffer.GetConvertedText(new TextBufferBase.TextPosition(0, 0), new TextBufferBase.TextPosition(9, 1)));
            }
        }
    }
}
