namespace BSPEngine
{
    partial class SelectedCommandLinePropertyListEditControl
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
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
            this.txtCommandLine = new System.Windows.Forms.TextBox();
            this.spleProperties = new BSPEngine.SelectedPropertyListEditor();
            this.SuspendLayout();
            // 
            // txtCommandLine
            // 
            this.txtCommandLine.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.txtCommandLine.Location = new System.Drawing.Point(0, 330);
            this.txtCommandLine.Name = "txtCommandLine";
            this.txtCommandLine.Size = new System.Drawing.Size(350, 20);
            this.txtCommandLine.TabIndex = 3;
            this.txtCommandLine.TextChanged += new System.EventHandler(this.txtCommandLine_TextChanged);
            // 
            // spleProperties
            // 
            this.spleProperties.Dock = System.Windows.Forms.DockStyle.Fill;
            this.spleProperties.Location = new System.Drawing.Point(0, 0);
            this.spleProperties.MinimumSize = new System.Drawing.Size(350, 200);
            this.spleProperties.Name = "spleProperties";
            this.spleProperties.Size = new System.Drawing.Size(350, 330);
            this.spleProperties.TabIndex = 2;
            this.spleProperties.SelectedListPropertyChanged += new BSPEngine.PropertyListEditor.PropertyChangedHandler(this.spleProperties_SelectedListPropertyChanged);
            this.spleProperties.SelectedListPropertyEntryAdded += new BSPEngine.PropertyListEditor.PropertyChangedHandler(this.spleProperties_SelectedListPropertyEntryAdded);
            this.spleProperties.SelectedListPropertyEntryDeleted += new BSPEngine.PropertyListEditor.PropertyChangedHandler(this.spleProperties_SelectedListPropertyEntryDeleted);
            this.spleProperties.SelectedListPropertyGroupAdded += new BSPEngine.PropertyListEditor.PropertyGroupChangedHandler(this.spleProperties_SelectedListPropertyGroupAdded);
            this.spleProperties.SelectedListPropertyGroupDeleted += new BSPEngine.PropertyListEditor.PropertyGroupChangedHandler(this.spleProperties_SelectedListPropertyGroupDeleted);
            // 
            // SelectedCommandLinePropertyListEditControl
            // 
            this.Controls.Add(this.spleProperties);
            this.Controls.Add(this.txtCommandLine);
            this.MinimumSize = new System.Drawing.Size(350, 220);
            this.Name = "SelectedCommandLinePropertyListEditor";
            this.Size = new System.Drawing.Size(350, 350);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.TextBox txtCommandLine;
        private SelectedPropertyListEditor spleProperties;
    }
}
