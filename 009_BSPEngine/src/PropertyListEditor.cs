using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data;
using System.Drawing;
using BSPEngine;

namespace BSPEngine
{
	/// <summary>
	/// A ui editor to edit PropertyLists
	/// </summary>
	public class PropertyListEditor : UserControl
	{
		#region Designer components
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
		
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// PropertyListEditor
			// 
			this.AutoScroll = true;
			this.Name = "PropertyListEditor";
			this.Padding = new System.Windows.Forms.Padding(3);
			this.DragDrop += new System.Windows.Forms.DragEventHandler(this.PropertyListEditor_DragDrop);
			this.DragEnter += new System.Windows.Forms.DragEventHandler(this.PropertyListEditor_DragEnter);
			this.ResumeLayout(false);
		}
		#endregion
		#region Inheritance
		
		/// <summary>
		/// determines the distance between groups
		/// </summary>
		protected static int _DISTBETWEENGROUPS = 6;
		
		/// <summary>
		/// determines wether the properties can be deleted
		/// </summary>
		protected bool _AllowDeleting;
		
		/// <summary>
		/// determines wether the properties can be deleted
		/// </summary>
		[System.ComponentModel.DefaultValue( false )]
		public bool AllowDeleting
		{
			get{return this._AllowDeleting;}
			set{this._AllowDeleting = value; return;}
		}
		
		/// <summary>
		/// Stores the current propertylist with its values
		/// </summary>
		protected PropertyList _Properties;
		
		/// <summary>
		/// Stores the current propertylist with its values
		/// </summary>
		[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
		[System.ComponentModel.Browsable(false)]
		[System.ComponentModel.DefaultValue((String)null)]
		public PropertyList Properties
		{
			get{return this._Properties;}
			set
			{
				this._Properties = value;
				this.SetTemplate( this._Properties );
				return;
			}
		}
		
		/// <summary>
		/// Returns all groups height plus distance between and own padding
		/// </summary>
		[System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
		[System.ComponentModel.Browsable(false)]
		public int HeightWithoutScrollbar
		{
			get
			{
				// Sums both paddings plus each group and one gap per group, then drops the
				// trailing gap. Padding 3 with groups of 100 and 50 gives 6 + 106 + 56 - 6 = 162.
				int height = this.Padding.Top + this.Padding.Bottom;
				
				foreach( Control c in this.Controls )
				{
					height += c.Height + _DISTBETWEENGROUPS;
				}
				if( this.Controls != null && this.Controls.Count > 0)
				{
					height -= _DISTBETWEENGROUPS;
				}
				
				return height;
			}
		}
		#endregion
		#region Private Instances
		/// <summary>
		/// a dictionary containing all usercontrols with their uniqueID
		/// </summary>
		protected Dictionary<string, Control> _Dict_UniqueID_Control = new Dictionary<string, Control>();
		
		/// <summary>
		/// a dictionary containing all group controls with their uniqueID
		/// </summary>
		protected Dictionary<string, PropertyGroupControl> _Dict_UniqueID_Group = new Dictionary<string, PropertyGroupControl>();
		#endregion
		#region Constructor
		public PropertyListEditor()
		{
			this.InitializeComponent();
			return;
		}
		#endregion
		#region Methods
		/// <summary>
		/// Set this to load the template for this editor.
		/// The template contains a list of groups containing a list of properties each 
		/// containing the information required to display an editor for the property.
		/// </summary>
		/// <param name="propertyList">the template to use for this editor</param>
		public void SetTemplate (PropertyList propertyList)
		{
			this._Properties = propertyList;
			// Everything is cleared before the null check, so a null list or null groups leaves an
			// empty editor.
			this._Dict_UniqueID_Control.Clear();
			this._Dict_UniqueID_Group.Clear();
			this.Controls.Clear();
			
			if(propertyList==null || propertyList.PropertyGroups == null)
				return;
			
			this.SuspendLayout();
			foreach( PropertyGroup gr in propertyList.PropertyGroups )
			{
				this.AddNewPropertyGroupControl( gr );
			}
			this.AutoScrollMargin = new System.Drawing.Size(
				this.Padding.Right, 
				this.Padding.Bottom);
			this.ResumeLayout( true );
			return;
		}
		
		protected PropertyGroupControl AddNewPropertyGroupControl(PropertyGroup group)
		{
			PropertyGroupControl ctrl;
			ctrl = new PropertyGroupControl();
			// Docked controls are laid out in reverse z-order. The BringToFront below puts each
			// new group under the ones added before it, so groups appear in list order.
			ctrl.Dock = DockStyle.Top;
			ctrl.Padding = new System.Windows.Forms.Padding( 0, 0, 0, _DISTBETWEENGROUPS );
			ctrl.ShowDeleteButton = this._AllowDeleting;
			ctrl.ShowDeleteButtons = this._AllowDeleting;
			
			// Fills the shared control dictionary. Elsewhere its keys are the group UniqueID
			// joined directly to the entry UniqueID.
			ctrl.SetTemplate( group, this._Dict_UniqueID_Control );
			
			// Groups without an EffectiveUniqueID take their UniqueID, or else a new GUID, so
			// groups without any ID still get a distinct key.
			if( String.IsNullOrEmpty( group.EffectiveUniqueID ) )
			{
				if( !String.IsNullOrEmpty( group.UniqueID ) )
				{
					group.EffectiveUniqueID = group.UniqueID;
				}
				else
				{
					group.EffectiveUniqueID = Guid.NewGuid().ToString();
				}
			}
			
			// Dictionary.Add throws ArgumentException if two groups end up with the same
			// EffectiveUniqueID.
			this._Dict_UniqueID_Group.Add(group.EffectiveUniqueID, ctrl);
			
			ctrl.PropertyGroupChanged += new PropertyGroupControl.PropertyGroupChangedHandler( this.PropertyGroup_PropertyChanged );
			ctrl.PropertyEntryAdded += new PropertyGroupControl.PropertyGroupChangedHandler( this.PropertyGroup_PropertyEntryAdded );
			ctrl.PropertyEntryDeleted += new PropertyGroupControl.PropertyGroupChangedHandler( this.PropertyGroup_PropertyEntryDeleted );
			ctrl.PropertyGroupDelete += new PropertyGroupControl.PropertyGroupDeleteHandler( ctrl_PropertyGroupDelete );
			
			// The minimum width only ever grows here, up to the widest group added so far.
			if( ctrl.MinimumSize.Width > this.MinimumSize.Width )
			{
				this.MinimumSize = new System.Drawing.Size( 
					ctrl.MinimumSize.Width, 
					this.MinimumSize.Height );
			}
			// Adds the group's height as it is now to the scroll height.
			this.AutoScrollMinSize = new System.Drawing.Size(
				this.AutoScrollMinSize.Width,
				this.AutoScrollMinSize.Height + ctrl.Height);
			this.Controls.Add( ctrl );
			ctrl.BringToFront();
			
			return ctrl;
		}
		
		/// <summary>
		/// Adds a new PropertyGroup to the ListEditor or if the group already exists adds missing keys
		/// </summary>
		/// <param name="values">the values to use</param>
		/// <param name="group">the group to Add</param>
		internal void AddOrMergePropertyGroup(PropertyGroup group, Dictionary<string, string> values)
		{
			
			if( this._Properties == null )
			{
				this._Properties = new PropertyList();
				this._Properties.PropertyGroups = new List<PropertyGroup>();
			}
			
			// Unlike AddNewPropertyGroupControl, no GUID is made here. A group with neither ID
			// reaches ContainsKey with null, which throws ArgumentNullException.
			if( group.EffectiveUniqueID == null && !String.IsNullOrEmpty( group.UniqueID ) )
				group.EffectiveUniqueID = group.UniqueID;
			
			// For a known group, only entries whose combined key is missing are added. Existing
			// entries keep their current values. The incoming group itself is not stored; entries
			// go to the group held in the control's Tag.
			if( this._Dict_UniqueID_Group.ContainsKey(group.EffectiveUniqueID) )
			{
				PropertyGroupControl ctrl = this._Dict_UniqueID_Group[group.EffectiveUniqueID];
				PropertyGroup grp = ctrl.Tag as PropertyGroup;
				
				foreach(PropertyEntry pe in group.Properties)
				{
					if(!_Dict_UniqueID_Control.ContainsKey(grp.UniqueID+pe.UniqueID))
					{
						string val = null;
						if(values!=null)
							values.TryGetValue( grp.UniqueID+pe.UniqueID, out val);
						this._Dict_UniqueID_Group[grp.EffectiveUniqueID]
							.AddPropertyEntry( pe, val , this._Dict_UniqueID_Control);
					}
				}
			} else
			{
				this.SuspendLayout();
				// Forces the added group to open expanded.
				group.CollapsedByDefault = false;
				this._Properties.PropertyGroups.Add( group );
				this.AddNewPropertyGroupControl( group );
				// With ignoreMissingValues true, only keys present in values are applied. A null
				// dictionary applies nothing.
				this.SetValues( values, true );
				this.ResumeLayout( true );
				// Raised after layout resumes, so handlers see the new group in place.
				OnPropertyGroupAdded( this, group );
			}
			return;
		}
		
		/// <summary>
		/// Deletes a propertyGroup from the list editor control
		/// </summary>
		/// <param name="group">the group to delete</param>
		protected void DeletePropertyGroup( PropertyGroupControl group )
		{
			PropertyGroup gr = (PropertyGroup) group.Tag;
			// Entry keys are removed first, while the group is still reachable through Tag. The
			// event is raised last, after the control is gone.
			foreach( PropertyEntry pe in gr.Properties )
			{
				this._Dict_UniqueID_Control.Remove( gr.UniqueID+pe.UniqueID );
			}
			this._Dict_UniqueID_Group.Remove( gr.EffectiveUniqueID );
			this._Properties.PropertyGroups.Remove( gr );
			this.Controls.Remove( group );
			OnPropertyGroupDeleted( this, gr );
			return;
		}
		
		/// <summary>
		/// Removes a property entry of a group from the control dictionary
		/// </summary>
		/// <param name="group">the group containing the entry</param>
		/// <param name="entry">the entry to delete</param>
		protected void DeletePropertyEntry( PropertyGroupControl group, PropertyEntry entry )
		{
			// Only updates the dictionary. It runs from the PropertyEntryDeleted handler, before
			// the event is passed on.
			PropertyGroup gr = (PropertyGroup) group.Tag;
			this._Dict_UniqueID_Control.Remove( gr.UniqueID+entry.UniqueID );
			return;
		}
		
		/// <summary>
		/// Deletes a property entry from its group control
		/// </summary>
		/// <param name="grp">the group containing the entry</param>
		/// <param name="entry">the entry to delete</param>
		internal void DeletePropertyEntry(PropertyGroup grp, PropertyEntry entry )
		{
			PropertyGroupControl group;
			// A group that is not shown is ignored.
			if(! _Dict_UniqueID_Group.TryGetValue( grp.EffectiveUniqueID, out group))
				return;
			
			group.DeletePropertyEntry( grp.UniqueID+entry.UniqueID );
			return;
		}
		
		void ctrl_PropertyGroupDelete (PropertyGroupControl sender)
		{
			this.DeletePropertyGroup( sender );
			return;
		}
		/// <summary>
		/// Retrieves values from a value dictionary set them afterwards in the ui
		/// </summary>
		/// <param name="values">the values to set</param>
		/// <param name="ignoreMissingValues">if false, all entries are reset to their default values first</param>
		public void SetValues( Dictionary<string, string> values , bool ignoreMissingValues)
		{
			
			// Resetting every entry first means keys absent from values end at their defaults.
			if( !ignoreMissingValues)
			{
				foreach( KeyValuePair<string, Control> kvp in this._Dict_UniqueID_Control )
				{
					Control ctrl = kvp.Value;
					if( ctrl is IPropertyEntryControl)
					{
						(ctrl as IPropertyEntryControl).SetDefaultValue();
					}
				}
			}
			
			if( values != null)
			{
				foreach( KeyValuePair<string, string> kvp in values )
				{
					Control ctrl;
					// Keys with no matching control are ignored.
					if(_Dict_UniqueID_Control.TryGetValue( kvp.Key, out ctrl ))
					{
						if( ctrl is IPropertyEntryControl )
						{
							(ctrl as IPropertyEntryControl).SetValue(kvp.Value);
						}
					}
				}
			}
			return;
		}
		
		/// <summary>
		/// Retrieves values from a value dictionary from the editor
		/// </summary>
		/// <returns>The values Dictionary (propertyname, value)</returns>
		public Dictionary<string, string> GetValues()
		{
			Dictionary<string, string> values = new Dictionary<string, string>();
			foreach( KeyValuePair<string, System.Windows.Forms.Control> kvp in this._Dict_UniqueID_Control )
			{
				Control ctrl = kvp.Value;
				if( ctrl is IPropertyEntryControl)
				{
					// Keys are the combined group and entry IDs. Only controls implementing
					// IPropertyEntryControl contribute.
					values.Add( kvp.Key, (ctrl as IPropertyEntryControl).GetValue());
				}
			}
			return values;
		}
		
		/// <summary>
		/// Retrieves values with their prefixes from the editor
		/// </summary>
		/// <returns>The values Dictionary (propertyname, value)</returns>
		public Dictionary<string, string> GetValuesWithPrefixes()
		{
			Dictionary<string, string> values = new Dictionary<string, string>();
			foreach( KeyValuePair<string, System.Windows.Forms.Control> kvp in this._Dict_UniqueID_Control )
			{
				Control ctrl = kvp.Value;
				if( ctrl is IPropertyEntryControl)
				{
					values.Add( kvp.Key, (ctrl as IPropertyEntryControl).GetValueWithPrefix());
				}
			}
			return values;
		}
		
		/// <summary>
		/// Shows or hides all propertygroups which do not contain any matching entries
		/// based on the passed filter
		/// </summary>
		/// <param name="filter">filter to match entries against</param>
		public void ShowHidePropertyGroups( string filter )
		{
			this.SuspendLayout();
			foreach( Control c in this.Controls)
			{
				if( c is PropertyGroupControl)
				{
					// A group stays visible only if at least one of its entries matches, as
					// reported by ShowHidePropertyEntries.
					c.Visible = (c as PropertyGroupControl).ShowHidePropertyEntries(filter);
				}
			}
			this.ResumeLayout( true );
		}
		#endregion
		#region Eventhandler
		public delegate void PropertyChangingHandler( PropertyListEditor sender, PropertyEntry entry, string newValue, ref bool cancel );
		public delegate void PropertyChangedHandler( PropertyListEditor sender, PropertyEntry entry, string newValue );
		public delegate void PropertyGroupChangedHandler( PropertyListEditor sender, PropertyGroup group);
		
		public event PropertyChangingHandler PropertyChanging;
		public event PropertyChangedHandler PropertyChanged;
		public event PropertyChangedHandler PropertyEntryAdded;
		public event PropertyChangedHandler PropertyEntryDeleted;
		public event PropertyGroupChangedHandler PropertyGroupAdded;
		public event PropertyGroupChangedHandler PropertyGroupDeleted;
		
		private void OnPropertyChanging( PropertyListEditor sender, PropertyEntry entry, string newValue, ref bool cancel)
		{
			if( this.PropertyChanging != null)
			{
				this.PropertyChanging( sender, entry, newValue, ref cancel);
			}
			if(cancel)
			{
				return;
			}
		}
		
		private void OnPropertyChanged( PropertyListEditor sender, PropertyEntry entry, string newValue )
		{
			if (this.PropertyChanged != null)
			{
				this.PropertyChanged( sender, entry, newValue );
			}
		}
		
		private void OnPropertyEntryAdded( PropertyListEditor sender, PropertyEntry entry, string newValue )
		{
			if (this.PropertyEntryAdded != null)
			{
				this.PropertyEntryAdded( sender, entry, newValue );
			}
		}
		
		private void OnPropertyEntryDeleted( PropertyListEditor sender, PropertyEntry entry, string newValue )
		{
			if (this.PropertyEntryDeleted != null)
			{
				this.PropertyEntryDeleted( sender, entry, newValue );
			}
		}
		
		private void PropertyGroup_PropertyChanged(PropertyGroupControl sender, PropertyEntry entry, string newValue)
		{
			OnPropertyChanged( this, entry, newValue );
		}
		
		private void PropertyGroup_PropertyEntryAdded(PropertyGroupControl sender, PropertyEntry entry, string newValue)
		{
			OnPropertyEntryAdded( this, entry, newValue );
		}
		
		private void PropertyGroup_PropertyEntryDeleted(PropertyGroupControl sender, PropertyEntry entry, string newValue)
		{
			// The key is removed before listeners are notified, so GetValues no longer includes
			// the entry.
			this.DeletePropertyEntry( sender, entry );
			OnPropertyEntryDeleted( this, entry, newValue );
		}
		
		private void OnPropertyGroupAdded( PropertyListEditor sender, PropertyGroup group )
		{
			if (this.PropertyGroupAdded != null)
			{
				this.PropertyGroupAdded( sender, group );
			}
		}
		
		private void OnPropertyGroupDeleted( PropertyListEditor sender, PropertyGroup group )
		{
			if (this.PropertyGroupDeleted != null)
			{
				this.PropertyGroupDeleted( sender, group );
			}
		}
		
		/// <summary>
		/// A group has been dragged over the property list editor
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void PropertyListEditor_DragEnter(object sender, DragEventArgs e)
		{
			// Other data leaves the effect at None, so the drop is refused.
			if( e.Data.GetData( typeof(PropertyGroup) ) != null )
				e.Effect = DragDropEffects.Copy;
			return;
		}
		
		/// <summary>
		/// A group has been dropped onto the property list editor
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void PropertyListEditor_DragDrop(object sender, DragEventArgs e)
		{
			// DragDrop only fires after DragEnter set an effect, which happens only for
			// PropertyGroup data. With no values, entries added by the merge get a null value.
			PropertyGroup group = e.Data.GetData( typeof(PropertyGroup) ) as PropertyGroup;
			this.AddOrMergePropertyGroup( group, null );
		}
		#endregion
	}
}
