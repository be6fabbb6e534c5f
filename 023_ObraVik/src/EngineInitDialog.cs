/*
 * A borderless splash form with a marquee progress bar that closes itself once its timer has
 * counted down the wait given to the constructor.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

public class EngineInitDialog : Form
{
    int m_nWaitTime;
    private IContainer components;
    private Timer timer1;
    private ProgressBar progressBar1;
    private Label label1;

    public EngineInitDialog(int nWaitTimeMs)
    {
        this.InitializeComponent();
        this.m_nWaitTime = nWaitTimeMs;
    }

    private void OnTimerTick(object sender, EventArgs e)
    {
        // With the timer's default 100 ms interval, 250 ms counts 150, 50, -50, so the fourth tick
        // closes the form.
        if (m_nWaitTime < 0)
            this.Close();

        this.m_nWaitTime -= 100;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.components = new Container();
        this.timer1 = new Timer(this.components);
        this.progressBar1 = new ProgressBar();
        this.label1 = new Label();
        this.SuspendLayout();
        this.timer1.Enabled = true;
        this.timer1.Tick += new EventHandler(this.OnTimerTick);
        this.progressBar1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        this.progressBar1.Location = new Point(15, 25);
        this.progressBar1.Name = "progressBar1";
        this.progressBar1.Size = new Size(257, 23);
        this.progressBar1.Style = ProgressBarStyle.Marquee;
        this.progressBar1.TabIndex = 0;
        this.label1.AutoSize = true;
        this.label1.Location = new Point(12, 9);
        this.label1.Name = "label1";
        this.label1.Size = new Size(140, 13);
        this.label1.TabIndex = 1;
        this.label1.Text = "Debug engine is initializing...";
        this.ClientSize = new Size(284, 58);
        this.Controls.Add(this.label1);
        this.Controls.Add(this.progressBar1);
        this.FormBorderStyle = FormBorderStyle.None;
        this.Name = "EngineInitForm";
        this.Text = "EngineInitForm";
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
