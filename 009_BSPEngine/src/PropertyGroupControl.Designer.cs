namespace BSPEngine {
    partial class PropertyGroupControl {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PropertyGroupControl));
            this.lblPropertyGroupName = new System.Windows.Forms.Label();
            this.gbProperties = new System.Windows.Forms.GroupBox();
            this.toolTips = new System.Windows.Forms.ToolTip(this.components);
            this.bDelete = new System.Windows.Forms.Button();
            this.imglExpander = new System.Windows.Forms.ImageList(this.components);
            this.lblExpanderIcon = new System.Windows.Forms.Label();
            this.pnlHeader = new System.Windows.Forms.Panel();
            this.pnlHeader.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblPropertyGroupName
            // 
            this.lblPropertyGroupName.AutoSize = true;
            this.lblPropertyGroupName.Cursor = System.Windows.Forms.Cursors.Hand;
            this.lblPropertyGroupName.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblPropertyGroupName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
            this.lblPropertyGroupName.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblPropertyGroupName.ImageKey = "(none)";
            this.lblPropertyGroupName.Location = new System.Drawing.Point(16, 0);
            this.lblPropertyGroupName.Name = "lblPropertyGroupName";
            this.lblPropertyGroupName.Size = new System.Drawing.Size(0, 13);
            this.lblPropertyGroupName.TabIndex = 0;
            this.lblPropertyGroupName.Click += new System.EventHandler(this.lblPropertyGroupName_Click);
            // 
            // gbProperties
            // 
            this.gbProperties.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gbProperties.Location = new System.Drawing.Point(0, 16);
            this.gbProperties.Name = "gbProperties";
            this.gbProperties.Padding = new System.Windows.Forms.Padding(3, 12, 3, 6);
            this.gbProperties.Size = new System.Drawing.Size(300, 184);
            this.gbProperties.TabIndex = 1;
            this.gbProperties.TabStop = false;
            // 
            // bDelete
            // 
            this.bDelete.Dock = System.Windows.Forms.DockStyle.Right;
            this.bDelete.Image = ((System.Drawing.Image)(resources.GetObject("bDelete.Image")));
            this.bDelete.Location = new System.Drawing.Point(281, 0);
            this.bDelete.Name = "bDelete";
            this.bDelete.Size = new System.Drawing.Size(16, 16);
            this.bDelete.TabIndex = 4;
            this.toolTips.SetToolTip(this.bDelete, "Delete group");
            this.bDelete.UseVisualStyleBackColor = true;
            this.bDelete.Visible = false;
            this.bDelete.Click += new System.EventHandler(this.bDelete_Click);
            // 
            // imglExpander
            // 
            this.imglExpander.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imglExpander.ImageStream")));
            this.imglExpander.TransparentColor = System.Drawing.Color.Magenta;
            this.imglExpander.Images.SetKeyName(0, "Expanded.bmp");
            this.imglExpander.Images.SetKeyName(1, "Collapsed.bmp");
            // 
            // lblExpanderIcon
            // 
            this.lblExpanderIcon.Cursor = System.Windows.Forms.Cursors.Hand;
            this.lblExpanderIcon.Dock = System.Windows.Forms.DockStyle.Left;
            this.lblExpanderIcon.ImageIndex = 0;
            this.lblExpanderIcon.ImageList = this.imglExpander;
            this.lblExpanderIcon.Location = new System.Drawing.Point(0, 0);
            this.lblExpanderIcon.MaximumSize = new System.Drawing.Size(16, 16);
            this.lblExpanderIcon.MinimumSize = new System.Drawing.Size(16, 16);
            this.lblExpanderIcon.Name = "lblExpanderIcon";
            this.lblExpanderIcon.Size = new System.Drawing.Size(16, 16);
            this.lblExpanderIcon.TabIndex = 0;
            this.lblExpanderIcon.Click += new System.EventHandler(this.lblPropertyGroupName_Click);
            // 
            // pnlHeader
            // 
            this.pnlHeader.Controls.Add(this.bDelete);
            this.pnlHeader.Controls.Add(this.lblPropertyGroupName);
            this.pnlHeader.Controls.Add(this.lblExpanderIcon);
            this.pnlHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlHeader.Location = new System.Drawing.Point(0, 0);
            this.pnlHeader.Name = "pnlHeader";
            this.pnlHeader.Padding = new System.Windows.Forms.Padding(0, 0, 3, 0);
            this.pnlHeader.Size = new System.Drawing.Size(300, 16);
            this.pnlHeader.TabIndex = 2;
            // 
            // PropertyGroupControl
            // 
            this.Controls.Add(this.gbProperties);
            this.Controls.Add(this.pnlHeader);
            this.Name = "PropertyGroupControl";
            this.Size = new System.Drawing.Size(300, 200);
            this.pnlHeader.ResumeLayout(false);
            this.pnlHeader.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label lblPropertyGroupName;
        private System.Windows.Forms.GroupBox gbProperties;
        private System.Windows.Forms.ToolTip toolTips;
        private System.Windows.Forms.ImageList imglExpander;
        private System.Windows.Forms.Label lblExpanderIcon;
        private System.Windows.Forms.Panel pnlHeader;
        protected System.Windows.Forms.Button bDelete;
    }
}
