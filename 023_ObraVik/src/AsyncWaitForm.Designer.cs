using System.Windows.Forms;


partial class AsyncWaitForm
{
    private System.ComponentModel.IContainer components;

    protected override void Dispose (bool disposing)
    {
        if (disposing && (components != null))
            components.Dispose ();
        base.Dispose (disposing);
    }

    private void InitializeComponent ()
    {
        this.components = new System.ComponentModel.Container ();
        this.timer1 = new System.Windows.Forms.Timer (this.components);
        this.label1 = new System.Windows.Forms.Label ();
        this.SuspendLayout ();
        // timer1
        this.timer1.Enabled = true;
        this.timer1.Interval = 300;
        this.timer1.Tick += new System.EventHandler (this.timer1_Tick);
        // label1
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point (12, 9);
        this.label1.Margin = new System.Windows.Forms.Padding (10);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size (145, 13);
        this.label1.TabIndex = 0;
        this.label1.Text = "Waiting for async operation...";
        // AsyncWaitForm
        this.AutoScaleDimensions = new System.Drawing.SizeF (6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.AutoSize = true;
        this.ClientSize = new System.Drawing.Size (116, 22);
        this.Controls.Add (this.label1);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "AsyncWaitForm";
        this.ShowIcon = false;
        this.ShowInTaskbar = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Waiting for async operation...";
        this.ResumeLayout (false);
        this.PerformLayout ();
    }

    private System.Windows.Forms.Timer timer1;
    private System.Windows.Forms.Label label1;
}
