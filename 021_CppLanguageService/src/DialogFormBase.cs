using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Base of the refactoring dialogs (create stub, initializer list, clipboard history): a sizable
/// dialog with OK and Cancel in a strip along its bottom edge. The derived form adds its controls
/// above it (anchored, or docked in front of it). Return commits through OnOkClicked, Escape
/// cancels; an override of OnOkClicked that sets DialogResult to None and does not call the base
/// keeps the dialog open.
/// </summary>
public class DialogFormBase : Form
{
	private Panel pnlButtons;
	private Button btnOK;
	private Button btnCancel;

	public DialogFormBase()
	{
		pnlButtons = new Panel();
		btnOK = new Button();
		btnCancel = new Button();
		pnlButtons.SuspendLayout();
		SuspendLayout();
		pnlButtons.Dock = DockStyle.Bottom;
		pnlButtons.Name = "pnlButtons";
		pnlButtons.Size = new Size(531, 40);
		pnlButtons.TabIndex = 900;
		btnOK.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		btnOK.Location = new Point(363, 8);
		btnOK.Name = "btnOK";
		btnOK.Size = new Size(75, 23);
		btnOK.TabIndex = 0;
		btnOK.Text = "OK";
		btnOK.UseVisualStyleBackColor = true;
		btnOK.Click += OnOkButtonClick;
		btnCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		btnCancel.DialogResult = DialogResult.Cancel;
		btnCancel.Location = new Point(444, 8);
		btnCancel.Name = "btnCancel";
		btnCancel.Size = new Size(75, 23);
		btnCancel.TabIndex = 1;
		btnCancel.Text = "Cancel";
		btnCancel.UseVisualStyleBackColor = true;
		AutoScaleMode = AutoScaleMode.Font;
		AutoScaleDimensions = new SizeF(6F, 13F);
		ClientSize = new Size(531, 273);
		pnlButtons.Controls.Add(btnOK);
		pnlButtons.Controls.Add(btnCancel);
		Controls.Add(pnlButtons);
		AcceptButton = btnOK;
		CancelButton = btnCancel;
		StartPosition = FormStartPosition.CenterParent;
		MinimizeBox = false;
		MaximizeBox = false;
		ShowInTaskbar = false;
		ShowIcon = false;
		pnlButtons.ResumeLayout(false);
		ResumeLayout(false);
	}

	private void OnOkButtonClick(object sender, EventArgs e)
	{
		OnOkClicked(sender, e);
	}

	/// <summary>
	/// Accepts the dialog. Overrides validate or apply their input first and return without
	/// calling the base to keep the dialog open.
	/// </summary>
	protected virtual void OnOkClicked(object sender, EventArgs e)
	{
		DialogResult = DialogResult.OK;
		// A modal dialog closes on its DialogResult; a modeless one is closed here.
		if (!Modal)
			Close();
	}

	protected override bool ProcessDialogKey(Keys keyData)
	{
		switch (keyData)
		{
		case Keys.Return:
			OnOkClicked(this, EventArgs.Empty);
			return true;
		case Keys.Escape:
			DialogResult = DialogResult.Cancel;
			if (!Modal)
				Close();
			return true;
		}
		return base.ProcessDialogKey(keyData);
	}
}
