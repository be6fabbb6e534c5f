/*
 * Builds a collapsible group of property editors from a PropertyGroup: each entry becomes a row
 * with a name label on the left, an editor control sized to the remaining width, and an optional
 * per-row delete button. SetTemplate lays out the whole group and stores the group in Tag, which
 * AddPropertyEntry, the delete path, the relayout methods and filtering all read back, so it must
 * run first. Each row's editor carries a TagData in its Tag linking it to its label and button,
 * which is how the relayout, filter and delete code find the rest of a row. Editor changes,
 * additions and deletions are reported through events, and an optional shared dictionary maps
 * group-plus-entry unique IDs to editors for outside deletion.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

namespace BSPEngine
{
    public partial class PropertyGroupControl : UserControl {
        /// <summary>
        /// Gap in pixels used both between a label column and its editors and between rows
        /// vertically.
        /// </summary>
        protected static int DIST_BETWEEN_ENTRIES = 9;

        #region Protected Fields

        /// <summary>
        /// Drives only the header's group delete button.
        /// </summary>
        protected bool _ShowDeleteButton;
        /// <summary>
        /// Read when rows are built and widths computed, so it must be set before SetTemplate;
        /// changing it later neither adds nor removes existing row buttons.
        /// </summary>
        protected bool _ShowDeleteButtons;
        /// <summary>
        /// Full height of the expanded group box, used to restore the control's height when the
        /// group is expanded again.
        /// </summary>
        protected int _HeightPanel;
        /// <summary>
        /// Shared map from group UniqueID concatenated with entry UniqueID to the editor control,
        /// kept only when SetTemplate receives a non-null dictionary.
        /// </summary>
        protected System.Collections.Generic.Dictionary<string, Control> _Dict_UniqueID_Control;

        #endregion

        #region Public Properties

        [DefaultValue(false)]
        public bool ShowDeleteButton {
            get { return _ShowDeleteButton; }
            set { _ShowDeleteButton = value;
                bDelete.Visible = _ShowDeleteButton;
            }
        }

        [DefaultValue(false)]
        public bool ShowDeleteButtons {
            get { return _ShowDeleteButtons; }
            set { _ShowDeleteButtons = value; }
        }

        /// <summary>
        /// Routes the control's Text to the header label so the group caption can be read or set
        /// through the standard property.
        /// </summary>
        public override string Text {
            get {
                return lblPropertyGroupName.Text;
            }
            set {
                lblPropertyGroupName.Text = value;
            }
        }

        #endregion

        #region Constructor

        public PropertyGroupControl() {
            InitializeComponent();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Layout controls with default settings and initializes field "_Dict_UniqueID_Control". Useful when initializing controls from property grid information.
        /// </summary>
        public void SetTemplate(PropertyGroup propertyGroup, Dictionary<string, Control> dict) {
            // Clearing first makes a repeated call rebuild from scratch; with a null group the box
            // is simply left empty.
            gbProperties.Controls.Clear();

            if (dict != null) {
                _Dict_UniqueID_Control = dict;
            }
            if (propertyGroup == null) {
                return;
            }

            // Later calls recover the group from Tag, so it is stored before any row is built.
            Tag = propertyGroup;

            if (propertyGroup.Name == null || propertyGroup.Name == "") {
                HideName();
            } else {
                lblPropertyGroupName.Text = propertyGroup.Name;
            }

            string group_unique_id = propertyGroup.UniqueID;

            // Both widths are computed once for all rows so every editor starts in the same column
            // and ends at the same right edge.
            int label_width = CalculateMaxLabelWidth(propertyGroup);
            int control_width = CalculateMaxControlWidth(label_width);

            var pos = new Point(gbProperties.Padding.Left, gbProperties.Padding.Top);
            int tab_index = 0;
            int suffix = 1;
            Control control = null;
            int baseline_shift = 3;
            // Per row the suffix counter names controls: without delete buttons the first row gets
            // editor 1 and label "lbl2", the next starts at 3; with buttons the first row gets
            // editor 1, "btn3", "lbl3", and the next starts at 4.
            foreach (PropertyEntry entry in propertyGroup.Properties) {
                pos.X = gbProperties.Padding.Left + label_width + DIST_BETWEEN_ENTRIES;
                ++tab_index;

                control = MakePropertyEntryControl(entry, suffix, pos, control_width, tab_index, out baseline_shift);
                if (control == null) {
                    // Entries of an unrecognised kind produce no control and no row, but tab_index
                    // has already advanced.
                    continue;
                }

                gbProperties.Controls.Add(control);
                if (dict != null) {
                    if (!dict.ContainsKey(group_unique_id + entry.UniqueID)) {
                        // Concatenating a null group ID yields just the entry ID, so the key added
                        // matches the key checked above; an existing key is left pointing at its
                        // earlier control.
                        dict.Add(group_unique_id != null ? group_unique_id + entry.UniqueID : entry.UniqueID, control);
                    }
                }
                ++suffix;

                Button btn = null;
                if (_ShowDeleteButtons) {
                    ++suffix;
                    ++tab_index;
                    // The button sits 2 pixels right of the editor and is raised 3 pixels for
                    // boolean editors to line up with the check box.
                    btn = MakeDeleteButton(control, "btn" + suffix, new Point(pos.X + control_width + 2, pos.Y + 2 - ((control is BooleanPropertyEntryControl) ? 3 : 0)), tab_index);
                    gbProperties.Controls.Add(btn);
                    btn.BringToFront();
                }

                pos.X = gbProperties.Padding.Left;
                // The label is dropped by the editor-specific baseline shift so its text lines up
                // with the editor's text, then pos.Y is restored for the row spacing.
                pos.Y += baseline_shift;
                Label lbl = MakeLabel(entry, "lbl" + suffix, pos);
                control.Tag = new TagData(lbl, btn);
                gbProperties.Controls.Add(lbl);
                pos.Y -= baseline_shift;

                pos.Y += control.Height + DIST_BETWEEN_ENTRIES;
                ++suffix;
            }

            // Subtracting the last trailing gap: with the designer's 16-pixel box top and 12/6
            // padding, one 20-pixel row gives pos.Y 41 and a height of 41 + 7 + 6 = 54 plus this
            // control's bottom padding.
            this.Height = pos.Y + (gbProperties.Location.Y - DIST_BETWEEN_ENTRIES) + gbProperties.Padding.Bottom + this.Padding.Bottom;
            // Read after the resize above, as the docked box has by then taken its new height.
            _HeightPanel = gbProperties.Height;

            if (propertyGroup.CollapsedByDefault) {
                // Reuses the header click handler to toggle into the collapsed state once layout
                // and _HeightPanel are known.
                lblPropertyGroupName_Click(null, null);
            }
        }

        /// <summary>
        /// Appends one row below the existing ones and requires a prior SetTemplate, since the
        /// group comes from Tag; does nothing if either is missing.
        /// </summary>
        public void AddPropertyEntry(PropertyEntry propertyEntry, string value, Dictionary<string, Control> dict) {
            if (propertyEntry == null) {
                return;
            }
            if (Tag as PropertyGroup == null) {
                return;
            }
            (Tag as PropertyGroup).Properties.Add(propertyEntry);
            string group_unique_id = (Tag as PropertyGroup).UniqueID;

            int label_width = CalculateMaxLabelWidth(Tag as PropertyGroup);
            int control_width = CalculateMaxControlWidth(label_width);

            var pos = new Point(gbProperties.Padding.Left + label_width + DIST_BETWEEN_ENTRIES,
                                gbProperties.Height - gbProperties.Padding.Bottom + DIST_BETWEEN_ENTRIES);
            // Each existing row holds two controls, or three with delete buttons, so the count
            // divided by that gives the row count; e.g. 2 rows without buttons make 4 controls and
            // tab index 3.
            int tab_index = _ShowDeleteButtons ? gbProperties.Controls.Count / 3 + 1 : gbProperties.Controls.Count / 2 + 1;
            int suffix = gbProperties.Controls.Count + 1;
            int baseline_shift = 3;
            Control control = MakePropertyEntryControl(propertyEntry, suffix, pos, control_width, tab_index, out baseline_shift);
            if (control == null) {
                return;
            }
            if (value != null) {
                (control as IPropertyEntryControl).SetValue(value);
            }

            gbProperties.Controls.Add(control);
            if (dict != null) {
                if (!dict.ContainsKey(group_unique_id + propertyEntry.UniqueID)) {
                    dict.Add(group_unique_id != null ? group_unique_id + propertyEntry.UniqueID : propertyEntry.UniqueID, control);
                }
            }
            ++suffix;

            Button btn = null;
            if (_ShowDeleteButtons) {
                ++suffix;
                ++tab_index;
                btn = MakeDeleteButton(control, "btn" + suffix, new Point(pos.X + control_width + 2, pos.Y + 2 - ((control is BooleanPropertyEntryControl) ? 3 : 0)), tab_index);
                gbProperties.Controls.Add(btn);
                btn.BringToFront();
            }

            pos.X = gbProperties.Padding.Left;
            pos.Y += baseline_shift;
            Label lbl = MakeLabel(propertyEntry, "lbl" + suffix, pos);
            control.Tag = new TagData(lbl, btn);
            gbProperties.Controls.Add(lbl);
            pos.Y -= baseline_shift;

            pos.Y += control.Height + DIST_BETWEEN_ENTRIES;
            ++suffix;

            Height = pos.Y + (gbProperties.Location.Y - DIST_BETWEEN_ENTRIES) + gbProperties.Padding.Bottom + Padding.Bottom;
            _HeightPanel = gbProperties.Height;

            // The label column may have widened, so every row's editor, label and button are moved
            // and resized.
            this.RelayoutHorizontally();

            // Reports the editor's actual value after the optional SetValue, so listeners see the
            // initial value.
            OnPropertyEntryAdded(this, propertyEntry, (control as IPropertyEntryControl).GetValue());
        }

        /// <summary>
        /// Can be called from the outside.
        /// </summary>        
        public void DeletePropertyEntry(string pathUniqueID) {
            if (_Dict_UniqueID_Control == null) {
                return;
            }
            Control control;
            // An unknown ID leaves control null, which the overload below ignores.
            _Dict_UniqueID_Control.TryGetValue(pathUniqueID, out control);

            DeletePropertyEntry(control);
        }

        #endregion

        #region Layout

        /// <summary>
        /// Measures every entry name with the default system font and rounds up; an empty group
        /// gives 0. Reading Handle creates the window handle if it does not exist yet.
        /// </summary>
        protected int CalculateMaxLabelWidth(PropertyGroup propertyGroup) {
            int max_label_width = 0;

            Graphics gr = Graphics.FromHwnd(Handle);
            foreach (PropertyEntry entry in propertyGroup.Properties) {
                int width = (int)Math.Ceiling(gr.MeasureString(entry.Name, SystemFonts.DefaultFont).Width);
                if (width > max_label_width) {
                    max_label_width = width;
                }
            }

            return max_label_width;
        }

        /// <summary>
        /// Editor width is what remains of the group box after its horizontal padding, the gap and
        /// the label column; with the designer's 300-pixel box and a 60-pixel label that is 300 - 6
        /// - 9 - 60 = 225, or 207 with delete buttons.
        /// </summary>
        protected int CalculateMaxControlWidth(int max_label_width) {
            int max_control_width = gbProperties.Size.Width - gbProperties.Padding.Left - gbProperties.Padding.Right
                                    - DIST_BETWEEN_ENTRIES - max_label_width;
            if (_ShowDeleteButtons) {
                // Reserves room for a 16-pixel delete button plus its 2-pixel gap.
                max_control_width -= 18;
            }

            return max_control_width;
        }

        /// <summary>
        /// Restacks visible rows from the top of the box in the order their editors appear in the
        /// control collection, skipping rows hidden by filtering, then resizes the whole control to
        /// fit.
        /// </summary>
        protected void ReLayoutVertically() {
            int top = gbProperties.Padding.Top;

            foreach (Control control in gbProperties.Controls) {                
                // Only editor controls carry TagData; labels and delete buttons are found through
                // it and moved with their row.
                if ((control.Tag as TagData) != null) {
                    var data = control.Tag as TagData;

                    if (!data.Visible) {
                        continue;
                    }

                    // Label drop per editor type so the text baselines match.
                    int dY = 3;  // Label
                    if (control is ComboBox) {
                        dY = 1;
                    } else if (control is NumericUpDown) {
                        dY = 2;                 
                    }
                    data.Lbl.Top = top + dY;      

                    control.Top = top;

                    if (data.BtnDelete != null) {
                        data.BtnDelete.Top = top + 2 - ((control is BooleanPropertyEntryControl) ? 3 : 0);
                    }

                    top += control.Height + DIST_BETWEEN_ENTRIES;
                }
            }

            // Same height formula as in SetTemplate, with the gap written as a literal 9.
            Height = top + (gbProperties.Location.Y - 9) + gbProperties.Padding.Bottom + Padding.Bottom;
            _HeightPanel = gbProperties.Height;
        }

        /// <summary>
        /// Recomputes both column widths from the group's current entries and moves every row to
        /// them; used after adding or deleting rows changes the widest label.
        /// </summary>
        protected void RelayoutHorizontally() {
           PropertyGroup propertyGroup = Tag as PropertyGroup;
           if (propertyGroup == null) {
               return;
           }

           int label_width = CalculateMaxLabelWidth(propertyGroup);
           int control_width = CalculateMaxControlWidth(label_width);

           foreach (Control control in gbProperties.Controls) {
                TagData data = control.Tag as TagData;
                if (data == null) {
                    continue;
                }

                control.Left = gbProperties.Padding.Left + label_width + DIST_BETWEEN_ENTRIES;
                control.Width = control_width;
                data.Lbl.Left = gbProperties.Padding.Left;
                if (data.BtnDelete != null) {
                    data.BtnDelete.Left = gbProperties.Padding.Left + label_width + DIST_BETWEEN_ENTRIES + control_width + 2;
                }
           }
        }

        #endregion

        #region Event handler Hide/Show Group

        /// <summary>
        /// Also wired to the expander icon, and called directly with null arguments from
        /// SetTemplate, so it must not use its parameters.
        /// </summary>
        private void lblPropertyGroupName_Click(object sender, EventArgs e) {
            gbProperties.Visible = !gbProperties.Visible;
            if (gbProperties.Visible) {
                // Expanded height is the box top plus the stored full box height plus 3; collapsed
                // height is just the header label's bottom plus 3. Image 0 is the expanded icon, 1
                // the collapsed one.
                Height = gbProperties.Top + _HeightPanel + 3;
                lblExpanderIcon.ImageIndex = 0;
            } else {
                Height = lblPropertyGroupName.Top + lblPropertyGroupName.Height + 3;
                lblExpanderIcon.ImageIndex = 1;
            }
        }

        /// <summary>
        /// For unnamed groups: hides the header label and expander icon and grows the box upward by
        /// the gap between them, e.g. from top 16 to the label's top of 0 adds 16 pixels of height.
        /// </summary>
        protected void HideName() {
            lblPropertyGroupName.Hide();
            lblExpanderIcon.Hide();

            gbProperties.Height += gbProperties.Top - lblPropertyGroupName.Top;
            gbProperties.Top = lblPropertyGroupName.Top;
        }

        #endregion

        #region Factories

        /// <summary>
        /// The button's Tag holds the row's editor so its click handler can delete the right row;
        /// the image is borrowed from the header delete button.
        /// </summary>
        protected Button MakeDeleteButton(Control entryControl, string name, Point loc, int tab_index) {
            var newBtn = new Button() {
                Name = name,
                Location = loc,
                TabIndex = tab_index,
                Size = new System.Drawing.Size(16, 16),
                Anchor = AnchorStyles.Right | AnchorStyles.Top,
                Tag = entryControl,
                Image = this.bDelete.Image
            };
            toolTips.SetToolTip(newBtn, "Delete row");
            newBtn.Click += new System.EventHandler(this.btnDeleteEntry_Click);

            return newBtn;
        }

        protected Label MakeLabel(PropertyEntry value, string name, Point loc) {
            var newLbl = new Label() {
                Name = name,
                Location = loc,
                TabIndex = 0,
                AutoSize = true,
                Text = value.Name
            };
            toolTips.SetToolTip(newLbl, value.Description);

            return newLbl;
        }

        /// <summary>
        /// Chooses the editor by entry kind and hands it Control_PropertyChanged as its change
        /// callback. label_shift is the label's vertical drop for that editor; the out parameter
        /// gets 0 and the result is null for any other kind.
        /// </summary>
        protected Control MakePropertyEntryControl(PropertyEntry value, int control_name_counter,
                                                   Point loc, int control_width, int tab_index,
                                                   out int label_shift) {
            Control control = null;
            string control_name = null;

            if (value is PropertyEntry.String) {
                label_shift = 3;
                control_name = "txt" + control_name_counter;
                control = new StringPropertyEntryControl(value as PropertyEntry.String, Control_PropertyChanged);

            } else if (value is PropertyEntry.Boolean) {
                label_shift = 1;
                control_name = "chb" + control_name_counter;
                control = new BooleanPropertyEntryControl(value as PropertyEntry.Boolean, Control_PropertyChanged);
                      
            } else if (value is PropertyEntry.Enumerated) {
                label_shift = 3;
                control_name = "nud" + control_name_counter;
                control = new EnumeratedPropertyEntryControl(value as PropertyEntry.Enumerated, Control_PropertyChanged);
         
            } else if (value is PropertyEntry.Integral) {
                label_shift = 2;
                control_name = "cb" + control_name_counter;
                control = new IntegralPropertyEntryControl(value as PropertyEntry.Integral, Control_PropertyChanged);

            } else {
                label_shift = 0;
            }

            if (control != null) {
                control.Name = control_name;
                control.Location = loc;
                control.Width = control_width;
                control.TabIndex = tab_index;
                toolTips.SetToolTip(control, value.Description);
            }      

            return control;
        }

        #endregion        

        #region Event handler Property group changed

        /// <summary>
        /// Signature shared by the change, add and delete events; newValue is the editor's string
        /// value, and null for deletions.
        /// </summary>
        public delegate void PropertyGroupChangedHandler(PropertyGroupControl sender, PropertyEntry entry, string newValue);

        public event PropertyGroupChangedHandler PropertyGroupChanged;

        public event PropertyGroupChangedHandler PropertyEntryAdded;

        public event PropertyGroupChangedHandler PropertyEntryDeleted;

        private void OnPropertyGroupChanged(PropertyGroupControl sender, PropertyEntry entry, string newValue) {
            if (PropertyGroupChanged != null) {
                PropertyGroupChanged(sender, entry, newValue);
            }
        }

        private void OnPropertyEntryAdded(PropertyGroupControl sender, PropertyEntry entry, string newValue) {
            if (PropertyEntryAdded != null) {
                PropertyEntryAdded(sender, entry, newValue);
            }
        }

        private void OnPropertyEntryDeleted(PropertyGroupControl sender, PropertyEntry entry, string newValue) {
            if (PropertyEntryDeleted != null) {
                PropertyEntryDeleted(sender, entry, newValue);
            }
        }

        /// <summary>
        /// Forwards an editor's change as PropertyGroupChanged with the entry and its current
        /// string value; senders that are not property editors are ignored.
        /// </summary>
        private void Control_PropertyChanged(object sender, EventArgs e) {
            var control = sender as Control;
            if (control != null)
                if (control is IPropertyEntryControl) {
                    OnPropertyGroupChanged(this, (control as IPropertyEntryControl).Data, (control as IPropertyEntryControl).GetValue());
                }
        }

        #endregion

        #region Event handler when PropertyGroup is empty

        public delegate void PropertyGroupDeleteHandler(PropertyGroupControl sender);

        /// <summary>
        /// Raised by the header delete button and when the last row is deleted; removing the
        /// control is left to the listener.
        /// </summary>
        public event PropertyGroupDeleteHandler PropertyGroupDelete;

        private void OnPropertyGroupDelete() {
            if (PropertyGroupDelete != null) {
                PropertyGroupDelete(this);
            }
        }

        #endregion

        #region Delete a single row

        private void btnDeleteEntry_Click(Object sender, EventArgs e) {
            var btn = sender as Button;
            if (btn == null) {
                return;
            }
            DeletePropertyEntry(btn.Tag as Control);
        }

        /// <summary>
        /// Removes the row's label, button and editor, then its dictionary key and its entry in the
        /// group. Removing the last entry raises PropertyGroupDelete instead of restacking; the
        /// horizontal relayout always runs because the widest label may be gone.
        /// </summary>
        private void DeletePropertyEntry(Control propertyEntryControl) {
            if (propertyEntryControl == null) {
                return;
            }

            // Removes the text label and the delete button, if any.
            var tagData = propertyEntryControl.Tag as TagData;
            if (tagData != null) {
                gbProperties.Controls.Remove(tagData.Lbl);
                gbProperties.Controls.Remove(tagData.BtnDelete);
            }

            gbProperties.Controls.Remove(propertyEntryControl);
            var group = Tag as PropertyGroup;
            PropertyEntry entry = (propertyEntryControl as IPropertyEntryControl).Data;

            if (_Dict_UniqueID_Control != null) {
                _Dict_UniqueID_Control.Remove(group.UniqueID + entry.UniqueID);
            }
            group.Properties.Remove(entry);

            if (group.Properties.Count == 0) {
                OnPropertyGroupDelete();

            } else {
                ReLayoutVertically();
            }

            RelayoutHorizontally();

            OnPropertyEntryDeleted(this, entry, null);
        }

        private void bDelete_Click(object sender, EventArgs e) {
            OnPropertyGroupDelete();
        }

        #endregion

        #region Hide Property Entries Upon Filtering  

        /// <summary>
        /// Filters rows by case-sensitive substring. If the group name matches, every row is shown
        /// and true is returned; otherwise each row is shown only if its entry name contains the
        /// filter, and the result is true when at least one row stays visible, so an empty group
        /// returns false.
        /// </summary>
        internal bool ShowHidePropertyEntries(string filter) {
            if (Tag != null && Tag is PropertyGroup) {
                PropertyGroup pg = Tag as PropertyGroup;
                bool show_group = pg.Name != null && pg.Name.Contains(filter);

                if (show_group) {
                    foreach (Control c in gbProperties.Controls) {
                        if (c.Tag != null && c.Tag is TagData) {
                            TagData td = c.Tag as TagData;
                            td.Visible = true;
                            c.Visible = true;
                            td.Lbl.Visible = true;
                        }
                    }

                    ReLayoutVertically();
                    return true;
                }
            }

            bool do_hide = true;
            foreach (Control c in gbProperties.Controls) {
                if (c.Tag != null && c.Tag is TagData) {
                    TagData td = c.Tag as TagData;
                    PropertyEntry pe = (c as IPropertyEntryControl).Data;
                    bool show = pe.Name.Contains(filter);

                    td.Visible = show;
                    c.Visible = show;
                    td.Lbl.Visible = show;
                    do_hide &= !show;
                }
            }

            ReLayoutVertically();

            return !do_hide;
        }

        #endregion

        #region Tag "Store my label"

        /// <summary>
        /// Per-row link stored in each editor's Tag. Visible records the filter result separately
        /// from Control.Visible, which reads false whenever a parent such as the collapsed group
        /// box is hidden.
        /// </summary>
        protected class TagData {
            public System.Windows.Forms.Label Lbl;
            public System.Windows.Forms.Button BtnDelete;
            public bool Visible = true;

            public TagData(System.Windows.Forms.Label lbl, System.Windows.Forms.Button btn) {
                Lbl = lbl;
                BtnDelete = btn;
            }
        }

        #endregion
    }
}
