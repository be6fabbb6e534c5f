using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Base of the refactoring dialogs (create stub, initializer list, clipboard history): a sizable
/// dialog with OK and Cancel in its lower right corner. The derived form adds its controls above
/// them. Return commits through OnOkClicked, Escape cancels; an override of OnOkClicked that
/// sets DialogResult to None and does not call the base keeps the dialog open.
/// </summary>
public class DialogFormBase : Form
{
	private Button btnOK;
	private Button btnCancel;

	public DialogFormBase()
	{
		btnOK = new Button();
		btnCancel = new Button();
		SuspendLayout();
		btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		btnOK.Location = new Point(363, 238);
		btnOK.Name = "btnOK";
		btnOK.Size = new Size(75, 23);
		btnOK.TabIndex = 900;
		btnOK.Text = "OK";
		btnOK.UseVisualStyleBackColor = true;
		btnOK.Click += OnOkButtonClick;
		btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		btnCancel.DialogResult = DialogResult.Cancel;
		btnCancel.Location = new Point(444, 238);
		btnCancel.Name = "btnCancel";
		btnCancel.Size = new Size(75, 23);
		btnCancel.TabIndex = 901;
		btnCancel.Text = "Cancel";
		btnCancel.UseVisualStyleBackColor = true;
		AutoScaleMode = AutoScaleMode.Font;
		AutoScaleDimensions = new SizeF(6F, 13F);
		ClientSize = new Size(531, 273);
		Controls.Add(btnOK);
		Controls.Add(btnCancel);
		AcceptButton = btnOK;
		CancelButton = btnCancel;
		StartPosition = FormStartPosition.CenterParent;
		MinimizeBox = false;
		MaximizeBox = false;
		ShowInTaskbar = false;
		ShowIcon = false;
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
