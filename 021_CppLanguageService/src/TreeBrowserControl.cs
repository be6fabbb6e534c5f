/*
 * A tool window control that hosts a TreeBrowserView below a toolbar. The view reports progress,
 * extra toolbar buttons and backend exceptions through the handlers registered in
 * InitializeComponent. BindSession connects it to a SourceFileManager: it registers the view's
 * window handle, loads the search scope combo from the settings, and takes the text colour and
 * image list. Choosing a scope in the combo writes the setting back and saves it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;


public class TreeBrowserControl : UserControl {
	public delegate TreeBrowserControl ControlFactory();
	public static ControlFactory Factory;

	ImageList readyImageList;
	SourceFileManager currentOptions;

	/// <summary>
	/// Set while BindSession fills the combo, so that loading the current value does not save it
	/// back or show the warning.
	/// </summary>
	private bool projectValueChangedDisabled = false;
	/// <summary>
	/// Makes the scope-change warning appear only once per control instance.
	/// </summary>
	private bool warnedAboutScopeChanges;

	private System.ComponentModel.IContainer components;
	private TreeBrowserView dynamicTreeBrowser;
	private System.Windows.Forms.ToolStrip toolStrip1;
	private System.Windows.Forms.ToolStripLabel tslblProgress;
	private System.Windows.Forms.ToolStripProgressBar toolStripProgressBar1;
	private System.Windows.Forms.ToolStripButton tsbtnCancel;
	private System.Windows.Forms.ToolStripLabel toolStripLabel1;
	private System.Windows.Forms.ToolStripComboBox cbSearchScope;

	public TreeBrowserControl() {
		InitializeComponent();
		Text = "Tree Browser [Clang]";
		CompletionWindowBase.EnableVisualStylesOnToolStrip(toolStrip1, true);
	}

	internal void BindSession(SourceFileManager parameters) {
		currentOptions = parameters;
		parameters.IsViewHandle(dynamicTreeBrowser.GetWindowHandle());

		try {
			projectValueChangedDisabled = true;
			// Combo index 3, "Current file", stands for local-only mode. Indices 0 to 2 are cast
			// to and from ProjectSearchMode, so the combo items must stay in that enum's order.
			if (parameters.Backend.Settings.Indexing.Search.TreeBrowserLocalOnlyMode)
				cbSearchScope.SelectedIndex = 3;
			else
				cbSearchScope.SelectedIndex = (int)parameters.Backend.Settings.Indexing.Search.FindReferencesScope;
		} finally {
			projectValueChangedDisabled = false;
		}

		// If the colours cannot be read, the view keeps its current foreground colour.
		try {
			var syntaxColors = parameters.GetProjectSettings();
			dynamicTreeBrowser.ForeColor = syntaxColors.ToolWindowText;
		} catch {
		}

		readyImageList = parameters.Images;
	}

	internal void NavigateTo(TreeBrowserView.TreeBrowserNode node) {
		dynamicTreeBrowser.NavigateTo(node);
	}

	/// <summary>
	/// Marks the exception as handled so the view does not deal with it itself, and passes it on to
	/// CppEngine2.ReportException.
	/// </summary>
	void ReportBrowserBackendException(Exception exceptorion, ref bool handled) {
		handled = true;
		CppEngine2.ReportException(exceptorion, true);
	}

	/// <summary>
	/// While loading, the progress label, bar and cancel button replace the scope controls. A
	/// fraction outside 0..1 switches the bar to marquee; otherwise, for example, 0.25 gives 250 of
	/// the maximum 1000. Focus returns to the tree once loading ends.
	/// </summary>
	void UpdateLoadingStatus(bool show, string text, double completedFraction) {
		tslblProgress.Visible = tsbtnCancel.Visible = toolStripProgressBar1.Visible = show;
		toolStripLabel1.Visible = cbSearchScope.Visible = !show;
		tslblProgress.Text = text;
		if (completedFraction < 0 || completedFraction > 1 ) 
			toolStripProgressBar1.Style = ProgressBarStyle.Marquee;
		else {
			toolStripProgressBar1.Style = ProgressBarStyle.Continuous;
			toolStripProgressBar1.Value = (int)(completedFraction * toolStripProgressBar1.Maximum);
		}


		if (!show)
			this.dynamicTreeBrowser.Focus();
	}

	/// <summary>
	/// Passing false hides the whole toolbar. Any given buttons are inserted at the front, ahead of
	/// the scope label.
	/// </summary>
	void AddExtraButtons(bool show, ToolStripButton[] buttons) {
		toolStrip1.Visible = show;

		if (buttons != null)
			for (int i = 0; i < buttons.Length; i++)
				toolStrip1.Items.Insert(i, buttons[i]);
	}
	private void tsbtnCancel_Click(object sender, EventArgs e) {
		dynamicTreeBrowser.CancelLoadingRequested();
	}

	private void cbSearchScope_SelectedIndexChanged(object sender, EventArgs e) {
		if (!projectValueChangedDisabled && currentOptions != null) {
			if (cbSearchScope.SelectedIndex == 3)
				currentOptions.Backend.Settings.Indexing.Search.TreeBrowserLocalOnlyMode = true;
			else {
				currentOptions.Backend.Settings.Indexing.Search.TreeBrowserLocalOnlyMode = false;
				currentOptions.Backend.Settings.Indexing.Search.FindReferencesScope = (CppLanguageService.CppLanguageServiceSettings.ProjectSearchMode)cbSearchScope.SelectedIndex;
			}

			if (!warnedAboutScopeChanges) {
				warnedAboutScopeChanges = true;
				MessageBox.Show("The new scope will take effect for new searches only", "Clang IntelliSense", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}

			// The settings are saved on every change, not only on close.
			currentOptions.Backend.Settings.Save();
		}
	}

	protected override void Dispose(bool disposing) {
		if (disposing && (components != null)) {
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	#region Component Designer generated code
	private void InitializeComponent() {
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TreeBrowserControl));
		this.toolStrip1 = new System.Windows.Forms.ToolStrip();
		this.toolStripLabel1 = new System.Windows.Forms.ToolStripLabel();
		this.cbSearchScope = new System.Windows.Forms.ToolStripComboBox();
		this.tslblProgress = new System.Windows.Forms.ToolStripLabel();
		this.toolStripProgressBar1 = new System.Windows.Forms.ToolStripProgressBar();
		this.tsbtnCancel = new System.Windows.Forms.ToolStripButton();
		this.dynamicTreeBrowser = new TreeBrowserView();
		this.toolStrip1.SuspendLayout();
		this.SuspendLayout();
		// 
		// toolStrip1
		// 
		this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.toolStripLabel1,
        this.cbSearchScope,
        this.toolStripProgressBar1,
        this.tsbtnCancel,
        this.tslblProgress});
		this.toolStrip1.Location = new System.Drawing.Point(0, 0);
		this.toolStrip1.Name = "toolStrip1";
		this.toolStrip1.Size = new System.Drawing.Size(517, 25);
		this.toolStrip1.TabIndex = 4;
		this.toolStrip1.Text = "toolStrip1";
		// 
		// toolStripLabel1
		// 
		this.toolStripLabel1.Name = "toolStripLabel1";
		this.toolStripLabel1.Size = new System.Drawing.Size(42, 22);
		this.toolStripLabel1.Text = "Scope:";
		// 
		// cbSearchScope
		// 
		this.cbSearchScope.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		this.cbSearchScope.Items.AddRange(new object[] {
        "Current project",
        "Project + dependencies",
        "Entire solution",
        "Current file"});
		this.cbSearchScope.Name = "cbSearchScope";
		this.cbSearchScope.Size = new System.Drawing.Size(121, 25);
		this.cbSearchScope.SelectedIndexChanged += new System.EventHandler(this.cbSearchScope_SelectedIndexChanged);
		// 
		// tslblProgress
		// 
		this.tslblProgress.Name = "tslblProgress";
		this.tslblProgress.Size = new System.Drawing.Size(59, 22);
		this.tslblProgress.Text = "Loading...";
		this.tslblProgress.Visible = false;
		// 
		// toolStripProgressBar1
		// 
		this.toolStripProgressBar1.Maximum = 1000;
		this.toolStripProgressBar1.Name = "toolStripProgressBar1";
		this.toolStripProgressBar1.Size = new System.Drawing.Size(100, 22);
		this.toolStripProgressBar1.Visible = false;
		// 
		// tsbtnCancel
		// 
		this.tsbtnCancel.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
		this.tsbtnCancel.Image = ((System.Drawing.Image)(resources.GetObject("tsbtnCancel.Image")));
		this.tsbtnCancel.ImageTransparentColor = System.Drawing.Color.Magenta;
		this.tsbtnCancel.Name = "tsbtnCancel";
		this.tsbtnCancel.Size = new System.Drawing.Size(23, 22);
		this.tsbtnCancel.Text = "Cancel";
		this.tsbtnCancel.Visible = false;
		this.tsbtnCancel.Click += new System.EventHandler(this.tsbtnCancel_Click);
		// 
		// dynamicTreeBrowser1
		// 
		this.dynamicTreeBrowser.Dock = System.Windows.Forms.DockStyle.Fill;
		this.dynamicTreeBrowser.Location = new System.Drawing.Point(0, 25);
		this.dynamicTreeBrowser.Name = "dynamicTreeBrowser1";
		this.dynamicTreeBrowser.Size = new System.Drawing.Size(517, 326);
		this.dynamicTreeBrowser.TabIndex = 0;
		this.dynamicTreeBrowser.SetExtraButtonHandler(new TreeBrowserView.ToolbarChangedHandler(this.AddExtraButtons));
		this.dynamicTreeBrowser.SetExceptionReportHandler(new TreeBrowserView.ExceptionHandler(this.ReportBrowserBackendException));
		this.dynamicTreeBrowser.SetLoadingStatusHandler(new TreeBrowserView.ProgressHandler(this.UpdateLoadingStatus));
		// 
		// TreeBrowserControl
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.Controls.Add(this.dynamicTreeBrowser);
		this.Controls.Add(this.toolStrip1);
		this.Name = "TreeBrowserControl";
		this.Size = new System.Drawing.Size(517, 351);
		this.toolStrip1.ResumeLayout(false);
		this.toolStrip1.PerformLayout();
		this.ResumeLayout(false);
		this.PerformLayout();

	}
	#endregion
	
}
