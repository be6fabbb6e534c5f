/*
 * Startup dialog that shows a few key engine settings and writes them back when OK is pressed. The
 * constructor loads the settings into the controls, and button1_Click copies them back, records
 * whether the dialog should show again, saves and closes. Combo indexes map directly onto setting
 * values, so the item order must match them. The engine checkbox is not loaded or saved here;
 * callers use EngineEnabled for it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;

class WelcomeDialog : DialogBase
{
    CppEngine2 svc;
    System.ComponentModel.IContainer components = null;
    private Button button1;
    private Label label1;
    private PictureBox pictureBox1;
    private Label label2;
    private Label label3;
    private LinkLabel linkLabel1;
    private CheckBox cbAutoShow;
    private CheckBox cbAutoCompleteBrackets;
    private GroupBox groupBox1;
    private CheckBox cbEnableEngine;
    private ComboBox cbFindRefs;
    private ComboBox cbGoToDef;
    private Label label6;
    private ComboBox cbCompletionMode;
    private Label label5;
    private Label label4;

    public WelcomeDialog(CppEngine2 svc)
    {
        InitializeComponent();
        this.svc = svc;
        this.cbAutoCompleteBrackets.Checked = svc.Settings.TypingAssist.InsertMatchingBrackets;
        // Index 1 is the always-while-typing mode and index 0 the Ctrl-Space or trigger-character
        // mode.
        cbCompletionMode.SelectedIndex = svc.Settings.CodeCompletion.SuggestNamesWhileTyping ? 1 : 0;
        // The enum value is used directly as the item index, matching the order of the three scope
        // items.
        cbGoToDef.SelectedIndex = (int)svc.Settings.Indexing.Search.FindDefinitionScope;
        cbFindRefs.SelectedIndex = (int)svc.Settings.Indexing.Search.FindReferencesScope;
    }

    public bool EngineEnabled
    {
        get { return cbEnableEngine.Checked; }
        set { cbEnableEngine.Checked = value; }
    }

    private void button1_Click(object sender, EventArgs e)
    {
        svc.Settings.TypingAssist.InsertMatchingBrackets = cbAutoCompleteBrackets.Checked;
        svc.Settings.CodeCompletion.SuggestNamesWhileTyping = cbCompletionMode.SelectedIndex == 1;
        svc.Settings.Indexing.Search.FindDefinitionScope = (CppLanguageService.CppLanguageServiceSettings.ProjectSearchMode)cbGoToDef.SelectedIndex;
        svc.Settings.Indexing.Search.FindReferencesScope = (CppLanguageService.CppLanguageServiceSettings.ProjectSearchMode)cbFindRefs.SelectedIndex;
        // cbAutoShow is not loaded from the service, so it starts checked as set in
        // InitializeComponent.
        svc.WelcomeMessageEnabled = cbAutoShow.Checked;
        svc.Settings.Save();
        Close();
    }

    private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        // Opens the news page through the shell, normally in the default browser.
        Process.Start("http://ide-tools.example/news/engine/");
    }

    #region Windows Form Designer generated code
    /// <summary>
    /// Disposes the component container only when disposing, then lets the base form release its
    /// own resources.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }
    private void InitializeComponent()
    {
        ComponentResourceManager resources = new ComponentResourceManager(typeof(WelcomeDialog));
        this.button1 = new System.Windows.Forms.Button();
        this.label1 = new System.Windows.Forms.Label();
        this.label2 = new System.Windows.Forms.Label();
        this.pictureBox1 = new System.Windows.Forms.PictureBox();
        this.label3 = new System.Windows.Forms.Label();
        this.linkLabel1 = new System.Windows.Forms.LinkLabel();
        this.cbAutoShow = new System.Windows.Forms.CheckBox();
        this.cbAutoCompleteBrackets = new System.Windows.Forms.CheckBox();
        this.groupBox1 = new System.Windows.Forms.GroupBox();
        this.cbFindRefs = new System.Windows.Forms.ComboBox();
        this.cbGoToDef = new System.Windows.Forms.ComboBox();
        this.label6 = new System.Windows.Forms.Label();
        this.cbCompletionMode = new System.Windows.Forms.ComboBox();
        this.label5 = new System.Windows.Forms.Label();
        this.label4 = new System.Windows.Forms.Label();
        this.cbEnableEngine = new System.Windows.Forms.CheckBox();
        ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
        this.groupBox1.SuspendLayout();
        this.SuspendLayout();
        // 
        // button1
        // 
        this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
        this.button1.Location = new System.Drawing.Point(485, 322);
        this.button1.Name = "button1";
        this.button1.Size = new System.Drawing.Size(75, 23);
        this.button1.TabIndex = 0;
        this.button1.Text = "OK";
        this.button1.UseVisualStyleBackColor = true;
        this.button1.Click += new System.EventHandler(this.button1_Click);
        // 
        // label1
        // 
        this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.label1.Location = new System.Drawing.Point(12, 9);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(548, 25);
        this.label1.TabIndex = 1;
        this.label1.Text = "Clang IntelliSense";
        this.label1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
        // 
        // label2
        // 
        this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.label2.Location = new System.Drawing.Point(123, 43);
        this.label2.Name = "label2";
        this.label2.Size = new System.Drawing.Size(437, 36);
        this.label2.TabIndex = 3;
        this.label2.Text = "This version of ObraVik comes with a new Clang-based IntelliSense engine that p" +
    "rovides greater accuracy and supports refactoring and advanced code navigation.";
        // 
        // pictureBox1
        // 
        this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
        this.pictureBox1.Location = new System.Drawing.Point(12, 43);
        this.pictureBox1.Name = "pictureBox1";
        this.pictureBox1.Size = new System.Drawing.Size(96, 96);
        this.pictureBox1.TabIndex = 2;
        this.pictureBox1.TabStop = false;
        // 
        // label3
        // 
        this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.label3.Location = new System.Drawing.Point(123, 86);
        this.label3.Name = "label3";
        this.label3.Size = new System.Drawing.Size(437, 35);
        this.label3.TabIndex = 3;
        this.label3.Text = "You can customize various engine settings or disable the new engine via\r\nTools->Op" +
    "tions->Text Editor->C/C++ (ObraVik)";
        // 
        // linkLabel1
        // 
        this.linkLabel1.AutoSize = true;
        this.linkLabel1.Location = new System.Drawing.Point(123, 130);
        this.linkLabel1.Name = "linkLabel1";
        this.linkLabel1.Size = new System.Drawing.Size(284, 13);
        this.linkLabel1.TabIndex = 5;
        this.linkLabel1.TabStop = true;
        this.linkLabel1.Text = "Read more about the new Clang-based IntelliSense engine";
        this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
        // 
        // cbAutoShow
        // 
        this.cbAutoShow.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
        this.cbAutoShow.AutoSize = true;
        this.cbAutoShow.Checked = true;
        this.cbAutoShow.CheckState = System.Windows.Forms.CheckState.Checked;
        this.cbAutoShow.Location = new System.Drawing.Point(18, 326);
        this.cbAutoShow.Name = "cbAutoShow";
        this.cbAutoShow.Size = new System.Drawing.Size(224, 17);
        this.cbAutoShow.TabIndex = 6;
        this.cbAutoShow.Text = "Show this dialog when Visual Studio starts";
        this.cbAutoShow.UseVisualStyleBackColor = true;
        // 
        // cbAutoCompleteBrackets
        // 
        this.cbAutoCompleteBrackets.AutoSize = true;
        this.cbAutoCompleteBrackets.Location = new System.Drawing.Point(16, 48);
        this.cbAutoCompleteBrackets.Name = "cbAutoCompleteBrackets";
        this.cbAutoCompleteBrackets.Size = new System.Drawing.Size(274, 17);
        this.cbAutoCompleteBrackets.TabIndex = 2;
        this.cbAutoCompleteBrackets.Text = "Auto-complete brackets (e.g. add \')\' when \'(\' is typed)";
        this.cbAutoCompleteBrackets.UseVisualStyleBackColor = true;
        // 
        // groupBox1
        // 
        this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.groupBox1.Controls.Add(this.cbFindRefs);
        this.groupBox1.Controls.Add(this.cbGoToDef);
        this.groupBox1.Controls.Add(this.label6);
        this.groupBox1.Controls.Add(this.cbCompletionMode);
        this.groupBox1.Controls.Add(this.label5);
        this.groupBox1.Controls.Add(this.label4);
        this.groupBox1.Controls.Add(this.cbEnableEngine);
        this.groupBox1.Controls.Add(this.cbAutoCompleteBrackets);
        this.groupBox1.Location = new System.Drawing.Point(12, 150);
        this.groupBox1.Name = "groupBox1";
        this.groupBox1.Size = new System.Drawing.Size(548, 166);
        this.groupBox1.TabIndex = 4;
        this.groupBox1.TabStop = false;
        this.groupBox1.Text = "Critical settings";
        // 
        // cbFindRefs
        // 
        this.cbFindRefs.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbFindRefs.FormattingEnabled = true;
        this.cbFindRefs.Items.AddRange(new object[] {
            "Current project only",
            "Current project and referenced projects",
            "Entire solution"});
        this.cbFindRefs.Location = new System.Drawing.Point(169, 125);
        this.cbFindRefs.Name = "cbFindRefs";
        this.cbFindRefs.Size = new System.Drawing.Size(373, 21);
        this.cbFindRefs.TabIndex = 5;
        // 
        // cbGoToDef
        // 
        this.cbGoToDef.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbGoToDef.FormattingEnabled = true;
        this.cbGoToDef.Items.AddRange(new object[] {
            "Current project only",
            "Current project and referenced projects",
            "Entire solution"});
        this.cbGoToDef.Location = new System.Drawing.Point(169, 98);
        this.cbGoToDef.Name = "cbGoToDef";
        this.cbGoToDef.Size = new System.Drawing.Size(373, 21);
        this.cbGoToDef.TabIndex = 4;
        // 
        // label6
        // 
        this.label6.AutoSize = true;
        this.label6.Location = new System.Drawing.Point(13, 128);
        this.label6.Name = "label6";
        this.label6.Size = new System.Drawing.Size(144, 13);
        this.label6.TabIndex = 3;
        this.label6.Text = "Scope of \"Find References\":";
        // 
        // cbCompletionMode
        // 
        this.cbCompletionMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbCompletionMode.FormattingEnabled = true;
        this.cbCompletionMode.Items.AddRange(new object[] {
            "When Ctrl-Space is pressed or \'.\' or \'->\' is typed",
            "Always when typing in code"});
        this.cbCompletionMode.Location = new System.Drawing.Point(169, 73);
        this.cbCompletionMode.Name = "cbCompletionMode";
        this.cbCompletionMode.Size = new System.Drawing.Size(373, 21);
        this.cbCompletionMode.TabIndex = 3;
        // 
        // label5
        // 
        this.label5.AutoSize = true;
        this.label5.Location = new System.Drawing.Point(13, 101);
        this.label5.Name = "label5";
        this.label5.Size = new System.Drawing.Size(139, 13);
        this.label5.TabIndex = 3;
        this.label5.Text = "Scope of \"Go to Definition\":";
        // 
        // label4
        // 
        this.label4.AutoSize = true;
        this.label4.Location = new System.Drawing.Point(13, 76);
        this.label4.Name = "label4";
        this.label4.Size = new System.Drawing.Size(151, 13);
        this.label4.TabIndex = 3;
        this.label4.Text = "Show code completion popup:";
        // 
        // cbEnableEngine
        // 
        this.cbEnableEngine.AutoSize = true;
        this.cbEnableEngine.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.cbEnableEngine.Location = new System.Drawing.Point(16, 25);
        this.cbEnableEngine.Name = "cbEnableEngine";
        this.cbEnableEngine.Size = new System.Drawing.Size(321, 17);
        this.cbEnableEngine.TabIndex = 1;
        this.cbEnableEngine.Text = "Enable the engine by default for ObraVik projects";
        this.cbEnableEngine.UseVisualStyleBackColor = true;
        // 
        // WelcomeDialog
        // 
        this.AcceptButton = this.button1;
        this.ClientSize = new System.Drawing.Size(572, 357);
        this.Controls.Add(this.cbAutoShow);
        this.Controls.Add(this.linkLabel1);
        this.Controls.Add(this.groupBox1);
        this.Controls.Add(this.label3);
        this.Controls.Add(this.label2);
        this.Controls.Add(this.pictureBox1);
        this.Controls.Add(this.label1);
        this.Controls.Add(this.button1);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
        this.Name = "WelcomeDialog";
        this.Text = "Clang IntelliSense";
        ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
        this.groupBox1.ResumeLayout(false);
        this.groupBox1.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
    #endregion
}
