/*
 * Shows a scrollable, read-only preview of a PropertyList by drawing shared, hidden template
 * controls into bitmaps instead of hosting one control per property, and lets the user drag out a
 * group or a single entry as a PropertyGroup copy. SetTemplate or ShowHidePropertyGroups first
 * fills _FilterVisibilities with one flag per group and per entry. CalculateVerticalPlacements
 * then turns the visible items into placements and a scroll height. Paint, hit testing and
 * dragging all read those placements, so they must be rebuilt whenever the list or the filter
 * changes. The hover state decides which group or entry is drawn enabled; everything else is drawn
 * disabled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BSPEngine
{
  /// <summary>
  /// A fake version of PropertyListEditor (because *this* is the one that you can draw on). :p
  /// </summary>
  public partial class DummyPropertyListEditor : UserControl
  {
    public PropertyList Properties { get { return _Properties; } }

    public DummyPropertyListEditor()
    {
      InitializeComponent();

      // The template controls are sized once to their preferred heights, and these heights become
      // the entry heights in the layout, so the drawn controls match the computed placements. All
      // of them start disabled so that entries paint greyed unless hovered.
      _DummyCheckBox.Height = _DummyCheckBox.PreferredSize.Height;
      _DummyLabel.Height = _DummyLabel.PreferredHeight;
      _DummyCheckBox.Enabled = _DummyComboBox.Enabled = _DummyGroupControl.Enabled = _DummyLabel.Enabled = _DummyNud.Enabled =
        _DummyTextBox.Enabled = false;

      // All drawing goes through the Paint handler with double buffering; EnableNotifyMessage is
      // what makes OnNotifyMessage below receive messages at all.
      this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      this.SetStyle(ControlStyles.EnableNotifyMessage, true);
    }

    protected override void OnNotifyMessage(Message m)
    {
      if (m.Msg != 0x14)
        base.OnNotifyMessage(m);
    }

    /// <summary>
    /// Sets the preferences in the control. Everything else is supposed to be handled internally.
    /// </summary>
    public void SetTemplate(PropertyList propertyList)
    {
      // _Properties is cleared first, so a null list or one with no groups leaves the control with
      // no properties and returns before any layout work.
      _Properties = null;

      if (propertyList == null || propertyList.PropertyGroups.Count == 0)
        return;

      _Properties = propertyList;
      // A null filter marks every group and entry visible before the layout pass.
      CalculateFilterVisibilities(null);
      int totalHeight = CalculateVerticalPlacements();
      this.AutoScrollMinSize = new Size(0, totalHeight);
    }

    /// <summary>
    /// Calculates the control's required height (in temporary units).
    /// </summary>
    protected int CalculateVerticalPlacements()
    {
      // Rebuilds the placements from _FilterVisibilities, which must already match _Properties
      // group for group and entry for entry. Group Y values are absolute content coordinates
      // starting at Padding.Top; entry Y values are relative to the group's top and start below
      // the 28-pixel header area of _GROUP_INNER_PADDING.
      _VisiblePropertyGroups.Clear();
      int upperBound = Padding.Top; //upper bound of the region to be occupied

      for (int i = 0; i < _Properties.PropertyGroups.Count; i++)
      {
        if (_FilterVisibilities[i].Visible)
        {
          _VisiblePropertyGroups.Add(new GroupControlPlacement() { Index = i, Y = upperBound });

          int iupb = _GROUP_INNER_PADDING.Top; //inner height
          for (int j = 0; j < _Properties.PropertyGroups[i].Properties.Count; j++)
          {
            if (_FilterVisibilities[i].EntryVisible[j])
            {
              int entryHeight = CalculatePropertyEntryHeight(_Properties.PropertyGroups[i].Properties[j]);
              _VisiblePropertyGroups[_VisiblePropertyGroups.Count - 1].EntryPlacements.Add(new GroupControlPlacement() { Index = j, Height = entryHeight, Y = iupb });
              iupb += entryHeight + _DIST_BETWEEN_ENTRIES;
            }
          }

          // The spacing added after the last entry is taken back and the bottom inner padding is
          // added. Example: entries 20 and 17 high get Y 28 and 57 and iupb ends at 83, so the
          // height is 83 - 9 + 6 = 80; a group with no visible entries is 28 - 9 + 6 = 25 high.
          int acceptedHeight = iupb - _DIST_BETWEEN_ENTRIES + _GROUP_INNER_PADDING.Bottom;
          _VisiblePropertyGroups[_VisiblePropertyGroups.Count - 1].Height = acceptedHeight;
          upperBound += acceptedHeight + _DIST_BETWEEN_GROUPS;
        }
      }

      // The trailing group gap is trimmed the same way. One 80-high group with Padding 3 gives
      // upperBound 3 + 80 + 6 = 89 and a result of 89 - 6 + 3 = 86; no visible groups give 3 - 6 +
      // 3 = 0.
      return upperBound - _DIST_BETWEEN_GROUPS + Padding.Bottom;
    }

    /// <summary>
    /// Rebuilds _FilterVisibilities so that index i matches PropertyGroups[i] and each EntryVisible
    /// list matches that group's Properties; the layout, paint and drag code index these lists in
    /// parallel.
    /// </summary>
    protected void CalculateFilterVisibilities(string filter)
    {
      _FilterVisibilities.Clear();

      if (String.IsNullOrEmpty(filter))
      {
        if (_Properties.PropertyGroups != null)
        {
          foreach (PropertyGroup cat in _Properties.PropertyGroups)
          {
            _FilterVisibilities.Add(new FilterVisibility() { Visible = true });
            if (cat.Properties != null)
              foreach (PropertyEntry prop in cat.Properties)
                _FilterVisibilities[_FilterVisibilities.Count - 1].EntryVisible.Add(true);
          }
        }
      }
      else
      {
        if (_Properties.PropertyGroups != null)
          for (int i = 0; i < _Properties.PropertyGroups.Count; i++)
          {
            _FilterVisibilities.Add(new FilterVisibility() { Visible = true });
            // ShowHidePropertyGroup appends entry flags to the last item in the list, so it must
            // run right after this Add.
            ShowHidePropertyGroup(i, filter);
          }
      }
    }

    /// <summary>
    /// Returns the widest label text among all the group's entries, hidden or not, rounded up to
    /// whole pixels; a group with no entries gives 0. Every label in the group gets this width so
    /// the controls line up.
    /// </summary>
    protected static int CalculateMaxLabelWidth(Graphics graphics, PropertyGroup group, Font font)
    {
      int max = 0;
      foreach (PropertyEntry entry in group.Properties)
      {
        int currentW = (int)Math.Ceiling(graphics.MeasureString(entry.Name, font).Width);
        if (currentW > max)
          max = currentW;
      }

      return max;
    }

    /// <summary>
    /// Matching ignores case. A group whose name contains the filter shows all its entries;
    /// otherwise each entry is tested, and the group stays visible only if at least one entry
    /// matched.
    /// </summary>
    protected void ShowHidePropertyGroup(int index, string filter)
    {
      string filterLower = filter.ToLowerInvariant();
      PropertyGroup group = _Properties.PropertyGroups[index];

      if (group.Name.ToLowerInvariant().Contains(filterLower))
      {
        _FilterVisibilities[index].Visible = true;
        if (group.Properties != null)
          foreach (PropertyEntry prop in group.Properties)
            _FilterVisibilities[_FilterVisibilities.Count - 1].EntryVisible.Add(true);
      }
      else
      {
        bool any = false;

        for (int i = 0; i < group.Properties.Count; i++)
        {
          PropertyEntry entry = group.Properties[i];
          _FilterVisibilities[_FilterVisibilities.Count - 1].EntryVisible.Add(ShowHidePropertyEntry(entry, filterLower));
          // Reads back the flag that was just appended for entry i.
          any |= _FilterVisibilities[_FilterVisibilities.Count - 1].EntryVisible[_FilterVisibilities[_FilterVisibilities.Count - 1].EntryVisible.Count - 1];
        }
        _FilterVisibilities[index].Visible = any;
      }
    }

    protected bool ShowHidePropertyEntry(PropertyEntry entry, string lowCaseFilter)
    {
      // An entry matches when any of its searchable fields contains the lowercased filter; Find
      // returns null when none does, which gives false.
      List<string> searchables = entry.GetSearchableFields();
      string found = searchables.Find(searchable => searchable.ToLower().Contains(lowCaseFilter));

      return !String.IsNullOrEmpty(found);
    }

    /// <summary>
    /// Recomputes visibility and placements for the new filter, resizes the scroll area and
    /// repaints; a null or empty filter shows everything.
    /// </summary>
    public void ShowHidePropertyGroups(string filter)
    {
      CalculateFilterVisibilities(filter);
      int totalHeight = CalculateVerticalPlacements();
      this.AutoScrollMinSize = new Size(0, totalHeight);
      this.Invalidate();
    }

    /// <summary>
    /// An entry is as tall as the template control that draws it. An unknown entry type gets height
    /// 0 but still gets a placement and the spacing after it.
    /// </summary>
    protected int CalculatePropertyEntryHeight(PropertyEntry entry)
    {
      if (entry is PropertyEntry.String)
        return _DummyTextBox.Height;

      if (entry is PropertyEntry.Boolean)
        return _DummyCheckBox.Height;

      if (entry is PropertyEntry.Integral)
        return _DummyNud.Height;

      if (entry is PropertyEntry.Enumerated)
        return _DummyComboBox.Height;

      return 0;
    }

    private void DummyPropertyListEditor_Paint(object sender, PaintEventArgs e)
    {
      // Converts the visible client area to absolute content coordinates. When the view is
      // scrolled down by 50 pixels, DisplayRectangle.Y is -50, so upper_abs is 50 and lower_abs is
      // 50 plus the client height.
      Rectangle dr = DisplayRectangle;
      int upper_abs = -dr.Y + ClientRectangle.Y;
      int lower_abs = upper_abs + ClientRectangle.Height; //above the lower bound everything should be skipped

      foreach (GroupControlPlacement grp_pl in _VisiblePropertyGroups)
      {
        if (grp_pl.Y + grp_pl.Height < upper_abs) //quick check if the group is above the upper bound
          continue;
        // Groups are laid out from top to bottom, so the first group below the view ends the loop.
        if (grp_pl.Y > lower_abs) //if the group is below the lower bound, we should stop
          return;

        int i_grp = grp_pl.Index;
        PropertyGroup grp = _Properties.PropertyGroups[i_grp];

        // When a group header is hovered with no entry under the cursor, all template controls are
        // enabled while this group is drawn and disabled again right after, so the whole group
        // paints as active.
        if (i_grp == _HoveredPropertyGroupIndex && _HoveredPropertyEntryIndex < 0)
          _DummyCheckBox.Enabled = _DummyComboBox.Enabled = _DummyGroupControl.Enabled = _DummyLabel.Enabled = _DummyNud.Enabled = _DummyTextBox.Enabled = true;

        DrawPropertyGroup(e.Graphics, grp, grp_pl, Padding.Left, DisplayRectangle.Width, upper_abs, lower_abs);

        if (i_grp == _HoveredPropertyGroupIndex && _HoveredPropertyEntryIndex < 0)
          _DummyCheckBox.Enabled = _DummyComboBox.Enabled = _DummyGroupControl.Enabled = _DummyLabel.Enabled = _DummyNud.Enabled = _DummyTextBox.Enabled = false;
      }
    }

    protected void DrawPropertyGroup(Graphics g, PropertyGroup group, GroupControlPlacement grp_pl, int x, int width, int upper_abs_y, int lower_abs_y)
    {
      try
      {
        // The group frame is drawn into a bitmap of the group's full height, the visible entries
        // are drawn on top of it, and the bitmap is copied to the screen in one step. Any
        // exception in this is caught, and the group is then not drawn in this paint.
        Bitmap groupBm = new Bitmap(width, grp_pl.Height);
        _DummyGroupControl.Size = groupBm.Size;
        _DummyGroupControl.Text = group.Name;
        _DummyGroupControl.DrawToBitmap(groupBm, new Rectangle(new Point(), groupBm.Size));

        int labelWidth = CalculateMaxLabelWidth(g, group, Font); //every entry's label will have this width
        // Inside the group the label sits at the left inner padding and the control follows it.
        // Example: labelWidth 60 gives controlX = 3 + 60 + 9 = 72 and a control width of width - 3
        // - 3 - 60 - 9.
        int controlX = _GROUP_INNER_PADDING.Left + labelWidth + _DIST_BETWEEN_ENTRIES; //where does the entrie's control begin

        for (int i = 0; i < grp_pl.EntryPlacements.Count; i++)
        {
          if (grp_pl.Y + grp_pl.EntryPlacements[i].Y + grp_pl.EntryPlacements[i].Height < upper_abs_y) //quick check if the entry is above the upper bound
            continue;
          if (grp_pl.Y + grp_pl.EntryPlacements[i].Y > lower_abs_y) //if the entry is below the lower bound, everything after it should be skipped
            break;

          DrawPropertyEntry(groupBm, group.Properties[grp_pl.EntryPlacements[i].Index], grp_pl.EntryPlacements[i],
            controlX, labelWidth, width - _GROUP_INNER_PADDING.Left - _GROUP_INNER_PADDING.Right - labelWidth - _DIST_BETWEEN_ENTRIES,
            grp_pl.Index == _HoveredPropertyGroupIndex && i == _HoveredPropertyEntryIndex
            );
        }

        // Maps the absolute group Y back to client coordinates, minus Padding.Top; the first
        // group, at Y 3, lands at 0 when the view is not scrolled.
        g.DrawImage(groupBm, new Point(x, grp_pl.Y - Padding.Top + DisplayRectangle.Y - ClientRectangle.Y));
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Loads the entry's default value into the matching template control, then draws the label to
    /// the left of x and the control at x into the group bitmap. enabled turns the label and the
    /// control on for this one entry only.
    /// </summary>
    protected void DrawPropertyEntry(Bitmap bm, PropertyEntry entry, GroupControlPlacement entry_pl, int x, int labelWidth, int controlWidth, bool enabled)
    {
      Control with = null;
      // y_shift moves the label down relative to its control so the text lines up: 3 for text and
      // combo boxes, 1 for check boxes, 2 for numeric boxes.
      int y_shift = 3;
      if (entry is PropertyEntry.String)
      {
        _DummyTextBox.Text = (entry as PropertyEntry.String).DefaultValue;
        with = _DummyTextBox;
      }
      else
        if (entry is PropertyEntry.Boolean)
        {
          y_shift = 1;
          _DummyCheckBox.Checked = (entry as PropertyEntry.Boolean).DefaultValue;
          with = _DummyCheckBox;
        }
        else
          if (entry is PropertyEntry.Integral)
          {
            y_shift = 2;
            PropertyEntry.Integral integral = entry as PropertyEntry.Integral;
            _DummyNud.Maximum = integral.MaxValue;
            _DummyNud.Minimum = integral.MinValue;
            // A zero Increment on the entry is drawn as 1.
            _DummyNud.Increment = integral.Increment == 0 ? 1 : integral.Increment;
            _DummyNud.Value = integral.DefaultValue;
            with = _DummyNud;
          }
          else
            if (entry is PropertyEntry.Enumerated)
            {
              PropertyEntry.Enumerated enumerated = entry as PropertyEntry.Enumerated;
              _DummyComboBox.DropDownStyle = enumerated.AllowFreeEntry ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
              with = _DummyComboBox;
            }

      _DummyLabel.Text = entry.Name;
      if (enabled)
        _DummyLabel.Enabled = true;
      _DummyLabel.Width = labelWidth;
      _DummyLabel.DrawToBitmap(bm, new Rectangle(new Point(x - labelWidth - _DIST_BETWEEN_ENTRIES, entry_pl.Y + y_shift), new Size(labelWidth, _DummyLabel.Height)));
      if (enabled)
        _DummyLabel.Enabled = false;
      if (with != null)
      {
        with.Width = controlWidth;
        if (enabled)
          with.Enabled = true;
        with.DrawToBitmap(bm, new Rectangle(new Point(x, entry_pl.Y), new Size(controlWidth, with.Height)));
        // The template combo box holds no items, so the default choice's text is drawn over it by
        // hand. It uses UserFriendlyName, or InternalValue when that is null, and is centred by
        // the height difference to the label. An out-of-range DefaultEntryIndex draws no text.
        if (with is ComboBox)
        {
          PropertyEntry.Enumerated enumerated = entry as PropertyEntry.Enumerated;
          if (enumerated.SuggestionList != null && enumerated.DefaultEntryIndex >= 0 && enumerated.DefaultEntryIndex < enumerated.SuggestionList.Length)
          {
            string defaultText = enumerated.SuggestionList[enumerated.DefaultEntryIndex].UserFriendlyName == null ?
              enumerated.SuggestionList[enumerated.DefaultEntryIndex].InternalValue : enumerated.SuggestionList[enumerated.DefaultEntryIndex].UserFriendlyName;
            Graphics.FromImage(bm).DrawString(defaultText, with.Font, with.Enabled ? SystemBrushes.ControlText : SystemBrushes.GrayText, new Rectangle(
              new Point(x + 2, entry_pl.Y + (with.Height - _DummyLabel.Height) / 2), with.ClientRectangle.Size)
            );
          }
        }
        if (enabled)
          with.Enabled = false;
      }
    }

    /// <summary>
    /// Ignores the indices and repaints the whole control.
    /// </summary>
    protected void DrawSelectedPropertyEntry(int prevGroupIndex, int prevEntryIndex, int currentGroupIndex, int currentEntryIndex)
    {
      Invalidate();
    }

    /// <summary>
    /// Looks up a group's placement by its index in PropertyGroups and, when entryIndex is 0 or
    /// more, the placement of that entry inside it. Either half is null when the item is hidden or
    /// not found.
    /// </summary>
    protected KeyValuePair<GroupControlPlacement, GroupControlPlacement> FindGroupControlPlacement(int groupIndex, int entryIndex)
    {
      if (_VisiblePropertyGroups == null || _VisiblePropertyGroups.Count == 0)
        return new KeyValuePair<GroupControlPlacement, GroupControlPlacement>(null, null);

      GroupControlPlacement groupPlacement = null;
      foreach (GroupControlPlacement grp_pl in _VisiblePropertyGroups)
      {
        if (grp_pl.Index == groupIndex)
        {
          groupPlacement = grp_pl;
          break;
        }
      }

      GroupControlPlacement entryPlacement = null;
      if (entryIndex >= 0 && groupPlacement != null && groupPlacement.EntryPlacements != null)
        foreach (GroupControlPlacement entry_pl in groupPlacement.EntryPlacements)
        {
          if (entry_pl.Index == entryIndex)
          {
            entryPlacement = entry_pl;
            break;
          }
        }
      return new KeyValuePair<GroupControlPlacement, GroupControlPlacement>(groupPlacement, entryPlacement);
    }

    /// <summary>
    /// Converts a client point to absolute content coordinates using the current scroll offset.
    /// </summary>
    protected Point TranslateFromWindowCoordsToAbsoluteCoords(Point pt)
    {
      Rectangle dr = DisplayRectangle;
      pt.X = -dr.X + pt.X;
      pt.Y = -DisplayRectangle.Y + pt.Y;
      return pt;
    }

    /// <summary>
    /// Builds the drag payload from the hover state: a new PropertyGroup made from the hovered
    /// group, holding either just the hovered entry or, when the header is hovered, every entry
    /// visible under the current filter. Without a valid hovered group the payload is null.
    /// </summary>
    protected void FindAndAssignDraggedPropertyGroup(Point loc)
    {
      if (_HoveredPropertyGroupIndex >= 0 && _Properties != null && _Properties.PropertyGroups.Count > _HoveredPropertyGroupIndex)
      {
        PropertyGroup grp = _Properties.PropertyGroups[_HoveredPropertyGroupIndex];
        _DraggedPropertyGroup = new PropertyGroup(grp);
        if (_HoveredPropertyEntryIndex >= 0)
          _DraggedPropertyGroup.Properties.Add(grp.Properties[_HoveredPropertyEntryIndex]);
        else
          for (int i = 0; i < grp.Properties.Count; i++)
            if (_FilterVisibilities[_HoveredPropertyGroupIndex].EntryVisible[i])
              _DraggedPropertyGroup.Properties.Add(grp.Properties[i]);
      }
      else
        _DraggedPropertyGroup = null;
    }

    /// <summary>
    /// Finds the first visible group whose bottom is at or below the cursor's absolute Y, so a
    /// point in the gap above a group counts as that group and a point below all groups hovers
    /// nothing. An entry is hovered when the point lies within its span widened by
    /// _ENTRY_SELECTION_MARGIN.
    /// </summary>
    protected void FindAndAssignPropertyGroupIndexUnderCursor(Point cursorLoc)
    {
      _HoveredPropertyGroupIndex = -1;
      _HoveredPropertyEntryIndex = -1;

      int upperBound = -DisplayRectangle.Y + cursorLoc.Y;
      foreach (GroupControlPlacement grp_pl in _VisiblePropertyGroups)
        if (upperBound <= grp_pl.Y + grp_pl.Height)
        {
          _HoveredPropertyGroupIndex = grp_pl.Index;
          if (grp_pl.EntryPlacements == null)
            break;
          foreach (GroupControlPlacement entry_pl in grp_pl.EntryPlacements)
            if (grp_pl.Y + entry_pl.Y - _ENTRY_SELECTION_MARGIN.Top <= upperBound && upperBound <= grp_pl.Y + entry_pl.Y + entry_pl.Height + _ENTRY_SELECTION_MARGIN.Bottom)
            {
              _HoveredPropertyEntryIndex = entry_pl.Index;
              break;
            }

          break;
        }
    }

    private void DummyPropertyListEditor_MouseDown(object sender, MouseEventArgs e)
    {
      // The drag payload is fixed when the button is pressed, from the hover state at that moment.
      _MouseDown = true;
      FindAndAssignDraggedPropertyGroup(e.Location);
    }

    private void DummyPropertyListEditor_MouseLeave(object sender, EventArgs e)
    {
      _MouseDown = false;
      _DraggedPropertyGroup = null;

      int prevGrpIndex = _HoveredPropertyGroupIndex;
      int prevEntIndex = _HoveredPropertyEntryIndex;
      _HoveredPropertyGroupIndex = -1;
      _HoveredPropertyEntryIndex = -1;
      DrawSelectedPropertyEntry(prevGrpIndex, prevEntIndex, _HoveredPropertyGroupIndex, _HoveredPropertyEntryIndex);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
      base.OnMouseUp(e);
      _MouseDown = false;
      _DraggedPropertyGroup = null;
    }

    private void DummyPropertyListEditor_MouseMove(object sender, MouseEventArgs e)
    {
      // While a button is held, each mouse move starts a copy drag of the payload, and the hover
      // state is not updated.
      if (_MouseDown)
        DoDragDrop(_DraggedPropertyGroup, DragDropEffects.Copy);
      else
      {
        int prevGrpIndex = _HoveredPropertyGroupIndex;
        int prevEntIndex = _HoveredPropertyEntryIndex;
        FindAndAssignPropertyGroupIndexUnderCursor(e.Location);
        DrawSelectedPropertyEntry(prevGrpIndex, prevEntIndex, _HoveredPropertyGroupIndex, _HoveredPropertyEntryIndex);
      }
    }

    private void DummyPropertyListEditor_SizeChanged(object sender, EventArgs e)
    {
      Invalidate();
    }
  }

  partial class DummyPropertyListEditor
  {
    /// <summary>
    /// Serves both groups and entries. For a group, Index points into PropertyGroups, Y is absolute
    /// and EntryPlacements lists its visible entries. For an entry, Index points into the group's
    /// Properties, Y is relative to the group's top and EntryPlacements stays empty.
    /// </summary>
    protected class GroupControlPlacement
    {
      public int Index;
      public int Y, Height;

      public List<GroupControlPlacement> EntryPlacements = new List<GroupControlPlacement>();
    }

    protected class FilterVisibility
    {
      public bool Visible;
      public List<bool> EntryVisible = new List<bool>();
    }

    protected PropertyList _Properties;
    /// <summary>
    /// Holds one FilterVisibility per group, in PropertyGroups order; _VisiblePropertyGroups holds
    /// placements for visible groups only, from top to bottom.
    /// </summary>
    protected List<FilterVisibility> _FilterVisibilities = new List<FilterVisibility>();
    protected List<GroupControlPlacement> _VisiblePropertyGroups = new List<GroupControlPlacement>();

    /// <summary>
    /// These template controls are not added to Controls here; they are set up again and drawn to
    /// bitmaps for each entry.
    /// </summary>
    protected PropertyGroupControl _DummyGroupControl = new PropertyGroupControl();
    protected Label _DummyLabel = new Label();
    protected CheckBox _DummyCheckBox = new CheckBox();
    protected ComboBox _DummyComboBox = new ComboBox();
    protected TextBox _DummyTextBox = new TextBox();
    protected NumericUpDown _DummyNud = new NumericUpDown();

    /// <summary>
    /// -1 means nothing is hovered; an entry index of -1 with a valid group index means the group's
    /// header area is hovered.
    /// </summary>
    protected int _HoveredPropertyGroupIndex = -1;
    protected int _HoveredPropertyEntryIndex = -1;
    protected bool _MouseDown;
    protected PropertyGroup _DraggedPropertyGroup;

    protected static int _DIST_BETWEEN_ENTRIES = 9, _DIST_BETWEEN_GROUPS = 6;
    protected static Padding _GROUP_INNER_PADDING = new Padding(3, 28, 3, 6);
    /// <summary>
    /// Widens each entry's hover area by half the entry gap (9 / 2 = 4 pixels) above and below,
    /// which nearly closes the space between neighbouring entries.
    /// </summary>
    protected static Padding _ENTRY_SELECTION_MARGIN = new Padding(0, _DIST_BETWEEN_ENTRIES / 2, 0, _DIST_BETWEEN_ENTRIES / 2);

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private System.ComponentModel.IContainer components;

    #region Designer code

    private void InitializeComponent()
    {
      this.SuspendLayout();
      // 
      // DummyPropertyListEditor
      // 
      this.AutoScroll = true;
      this.Name = "DummyPropertyListEditor";
      this.Padding = new System.Windows.Forms.Padding(3);
      this.SizeChanged += new System.EventHandler(this.DummyPropertyListEditor_SizeChanged);
      this.Paint += new System.Windows.Forms.PaintEventHandler(this.DummyPropertyListEditor_Paint);
      this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.DummyPropertyListEditor_MouseDown);
      this.MouseLeave += new System.EventHandler(this.DummyPropertyListEditor_MouseLeave);
      this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.DummyPropertyListEditor_MouseMove);
      this.ResumeLayout(false);

    }

    #endregion
  }
}
