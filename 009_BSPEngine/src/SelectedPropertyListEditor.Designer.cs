namespace BSPEngine
{
	partial class SelectedPropertyListEditor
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

		#region Component Designer generated code

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.splitContainer1 = new System.Windows.Forms.SplitContainer();
			this.lblSelectedProps = new System.Windows.Forms.Label();
			this.pleSelected = new BSPEngine.PropertyListEditor();
			this.lblAllProps = new System.Windows.Forms.Label();
			this.dpleAvailable = new BSPEngine.DummyPropertyListEditor();
			this.txtSearch = new BSPEngine.InstantSearchBox();
			this.toolTips = new System.Windows.Forms.ToolTip(this.components);
			this.splitContainer1.Panel1.SuspendLayout();
			this.splitContainer1.Panel2.SuspendLayout();
			this.splitContainer1.SuspendLayout();
			this.SuspendLayout();
			// 
			// splitContainer1
			// 
			this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer1.Location = new System.Drawing.Point(0, 0);
			this.splitContainer1.Name = "splitContainer1";
			this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
			// 
			// splitContainer1.Panel1
			// 
			this.splitContainer1.Panel1.Controls.Add(this.lblSelectedProps);
			this.splitContainer1.Panel1.Controls.Add(this.pleSelected);
			this.splitContainer1.Panel1.Padding = new System.Windows.Forms.Padding(3);
			// 
			// splitContainer1.Panel2
			// 
			this.splitContainer1.Panel2.Controls.Add(this.lblAllProps);
			this.splitContainer1.Panel2.Controls.Add(this.dpleAvailable);
			this.splitContainer1.Panel2.Controls.Add(this.txtSearch);
			this.splitContainer1.Panel2.Padding = new System.Windows.Forms.Padding(3);
			this.splitContainer1.Size = new System.Drawing.Size(350, 350);
			this.splitContainer1.SplitterDistance = 175;
			this.splitContainer1.TabIndex = 0;
			// 
			// lblSelectedProps
			// 
			this.lblSelectedProps.AutoSize = true;
			this.lblSelectedProps.Location = new System.Drawing.Point(6, 6);
			this.lblSelectedProps.Name = "lblSelectedProps";
			this.lblSelectedProps.Size = new System.Drawing.Size(67, 13);
			this.lblSelectedProps.TabIndex = 1;
			this.lblSelectedProps.Text = "Selected list:";
			// 
			// pleSelected
			// 
			this.pleSelected.AllowDeleting = true;
			this.pleSelected.AllowDrop = true;
			this.pleSelected.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.pleSelected.AutoScroll = true;
			this.pleSelected.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.pleSelected.Location = new System.Drawing.Point(6, 22);
			this.pleSelected.Name = "pleSelected";
			this.pleSelected.Padding = new System.Windows.Forms.Padding(3);
			this.pleSelected.Size = new System.Drawing.Size(338, 147);
			this.pleSelected.TabIndex = 0;
			this.pleSelected.PropertyChanged += new BSPEngine.PropertyListEditor.PropertyChangedHandler(this.pleSelected_PropertyChanged);
			this.pleSelected.PropertyEntryAdded += new BSPEngine.PropertyListEditor.PropertyChangedHandler(this.pleSelected_PropertyEntryAdded);
			this.pleSelected.PropertyEntryDeleted += new BSPEngine.PropertyListEditor.PropertyChangedHandler(this.pleSelected_PropertyEntryDeleted);
			this.pleSelected.PropertyGroupAdded += new BSPEngine.PropertyListEditor.PropertyGroupChangedHandler(this.pleSelected_PropertyGroupAdded);
			this.pleSelected.PropertyGroupDeleted += new BSPEngine.PropertyListEditor.PropertyGroupChangedHandler(this.pleSelected_PropertyGroupDeleted);
			// 
			// lblAllProps
			// 
			this.lblAllProps.AutoSize = true;
			this.lblAllProps.Location = new System.Drawing.Point(6, 11);
			this.lblAllProps.Name = "lblAllProps";
			this.lblAllProps.Size = new System.Drawing.Size(148, 13);
			this.lblAllProps.TabIndex = 2;
			this.lblAllProps.Text = "Choose from the complete list:";
			this.toolTips.SetToolTip(this.lblAllProps, "Drag from the complete list and drop into the selected list.");
			// 
			// dpleAvailable
			// 
			this.dpleAvailable.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.dpleAvailable.AutoScroll = true;
			this.dpleAvailable.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.dpleAvailable.Location = new System.Drawing.Point(6, 36);
			this.dpleAvailable.Name = "dpleAvailable";
			this.dpleAvailable.Padding = new System.Windows.Forms.Padding(3);
			this.dpleAvailable.Size = new System.Drawing.Size(338, 129);
			this.dpleAvailable.TabIndex = 0;
			this.dpleAvailable.MouseUp += new System.Windows.Forms.MouseEventHandler(this.dpleAvailable_MouseUp);
			// 
			// txtSearch
			// 
			this.txtSearch.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.txtSearch.Cue = "Search";
			this.txtSearch.Location = new System.Drawing.Point(157, 6);
			this.txtSearch.Name = "txtSearch";
			this.txtSearch.Size = new System.Drawing.Size(187, 20);
			this.txtSearch.TabIndex = 1;
			this.txtSearch.Search += new System.EventHandler(this.txtSearch_Search);
			// 
			// SelectedPropertyListEditor
			// 
			this.Controls.Add(this.splitContainer1);
			this.MinimumSize = new System.Drawing.Size(350, 200);
			this.Name = "SelectedPropertyListEditor";
			this.Size = new System.Drawing.Size(350, 350);
			this.splitContainer1.Panel1.ResumeLayout(false);
			this.splitContainer1.Panel1.PerformLayout();
			this.splitContainer1.Panel2.ResumeLayout(false);
			this.splitContainer1.Panel2.PerformLayout();
			this.splitContainer1.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		#endregion

		private System.Windows.Forms.SplitContainer splitContainer1;
		private PropertyListEditor pleSelected;
		private DummyPropertyListEditor dpleAvailable;
		private InstantSearchBox txtSearch;
		private System.Windows.Forms.Label lblAllProps;
		private System.Windows.Forms.Label lblSelectedProps;
		private System.Windows.Forms.ToolTip toolTips;
	}
}
