using System;
using System.Windows.Forms;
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
        static void ShowIn(Form form, Control content)
        {
            content.Dock = DockStyle.Fill;
            form.Controls.Add(content);
            form.Show();
            Application.DoEvents();
        }

        [Fact]
        public void LensAndTreeBrowserWindowsHostTheEditorControlsFillingThePane()
        {
            using (var form = new Form())
            using (var lens = new FirstControlToolWindow())
            {
                IToolWindowBase pane = lens;
                Assert.Equal("Preprocessor Lens [Clang]", pane.Text);
                Assert.Equal(ToolWindowIcon.Lens, pane.IconIndex);
                Assert.Null(pane.GetFrameworkElement());
                ShowIn(form, lens);
                Assert.Equal(lens.ClientSize, lens.HostedControl.Size);
                form.Close();
            }
            using (var form = new Form())
            using (var tree = new SecondControlToolWindow())
            {
                Assert.IsType<TreeBrowserControl>(tree.HostedControl);
                Assert.Equal("Tree Browser [Clang]", ((IToolWindowBase)tree).Text);
                Assert.Equal(ToolWindowIcon.Tree, ((IToolWindowBase)tree).IconIndex);
                ShowIn(form, tree);
                Assert.True(tree.HostedControl.Visible);
                form.Close();
            }
        }
    }
}
