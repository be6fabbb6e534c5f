using System.Drawing;
using System.Windows.Forms;

namespace BSPEngine
{
    partial class MCUSelector
    {
        private System.ComponentModel.IContainer components = null;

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
            this.pnlMCUByName = new Panel();
            this.lvMCUs = new ListView();
            this.columnHeader1 = new ColumnHeader();
            this.columnHeader2 = new ColumnHeader();
            this.columnHeader3 = new ColumnHeader();
            this.label2 = new Label();
            this.txtFilter = new TextBox();
            this.label1 = new Label();
            this.pnlByType = new Panel();
            this.txtTreeFilter = new TextBox();
            this.label4 = new Label();
            this.tvMCUs = new TreeView();
            this.label3 = new Label();
            this.tabControl1 = new TabControl();
            this.tabPage1 = new TabPage();
            this.tabPage2 = new TabPage();
            this.pnlMCUByName.SuspendLayout();
            this.pnlByType.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlMCUByName
            // 
            this.pnlMCUByName.Controls.Add(this.lvMCUs);
            this.pnlMCUByName.Controls.Add(this.label2);
            this.pnlMCUByName.Controls.Add(this.txtFilter);
            this.pnlMCUByName.Controls.Add(this.label1);
            this.pnlMCUByName.Dock = DockStyle.Fill;
            this.pnlMCUByName.Location = new Point(3, 3);
            this.pnlMCUByName.Name = "pnlMCUByName";
            this.pnlMCUByName.Size = new Size(744, 306);
            this.pnlMCUByName.TabIndex = 0;
            // 
            // lvMCUs
            // 
            this.lvMCUs.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            this.lvMCUs.Columns.AddRange(new ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3});
            this.lvMCUs.FullRowSelect = true;
            this.lvMCUs.GridLines = true;
            this.lvMCUs.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            this.lvMCUs.HideSelection = false;
            this.lvMCUs.Location = new Point(6, 29);
            this.lvMCUs.MultiSelect = false;
            this.lvMCUs.Name = "lvMCUs";
            this.lvMCUs.Size = new Size(735, 274);
            this.lvMCUs.TabIndex = 3;
            this.lvMCUs.UseCompatibleStateImageBehavior = false;
            this.lvMCUs.View = View.Details;
            this.lvMCUs.VirtualMode = true;
            this.lvMCUs.RetrieveVirtualItem += new RetrieveVirtualItemEventHandler(this.listView1_RetrieveVirtualItem);
            this.lvMCUs.SelectedIndexChanged += new System.EventHandler(this.listView1_SelectedIndexChanged);
            this.lvMCUs.DoubleClick += new System.EventHandler(this.listView1_DoubleClick);
            this.lvMCUs.Resize += new System.EventHandler(this.lvMCUs_Resize);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Device";
            this.columnHeader1.Width = 260;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "RAM size";
            this.columnHeader2.Width = 100;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "ROM size";
            this.columnHeader3.Width = 100;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(3, 7);
            this.label2.Name = "label2";
            this.label2.Size = new Size(99, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Supported devices:";
            // 
            // txtFilter
            // 
            this.txtFilter.AcceptsReturn = true;
            this.txtFilter.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.txtFilter.Location = new Point(611, 3);
            this.txtFilter.Name = "txtFilter";
            this.txtFilter.Size = new Size(130, 20);
            this.txtFilter.TabIndex = 1;
            this.txtFilter.TextChanged += new System.EventHandler(this.txtFilter_TextChanged);
            // 
            // label1
            // 
            this.label1.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.label1.AutoSize = true;
            this.label1.Location = new Point(573, 7);
            this.label1.Name = "label1";
            this.label1.Size = new Size(32, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Filter:";
            // 
            // pnlByType
            // 
            this.pnlByType.Controls.Add(this.txtTreeFilter);
            this.pnlByType.Controls.Add(this.label4);
            this.pnlByType.Controls.Add(this.tvMCUs);
            this.pnlByType.Controls.Add(this.label3);
            this.pnlByType.Dock = DockStyle.Fill;
            this.pnlByType.Location = new Point(3, 3);
            this.pnlByType.Name = "pnlByType";
            this.pnlByType.Size = new Size(744, 306);
            this.pnlByType.TabIndex = 0;
            // 
            // txtTreeFilter
            // 
            this.txtTreeFilter.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.txtTreeFilter.Location = new Point(611, 4);
            this.txtTreeFilter.Name = "txtTreeFilter";
            this.txtTreeFilter.Size = new Size(130, 20);
            this.txtTreeFilter.TabIndex = 5;
            this.txtTreeFilter.TextChanged += new System.EventHandler(this.txtTreeFilter_TextChanged);
            // 
            // label4
            // 
            this.label4.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.label4.AutoSize = true;
            this.label4.Location = new Point(573, 8);
            this.label4.Name = "label4";
            this.label4.Size = new Size(32, 13);
            this.label4.TabIndex = 4;
            this.label4.Text = "Filter:";
            // 
            // tvMCUs
            // 
            this.tvMCUs.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
            | AnchorStyles.Left) 
            | AnchorStyles.Right)));
            this.tvMCUs.HideSelection = false;
            this.tvMCUs.Location = new Point(6, 29);
            this.tvMCUs.Name = "tvMCUs";
            this.tvMCUs.Size = new Size(735, 274);
            this.tvMCUs.TabIndex = 3;
            this.tvMCUs.AfterSelect += new TreeViewEventHandler(this.treeView1_AfterSelect);
            this.tvMCUs.DoubleClick += new System.EventHandler(this.treeView1_DoubleClick);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(3, 7);
            this.label3.Name = "label3";
            this.label3.Size = new Size(99, 13);
            this.label3.TabIndex = 2;
            this.label3.Text = "Supported devices:";
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Dock = DockStyle.Fill;
            this.tabControl1.Location = new Point(0, 0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new Size(758, 338);
            this.tabControl1.TabIndex = 1;
            this.tabControl1.SelectedIndexChanged += new System.EventHandler(this.tabControl1_SelectedIndexChanged);
            // 
            // tabPage1
            // 
            this.tabPage1.BackColor = SystemColors.Control;
            this.tabPage1.Controls.Add(this.pnlMCUByName);
            this.tabPage1.Location = new Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new Padding(3);
            this.tabPage1.Size = new Size(750, 312);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Devices by name";
            // 
            // tabPage2
            // 
            this.tabPage2.BackColor = SystemColors.Control;
            this.tabPage2.Controls.Add(this.pnlByType);
            this.tabPage2.Location = new Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new Padding(3);
            this.tabPage2.Size = new Size(750, 312);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Devices by type";
            // 
            // MCUSelector
            // 
            this.Controls.Add(this.tabControl1);
            this.Name = "MCUSelector";
            this.Size = new Size(758, 338);
            this.pnlMCUByName.ResumeLayout(false);
            this.pnlMCUByName.PerformLayout();
            this.pnlByType.ResumeLayout(false);
            this.pnlByType.PerformLayout();
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage2.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private Panel pnlMCUByName;
        private Label label2;
        private TextBox txtFilter;
        private Label label1;
        private ListView lvMCUs;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;
        private Panel pnlByType;
        private TreeView tvMCUs;
        private Label label3;
        private TextBox txtTreeFilter;
        private Label label4;
        private TabControl tabControl1;
        private TabPage tabPage1;
        private TabPage tabPage2;
    }
}
