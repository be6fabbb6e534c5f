using System;
using System.Windows.Forms;
using System.Linq;
using System.Drawing;

using BSPEngine;

namespace BSPEngine
{
	/// <summary>
	/// A TextBox with a button to edit values from command lines
	/// using flags and numeric values from xml property list files
	/// </summary>
	public class SelectedCommandLinePropertyListEditor : UserControl
	{
		#region Additional Components
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		
		/// <summary>
		/// Dispose managed objects
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose(bool disposing)
		{
			if ( disposing && (components != null) )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}
		#endregion
		#region Designer generated code
		
		private global::System.Windows.Forms.TextBox txtText;
		private global::System.Windows.Forms.Button btnEdit;
		private global::System.Windows.Forms.ToolTip toolTips;
		
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SelectedCommandLinePropertyListEditor));
			this.txtText = new System.Windows.Forms.TextBox();
			this.btnEdit = new System.Windows.Forms.Button();
			this.toolTips = new System.Windows.Forms.ToolTip(this.components);
			this.SuspendLayout();
			// 
			// txtText
			// 
			this.txtText.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.txtText.Location = new System.Drawing.Point(0, 1);
			this.txtText.MaxLength = 5000;
			this.txtText.Name = "txtText";
			this.txtText.Size = new System.Drawing.Size(271, 20);
			this.txtText.TabIndex = 1;
			this.txtText.TextChanged += new System.EventHandler(this.tbText_TextChanged);
			// 
			// btnEdit
			// 
			this.btnEdit.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
			this.btnEdit.Image = ((System.Drawing.Image)(resources.GetObject("btnEdit.Image")));
			this.btnEdit.Location = new System.Drawing.Point(277, 0);
			this.btnEdit.Name = "btnEdit";
			this.btnEdit.Size = new System.Drawing.Size(23, 23);
			this.btnEdit.TabIndex = 2;
			this.toolTips.SetToolTip(this.btnEdit, "Edit list");
			this.btnEdit.UseVisualStyleBackColor = true;
			this.btnEdit.Click += new System.EventHandler(this.bEdit_Click);
			// 
			// SelectedCommandLinePropertyListEditor
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.btnEdit);
			this.Controls.Add(this.txtText);
			this.MinimumSize = new System.Drawing.Size(150, 20);
			this.Name = "SelectedCommandLinePropertyListEditor";
			this.Size = new System.Drawing.Size(300, 23);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
		
		public enum SelectedCommandLinePropertyListEditorMode
		{
			Default,
			Simplified
		}
		
		#region Inheritance
		
		
		/// <summary>
		/// Determinates the modus of this control
		/// </summary>
		protected SelectedCommandLinePropertyListEditorMode _Mode;
		
		/// <summary>
		/// The current text
		/// </summary>
		private string _Text;
		
		/// <summary>
		/// The file were the properties are saved in
		/// </summary>
		private String _PropertyListFile;
		
		/// <summary>
		/// The loaded PropertyList parsed from the PropertyListFile
		/// </summary>
		private PropertyList _AllProperties;
		
		/// <summary>
		/// Determinates the modus of this control
		/// </summary>
		[System.ComponentModel.DefaultValue( SelectedCommandLinePropertyListEditorMode.Default )]
		public SelectedCommandLinePropertyListEditorMode Mode
		{
			get{return this._Mode;}
			set{ this._Mode = value; return;}
		}
		
		/// <summary>
		/// The base string to save for this control's text
		/// </summary>
		public override string Text
		{
			get{ return this.txtText.Text;}
			set
			{
				this._Text = value;
				// A null value leaves Enabled as it was. MaxLength only limits typing, so text of
				// 5000 characters or more set from code is still shown, with the box disabled.
				if(_Text!=null)
				this.txtText.Enabled = (_Text.Length<5000);
				// Assigning txtText.Text raises TextChanged, which copies the text back into _Text
				// and raises SettingsChanged.
				this.txtText.Text = this._Text;
				return;
			}
		}
		
		private string _Separator = " ";
		/// <summary>
		/// Returns or sets the string to save for this control's text as a string array
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
		public string[] TextArray
		{
			// Reads _Text, not the box. tbText_TextChanged keeps the two in step. Empty entries
			// are dropped, so "-a  -b" gives ["-a", "-b"].
			get{return this.SplitText(this._Text);}
			set
			{
				// A null array gives an empty string. This also raises SettingsChanged through
				// TextChanged.
				this._Text = this.JoinText( value );
				this.txtText.Text = this._Text;
				return;
			}
		}
		
		/// <summary>
		/// Specifies the file to load the properties from
		/// </summary>
		public String PropertyListFile
		{
			set {this._PropertyListFile = value; return;}
		}
		
		#endregion
		public SelectedCommandLinePropertyListEditor()
		{
			this.InitializeComponent();
		}
		
		#region Splitting
		/// <summary>
		/// Joins each parameter with the separator
		/// </summary>
		/// <param name="text">The text to join with " " seperator</param>
		/// <returns>The joined text</returns>
		protected string JoinText( string[] text )
		{
			if( text == null)
				return "";
			else
				return string.Join(_Separator, text);
		}
		
		/// <summary>
		/// Splits the string with the string " "
		/// </summary>
		/// <param name="Text">the text to split</param>
		/// <returns>the text splitted into its parts</returns>
		protected string[] SplitText(string text)
		{
			if(text == null)
				return new string[0];
			else
				return text.Split(new string[]{_Separator},StringSplitOptions.RemoveEmptyEntries);
		}
		#endregion
		#region XmlLoad
		protected void LoadProperties()
		{
			// With no file name or a missing file, _AllProperties keeps its old value, so the
			// forms can receive null.
			if(!string.IsNullOrEmpty(this._PropertyListFile) && System.IO.File.Exists(this._PropertyListFile))
				this._AllProperties = XmlTools.LoadObject<PropertyList>(this._PropertyListFile, PropertyEntry.EntryTypes);
			return;
		}
		#endregion
		#region Events
		public event EventHandler SettingsChanged;
		
		/// <summary>
		/// Triggered with any change of the settings
		/// </summary>
		/// <param name="sender">sender object</param>
		/// <param name="e">Eventargs</param>
		private void OnSettingsChanged(object s, EventArgs e)
		{
			// Handlers always get this control as sender and null args, not the forwarded ones.
			if( SettingsChanged != null)
				SettingsChanged(this, null);
			return;
		}
		
		/// <summary>
		/// Edit button clicked; Opens a new Properties Form.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void bEdit_Click(object sender, EventArgs e)
		{
			// Loading waits for the first click. It is tried again on each click while nothing has
			// loaded.
			if(this._AllProperties==null)
				this.LoadProperties();
			// If the mode matches neither branch, result stays None and the text is left
			// unchanged.
			DialogResult result = DialogResult.None;
			string text = this.txtText.Text;
			if(this._Mode == SelectedCommandLinePropertyListEditorMode.Default)
			{
				SelectedCommandLinePropertyListEditForm edit = new SelectedCommandLinePropertyListEditForm();
				edit.AllProperties = this._AllProperties;
				edit.CommandLine = this.txtText.Text;
				result = edit.ShowDialog();
				
				text = edit.CommandLine;
			}
			else if(this._Mode == SelectedCommandLinePropertyListEditorMode.Simplified)
			{
				SimpleSelectedCommandLinePropertyListEditForm editSimple = new SimpleSelectedCommandLinePropertyListEditForm();
				editSimple.AllProperties = this._AllProperties;
				editSimple.CommandLine = this.txtText.Text;
				result = editSimple.ShowDialog();
				
				text = editSimple.CommandLine;
			}
			
			
			// Only OK writes back. Going through Text applies the length rule and raises
			// SettingsChanged.
			if( result == DialogResult.OK )
				this.Text = text;
			return;
		}
		
		/// <summary>
		/// Sets the event text changed when the user changes the text manually in the ui
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void tbText_TextChanged(object sender, EventArgs e)
		{
			// Keeps _Text current so TextArray reflects typing in the box.
			this._Text = this.txtText.Text;
			this.OnSettingsChanged( sender, e );
			return;
		}
		#endregion
	}
}
