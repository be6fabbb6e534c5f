namespace BSPEngine
{
    partial class EmbeddedDebugSettingsControl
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
            this.lblDebugMethods = new System.Windows.Forms.Label();
            this.cbDebugMethods = new System.Windows.Forms.ComboBox();
            this.propertyListEditor1 = new BSPEngine.PropertyListEditor();
            this.SuspendLayout();
            // 
            // lblDebugMethods
            // 
            this.lblDebugMethods.AutoSize = true;
            this.lblDebugMethods.Location = new System.Drawing.Point(3, 3);
            this.lblDebugMethods.Name = "lblDebugMethods";
            this.lblDebugMethods.Size = new System.Drawing.Size(80, 13);
            this.lblDebugMethods.TabIndex = 0;
            this.lblDebugMethods.Text = "Debug method:";
            // 
            // cbDebugMethods
            // 
            this.cbDebugMethods.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cbDebugMethods.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbDebugMethods.FormattingEnabled = true;
            this.cbDebugMethods.Location = new System.Drawing.Point(89, 0);
            this.cbDebugMethods.Name = "cbDebugMethods";
            this.cbDebugMethods.Size = new System.Drawing.Size(497, 21);
            this.cbDebugMethods.TabIndex = 1;
            this.cbDebugMethods.SelectedIndexChanged += new System.EventHandler(this.cbDebugMethods_SelectedIndexChanged);
            // 
            // propertyListEditor1
            // 
            this.propertyListEditor1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.propertyListEditor1.AutoScroll = true;
            this.propertyListEditor1.Location = new System.Drawing.Point(6, 27);
            this.propertyListEditor1.Name = "propertyListEditor1";
            this.propertyListEditor1.Padding = new System.Windows.Forms.Padding(3);
            this.propertyListEditor1.Size = new System.Drawing.Size(577, 252);
            this.propertyListEditor1.TabIndex = 2;
            this.propertyListEditor1.PropertyChanged += new BSPEngine.PropertyListEditor.PropertyChangedHandler(this.propertyListEditor1_PropertyChanged);
            // 
            // EmbeddedDebugSettingsControl
            // 
            this.Controls.Add(this.propertyListEditor1);
            this.Controls.Add(this.cbDebugMethods);
            this.Controls.Add(this.lblDebugMethods);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "EmbeddedDebugSettingsControl";
            this.Size = new System.Drawing.Size(586, 282);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label lblDebugMethods;
        private System.Windows.Forms.ComboBox cbDebugMethods;
        private PropertyListEditor propertyListEditor1;
    }
}
