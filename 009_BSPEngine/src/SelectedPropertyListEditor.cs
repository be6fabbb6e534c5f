/*
 * Pairs two property list editors in a split container: the lower one holds the complete list that
 * the user searches and drags from, and the upper one holds the chosen entries and their values.
 * The search box filters the lower list, and releasing the mouse over that list only shows a hint
 * to drag. Code can also add or remove entries by value, and each change event of the upper editor
 * is passed on to this control's own subscribers.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;

#endregion

namespace BSPEngine
{
	/// <summary>
	/// Provides UI for picking property entries from a complete list (by dragging them into the selected list)
	/// and editing the values of the selected entries.
	/// </summary>
	public partial class SelectedPropertyListEditor : UserControl
	{
		/// <summary>
		/// Each of these is raised from the matching event of the upper editor with the same
		/// arguments, so handlers receive that inner editor as sender, not this control.
		/// </summary>
		public event PropertyListEditor.PropertyChangedHandler SelectedListPropertyChanged;
		public event PropertyListEditor.PropertyChangedHandler SelectedListPropertyEntryAdded;
		public event PropertyListEditor.PropertyChangedHandler SelectedListPropertyEntryDeleted;
		public event PropertyListEditor.PropertyGroupChangedHandler SelectedListPropertyGroupAdded;
		public event PropertyListEditor.PropertyGroupChangedHandler SelectedListPropertyGroupDeleted;

		/// <summary>
		/// The list of properties currently selected by the user
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden ), DefaultValue( null ) ]
		public PropertyList SelectedProperties
		{
			get
			{
				return pleSelected.Properties;
			}
			set
			{
				// Assigning replaces the upper editor's template, and reading returns that
				// editor's current Properties.
				pleSelected.SetTemplate(value);
			}
		}

		/// <summary>
		/// The complete list of properties the user can choose from
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility( DesignerSerializationVisibility.Hidden ), DefaultValue( null )]
		public PropertyList AvailableProperties
		{
			set
			{
				// Write-only: the list becomes the lower editor's template, which search and
				// AddSelectedPropertyValue then use through its Properties.
				dpleAvailable.SetTemplate(value);
			}
		}

		/// <summary>
		/// Initializes the control
		/// </summary>
		public SelectedPropertyListEditor()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Returns null when no complete list is set or no entry in it has this default value;
		/// otherwise it returns the matched entry from the complete list after placing it in the
		/// selected list.
		/// </summary>
		public PropertyEntry AddSelectedPropertyValue(string value)
		{
			if (dpleAvailable.Properties == null)
			{
				return null;
			}
			
			PropertyList.Address address = dpleAvailable.Properties.FindPropertyEntryAddressBasedOnDefaultValue(value);
			if (address == null)
			{
				return null;
			}

			// A group built from the matching source group carries the entry into the upper
			// editor, which adds it or merges it into an existing group.
			PropertyGroup group = new PropertyGroup(dpleAvailable.Properties.PropertyGroups[address.PropertyGroupIndex]);

			PropertyEntry entry = dpleAvailable.Properties.PropertyGroups[address.PropertyGroupIndex].Properties[address.PropertyEntryIndex];

			group.Properties.Add(entry);
			Dictionary<string, string> d = new Dictionary<string, string>();
			// The key is the new group's UniqueID followed directly by the entry's UniqueID, with
			// no separator: group "g" and entry "e" give "ge". The key is mapped to the passed
			// value.
			d.Add(group.UniqueID + dpleAvailable.Properties.PropertyGroups[address.PropertyGroupIndex].Properties[address.PropertyEntryIndex].UniqueID, value);

			pleSelected.AddOrMergePropertyGroup(group, d);
			return entry;
		}

		public void RemoveSelectedPropertyValue(string value)
		{
			// Entries are matched here by path ID, not by default value as when adding, and an
			// unmatched value leaves the list unchanged.
			PropertyList.Address address = pleSelected.Properties.FindPropertyEntryAddressBasedOnPathID(value);
			if (address == null)
			{
				return;
			}

			pleSelected.DeletePropertyEntry(pleSelected.Properties.PropertyGroups[address.PropertyGroupIndex], pleSelected.Properties.PropertyGroups[address.PropertyGroupIndex].Properties[address.PropertyEntryIndex]);
		}

		public Dictionary<string, string> GetSelectedPropertiesValues()
		{
			return pleSelected.GetValues();
		}

		public Dictionary<string, string> GetSelectedPropertiesValuesWithPrefixes()
		{
			return pleSelected.GetValuesWithPrefixes();
		}

        private void txtSearch_Search(object sender, EventArgs e)
        {
            dpleAvailable.ShowHidePropertyGroups(txtSearch.SearchText);
        }

        private void dpleAvailable_MouseUp(object sender, MouseEventArgs e)
        {
			MessageBox.Show("Drag entries from this list to the upper list.", "ObraVik", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

		private void pleSelected_PropertyChanged(PropertyListEditor sender, PropertyEntry entry, string newValue)
		{
			if (SelectedListPropertyChanged != null)
			{
				SelectedListPropertyChanged(sender, entry, newValue);
			}
		}

		private void pleSelected_PropertyGroupAdded(PropertyListEditor sender, PropertyGroup group)
		{
			if (SelectedListPropertyGroupAdded != null)
			{
				SelectedListPropertyGroupAdded(sender, group);
			}
		}

		private void pleSelected_PropertyGroupDeleted(PropertyListEditor sender, PropertyGroup group)
		{
			if (SelectedListPropertyGroupDeleted != null)
			{
				SelectedListPropertyGroupDeleted(sender, group);
			}
		}

		private void pleSelected_PropertyEntryAdded(PropertyListEditor sender, PropertyEntry entry, string newValue)
		{
			if (SelectedListPropertyEntryAdded != null)
			{
				SelectedListPropertyEntryAdded(sender, entry, newValue);
			}
		}

		private void pleSelected_PropertyEntryDeleted(PropertyListEditor sender, PropertyEntry entry, string newValue)
		{
			if (SelectedListPropertyEntryDeleted != null)
			{
				SelectedListPropertyEntryDeleted(sender, entry, newValue);
			}
		}
    }
}
