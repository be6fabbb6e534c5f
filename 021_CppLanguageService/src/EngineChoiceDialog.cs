/*
 * A modal dialog that asks the user to choose between two IntelliSense engines with a pair of
 * radio buttons, after putting the product name into the {ProductName} placeholders of its child
 * controls. The Continue button closes it with DialogResult.OK but is enabled only once an option
 * is checked, and the caller then reads UseClang.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

public class EngineChoiceDialog : DialogBase {
	private System.ComponentModel.IContainer components;
	private System.Windows.Forms.Button button;
	private System.Windows.Forms.Label label1;
	private System.Windows.Forms.Label label2;
	private System.Windows.Forms.RadioButton rbClang;
	private System.Windows.Forms.RadioButton rbVax;
	private System.Windows.Forms.Label label3;

	public EngineChoiceDialog(string productName) {
		InitializeComponent();
		foreach (Control c in Controls)
			c.Text = c.Text.Replace("{ProductName}", productName);
	}

	protected override void OnShown(EventArgs e) {
		base.OnShown(e);
		// Both options are cleared on each show, so the button starts disabled. The handler is
		// called directly because unchecking a button that is already unchecked raises no
		// CheckedChanged.
		rbClang.Checked = rbVax.Checked = false;
		radioButton_CheckedChanged(this, EventArgs.Empty);
	}

	public bool UseClang {
		get { return rbClang.Checked; }
		set { rbClang.Checked = value; }
	}

	private void radioButton_CheckedChanged(object sender, EventArgs e) {
		this.button.Enabled = rbClang.Checked || rbVax.Checked;
	}

	protected override void Dispose(bool disposing) {
		if (disposing && (components != null)) {
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	#region Windows Form Designer generated code
	private void InitializeComponent() {
		this.button = new System.Windows.Forms.Button();
		this.label1 = new System.Windows.Forms.Label();
		this.label2 = new System.Windows.Forms.Label();
		this.rbClang = new System.Windows.Forms.RadioButton();
		this.rbVax = new System.Windows.Forms.RadioButton();
		this.label3 = new System.Windows.Forms.Label();
		this.SuspendLayout();
		// 
		// button1
		// 
		this.button.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
		this.button.DialogResult = System.Windows.Forms.DialogResult.OK;
		this.button.Location = new System.Drawing.Point(514, 158);
		this.button.Name = "button1";
		this.button.Size = new System.Drawing.Size(75, 23);
		this.button.TabIndex = 0;
		this.button.Text = "Continue";
		this.button.UseVisualStyleBackColor = true;
		// 
		// label1
		// 
		this.label1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
		this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.label1.Location = new System.Drawing.Point(12, 9);
		this.label1.Name = "label1";
		this.label1.Size = new System.Drawing.Size(577, 25);
		this.label1.TabIndex = 2;
		this.label1.Text = "Visual Assist X Detected";
		this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
		// 
		// label2
		// 
		this.label2.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
		this.label2.Location = new System.Drawing.Point(14, 43);
		this.label2.Name = "label2";
		this.label2.Size = new System.Drawing.Size(575, 37);
		this.label2.TabIndex = 3;
		this.label2.Text = "{ProductName} has detected that you are using Visual Assist X. Please select which engine to use for {ProductName} projects:";
		// 
		// rbClang
		// 
		this.rbClang.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
		this.rbClang.AutoSize = true;
		this.rbClang.Location = new System.Drawing.Point(29, 83);
		this.rbClang.Name = "rbClang";
		this.rbClang.Size = new System.Drawing.Size(562, 17);
		this.rbClang.TabIndex = 4;
		this.rbClang.TabStop = true;
		this.rbClang.Text = "Use {ProductName} Clang advanced IntelliSense + refactoring. Visual Assist X will ignore {ProductName} projects.";
		this.rbClang.UseVisualStyleBackColor = true;
		this.rbClang.CheckedChanged += new System.EventHandler(this.radioButton_CheckedChanged);
		// 
		// rbVax
		// 
		this.rbVax.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
		this.rbVax.AutoSize = true;
		this.rbVax.Location = new System.Drawing.Point(29, 106);
		this.rbVax.Name = "rbVax";
		this.rbVax.Size = new System.Drawing.Size(443, 17);
		this.rbVax.TabIndex = 4;
		this.rbVax.TabStop = true;
		this.rbVax.Text = "Use Visual Assist X + native VS engine. GCC-specific code may produce error messages.";
		this.rbVax.UseVisualStyleBackColor = true;
		this.rbVax.CheckedChanged += new System.EventHandler(this.radioButton_CheckedChanged);
		// 
		// label3
		// 
		this.label3.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
		this.label3.Location = new System.Drawing.Point(12, 134);
		this.label3.Name = "label3";
		this.label3.Size = new System.Drawing.Size(575, 19);
		this.label3.TabIndex = 3;
		this.label3.Text = "You can change this setting for each project via {ProductName} Project Properties -> IntelliSense Settings.";
		// 
		// VAXDialog
		// 
		this.AcceptButton = this.button;
		this.ClientSize = new System.Drawing.Size(601, 193);
		this.Controls.Add(this.rbVax);
		this.Controls.Add(this.rbClang);
		this.Controls.Add(this.label3);
		this.Controls.Add(this.label2);
		this.Controls.Add(this.label1);
		this.Controls.Add(this.button);
		this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
		this.Name = "VAXDialog";
		this.Text = "Visual Assist X Detected";
		this.ResumeLayout(false);
		this.PerformLayout();

	}
	#endregion
}
