/*
 * Edit controls for single PropertyEntry values: a text box for strings, a check box for booleans,
 * a combo box for enumerated values and a numeric up-down for integers. Each control keeps its
 * entry. Its constructor sets the entry's default before attaching the caller's handler, so
 * setting the default never calls that handler. Incoming values pass through
 * PropertyEntryValue.StripPrefix. GetValueWithPrefix puts the prefix back through AddPrefix.
 * SetValue and SetDefaultValue return false when the value could not be shown, which only the
 * combo box and the numeric control do.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace BSPEngine
{
    /// <summary>
    /// The per-entry edit controls that PropertyGroupControl lays out. Each takes its entry and the handler to call
    /// when the user changes the value, and starts at the entry's default value.
    /// Values may be given with or without the entry's GNUPrefix; GetValue returns them without it.
    /// </summary>
    static class PropertyEntryValue
    {
        /// <summary>
        /// Strips the prefix only when it is non-empty and present, so with prefix "-O" both "-O2"
        /// and "2" come back as "2"; a null value stays null.
        /// </summary>
        public static string StripPrefix(PropertyEntry entry, string value)
        {
            if (value != null && !string.IsNullOrEmpty(entry.GNUPrefix) && value.StartsWith(entry.GNUPrefix))
                return value.Substring(entry.GNUPrefix.Length);
            return value;
        }

        /// <summary>
        /// The text the value stands for on a command line: prefix + value, or the bare prefix for an empty value
        /// unless OmitPrefixIfEmpty is set.
        /// </summary>
        public static string AddPrefix(PropertyEntry entry, string value)
        {
            if (string.IsNullOrEmpty(value))
                return entry.OmitPrefixIfEmpty ? "" : (entry.GNUPrefix ?? "");
            // A null GNUPrefix concatenates as nothing, so the value comes back bare; with prefix
            // "-O" and value "2" the result is "-O2".
            return entry.GNUPrefix + value;
        }
    }

    public class StringPropertyEntryControl : TextBox, IPropertyEntryControl
    {
        readonly PropertyEntry.String _Entry;

        public StringPropertyEntryControl(PropertyEntry.String entry, EventHandler changed)
        {
            _Entry = entry;
            SetDefaultValue();
            if (changed != null)
                TextChanged += changed;
        }

        public PropertyEntry Data { get { return _Entry; } }

        public bool SetValue(string value)
        {
            // A null value shows as empty text, so GetValue reads it back as "" rather than null.
            Text = PropertyEntryValue.StripPrefix(_Entry, value) ?? "";
            return true;
        }

        public bool SetDefaultValue()
        {
            Text = _Entry.DefaultValue ?? "";
            return true;
        }

        public string GetValue()
        {
            return Text;
        }

        public string GetValueWithPrefix()
        {
            return PropertyEntryValue.AddPrefix(_Entry, GetValue());
        }
    }

    /// <summary>
    /// A check box; its value is the entry's ValueForTrue when checked and empty otherwise.
    /// </summary>
    public class BooleanPropertyEntryControl : CheckBox, IPropertyEntryControl
    {
        readonly PropertyEntry.Boolean _Entry;

        public BooleanPropertyEntryControl(PropertyEntry.Boolean entry, EventHandler changed)
        {
            _Entry = entry;
            SetDefaultValue();
            if (changed != null)
                CheckedChanged += changed;
        }

        public PropertyEntry Data { get { return _Entry; } }

        public bool SetValue(string value)
        {
            // ValueForTrue is accepted with or without the prefix; any other value, null included,
            // unchecks the box.
            Checked = value != null && (value == _Entry.ValueForTrue || PropertyEntryValue.StripPrefix(_Entry, value) == _Entry.ValueForTrue);
            return true;
        }

        public bool SetDefaultValue()
        {
            Checked = _Entry.DefaultValue;
            return true;
        }

        public string GetValue()
        {
            return Checked ? (_Entry.ValueForTrue ?? "") : "";
        }

        public string GetValueWithPrefix()
        {
            if (!Checked)
                return "";
            string value = GetValue();
            // When ValueForTrue already begins with the prefix it is returned unchanged, so prefix
            // "-f" with ValueForTrue "-fno-rtti" gives "-fno-rtti", not "-f-fno-rtti".
            if (!string.IsNullOrEmpty(_Entry.GNUPrefix) && value.StartsWith(_Entry.GNUPrefix))
                return value;
            return PropertyEntryValue.AddPrefix(_Entry, value);
        }
    }

    /// <summary>
    /// A combo box of the entry's suggestions; free text is allowed only when the entry allows it.
    /// </summary>
    public class EnumeratedPropertyEntryControl : ComboBox, IPropertyEntryControl
    {
        readonly PropertyEntry.Enumerated _Entry;

        public EnumeratedPropertyEntryControl(PropertyEntry.Enumerated entry, EventHandler changed)
        {
            _Entry = entry;
            // DropDownList lets the user pick only a suggestion, which is what a fixed list needs.
            DropDownStyle = entry.AllowFreeEntry ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
            if (entry.SuggestionList != null)
                Items.AddRange(entry.SuggestionList);
            SetDefaultValue();
            if (changed != null)
            {
                SelectedIndexChanged += changed;
                // TextUpdate is raised for typed text, which only the DropDown style allows, so
                // the handler is attached to it only then.
                if (entry.AllowFreeEntry)
                    TextUpdate += changed;
            }
        }

        public PropertyEntry Data { get { return _Entry; } }

        public bool SetValue(string value)
        {
            value = PropertyEntryValue.StripPrefix(_Entry, value);
            for (int i = 0; i < Items.Count; i++)
            {
                // The items are the suggestions added in the constructor, and they are matched by
                // InternalValue after the prefix is stripped.
                if ((Items[i] as PropertyEntry.Enumerated.Suggestion).InternalValue == value)
                {
                    SelectedIndex = i;
                    return true;
                }
            }
            // When nothing matches, a fixed list rejects the value and keeps its current
            // selection. A free-entry box instead clears the selection and shows the text.
            if (!_Entry.AllowFreeEntry)
                return false;
            SelectedIndex = -1;
            Text = value ?? "";
            return true;
        }

        public bool SetDefaultValue()
        {
            // A DefaultEntryIndex outside the suggestions, such as -1, selects nothing and reports
            // false.
            if (_Entry.DefaultEntryIndex < 0 || _Entry.DefaultEntryIndex >= Items.Count)
                return false;
            SelectedIndex = _Entry.DefaultEntryIndex;
            return true;
        }

        public string GetValue()
        {
            PropertyEntry.Enumerated.Suggestion s = SelectedItem as PropertyEntry.Enumerated.Suggestion;
            if (s != null)
                return s.InternalValue;
            // When nothing is selected, a fixed list yields "" and a free-entry box yields its
            // typed text.
            return _Entry.AllowFreeEntry ? Text : "";
        }

        public string GetValueWithPrefix()
        {
            return PropertyEntryValue.AddPrefix(_Entry, GetValue());
        }
    }

    public class IntegralPropertyEntryControl : NumericUpDown, IPropertyEntryControl
    {
        readonly PropertyEntry.Integral _Entry;

        public IntegralPropertyEntryControl(PropertyEntry.Integral entry, EventHandler changed)
        {
            _Entry = entry;
            Minimum = entry.MinValue;
            Maximum = entry.MaxValue;
            // An Increment of 0 would make the arrows step by nothing, so 1 is used instead.
            Increment = entry.Increment == 0 ? 1 : entry.Increment;
            SetDefaultValue();
            if (changed != null)
                ValueChanged += changed;
        }

        public PropertyEntry Data { get { return _Entry; } }

        /// <summary>
        /// Returns false, leaving the value as it was, for text that is no number within the entry's range.
        /// </summary>
        public bool SetValue(string value)
        {
            int number;
            // Parsing uses the invariant culture and NumberStyles.Integer, so "-5" and " 12 "
            // parse, while "1,000" and "0x10" fail.
            if (!int.TryParse(PropertyEntryValue.StripPrefix(_Entry, value), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                return false;
            if (number < Minimum || number > Maximum)
                return false;
            Value = number;
            return true;
        }

        public bool SetDefaultValue()
        {
            // The default goes through SetValue, so a default outside MinValue..MaxValue returns
            // false and leaves the value unchanged.
            return SetValue(_Entry.DefaultValue.ToString(CultureInfo.InvariantCulture));
        }

        public string GetValue()
        {
            // The value is formatted in the invariant culture so that SetValue can parse it back.
            return ((int)Value).ToString(CultureInfo.InvariantCulture);
        }

        public string GetValueWithPrefix()
        {
            return PropertyEntryValue.AddPrefix(_Entry, GetValue());
        }
    }
}
