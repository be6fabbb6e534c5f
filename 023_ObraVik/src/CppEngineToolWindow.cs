/*
 * Shows a CppEngine diagnostic console in a tool window once the language service is available,
 * with a clickable placeholder label until then. Creation is tried at construction, on each
 * activation and on each label click. Once the console exists, later tries return false without
 * replacing it.
 */
using Microsoft.VisualStudio.Shell;
using Dravidor.LanguageServices.Interfaces;
using GalleRio.GUI;
using System;
using System.Drawing;
using System.Windows.Forms;

public class CppEngineToolWindow : IRefreshable
{
    Control content;

    public CppEngineToolWindow ()
    {
        q ((ToolWindowIcon)8);

        // With no service yet, the label fills the window so the user can retry by clicking.
        if (!TryCreateConsole ())
        {
            content = new Label ()
            {
                Text = "Click here to activate CppEngine diagnostic console",
                TextAlign = ContentAlignment.MiddleCenter,
            };

            content.Click += OnLabelClick;

            content.Parent = this;
            content.Dock = DockStyle.Fill;
            content.Visible = true;

            this.Text = "CppEngine";
        }
    }

    public override void OnToolWindowActivating ()
    {
        base.OnToolWindowActivating ();
        TryCreateConsole ();
    }

    private bool TryCreateConsole ()
    {
        CppEngine2 service = ObraVikAddIn.GetLanguageService();
        // The type check keeps an existing console, so it is built at most once.
        if (service != null && content is not DiagnosticsConsole)
        {
            // Only the placeholder label can be here; it is disposed before the console takes its
            // place.
            if (content != null)
            {
                content.Dispose ();
                content = null;
            }

            content = new DiagnosticsConsole (service);

            content.Parent = this;
            content.Dock = DockStyle.Fill;
            content.Visible = true;

            this.Text = content.Text;
            return true;
        }

        return false;
    }

    void OnLabelClick (object sender, EventArgs e) => this.TryCreateConsole ();

    protected override void Dispose (bool disposing)
    {
        base.Dispose (disposing);
        if (disposing)
            content.Dispose ();
    }
}
