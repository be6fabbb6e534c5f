using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Windows.Forms;

namespace BSPEngine
{
    public partial class SelectedCommandLinePropertyListEditControl : UserControl
    {
        /// <summary>
        /// The separator used between group-text-values
        /// </summary>
        protected const string _Separator = " ";

        /// <summary>
        /// The start of a text value that is not necessarily surrounded by single-quotes
        /// </summary>
        protected const string _CommandStart = "-";

        /// <summary>
        /// Dictionary linking the command line text to the property entry
        /// </summary>
        private OrderedDictionary _DictCommandLineToPropertyEntry = new OrderedDictionary();

        /// <summary>
        /// Latest used _PropertyList
        /// </summary>
        private PropertyList _AllProperties = null;

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public PropertyList AllProperties
        {
            set
            {
                // The list editor and the text parser in txtCommandLine_TextChanged both read this
                // set. There is no getter, so it can only be written from outside.
                this.spleProperties.AvailableProperties = value;
                this._AllProperties = value;
            }
        }
        /// <summary>
        /// _TextIsBeingChangedFromCode
        /// </summary>
        private bool _TextIsBeingChangedFromCode = false;

        /// <summary>
        /// _PropertiesAreBeingChangedFromCode
        /// </summary>
        private bool _PropertiesAreBeingChangedFromCode = false;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public string CommandLine
        {
            get { return this.txtCommandLine.Text; }
            set { this.txtCommandLine.Text = value; }
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public SelectedCommandLinePropertyListEditControl()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Returns the command line value from the specified dictionary using the specified command line value
        /// </summary>
        /// <param name="group">The group</param>
        /// <param name="entry">The property entry</param>
        /// <param name="values">The values dictionary from which to fetch possible values</param>
        /// <returns>The prefixed value, or an empty string if no value is present</returns>
        protected static string GetCommandLineValue(PropertyGroup group, PropertyEntry entry, Dictionary<string, string> values)
        {
            // The lookup key is the group ID followed by the entry ID, e.g. "g1" + "e1" gives
            // "g1e1". If no value is selected, the result is "" and no prefix is added.
            string ret = "";
            string val;
            if (values.TryGetValue(group.UniqueID + entry.UniqueID, out val))
            {
                if (entry.GNUPrefix != null)
                {
                    ret += entry.GNUPrefix;
                }
                ret += val;
            }
            return ret;
        }
        /// <summary>
        /// If the command contains no value, add the GNUPrefix if needed
        /// </summary>
        protected static string AddGNUPrefixIfNeeded(PropertyEntry entry, string value)
        {
            // An empty value becomes the bare prefix unless OmitPrefixIfEmpty is set. A non-empty
            // value gets the prefix only if it does not already start with it: with prefix "-O",
            // "2" becomes "-O2" and "-O2" stays "-O2".
            if (string.IsNullOrEmpty(value))
            {
                if (!string.IsNullOrEmpty(entry.GNUPrefix) && !entry.OmitPrefixIfEmpty)
                {
                    value = entry.GNUPrefix;
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(entry.GNUPrefix))
                {
                    if (!value.StartsWith(entry.GNUPrefix))
                    {
                        value = entry.GNUPrefix + value;
                    }
                }
            }
            return value;
        }
        /// <summary>
        /// Find the line of text in which the specified entry is contained
        /// </summary>
        protected string FindKeyFromDictionary(PropertyEntry entry)
        {
            string key = null;
            // Returns null for an empty dictionary. Entries are compared by reference.
            if (this._DictCommandLineToPropertyEntry == null || this._DictCommandLineToPropertyEntry.Keys.Count == 0)
            {
                return key;
            }
            foreach (object keyname in this._DictCommandLineToPropertyEntry.Keys)
            {
                PropertyEntry entryInDict = null;
                key = keyname as string;
                if (this._DictCommandLineToPropertyEntry.Contains(keyname))
                {
                    entryInDict = this._DictCommandLineToPropertyEntry[keyname] as PropertyEntry;
                }
                if (entryInDict == entry)
                {
                    return key;
                }
            }
            return null;
        }
        /// <summary>
        /// Find the line of text in which the specified entry is contained
        /// </summary>
        protected int FindIndexFromDictionary(PropertyEntry entry)
        {
            int idx = -1;
            if (this._DictCommandLineToPropertyEntry == null || this._DictCommandLineToPropertyEntry.Keys.Count == 0)
            {
                return idx;
            }
            // The dictionary is indexed by position, so the result is the option's place in the
            // text. Returns -1 if the entry is absent.
            for (int temp = 0; temp < this._DictCommandLineToPropertyEntry.Values.Count; temp++)
            {
                PropertyEntry entryInDict = this._DictCommandLineToPropertyEntry[temp] as PropertyEntry;
                if (entryInDict == entry)
                {
                    idx = temp;
                    break;
                }
            }
            return idx;
        }
        /// <summary>
        /// Makes properties from the specified command line
        /// </summary>
        /// <param name="commandLine">The command line on which to base the properties</param>
        /// <param name="currentProperties">The current properties</param>
        /// <param name="allProperties">All properties that may be possible</param>
        /// <param name="values">The currently selected values with their prefixes</param>
        /// <returns>Always false</returns>
        protected bool MakePropertiesFromCommandLine(string commandLine, PropertyList currentProperties, PropertyList allProperties, Dictionary<string, string> values)
        {
            // Runs of spaces collapse: "-a  -b" splits into "-a", "-b". Text rebuilt from the
            // dictionary therefore has single spaces.
            string[] split = commandLine.Split(new string[] { _Separator }, StringSplitOptions.RemoveEmptyEntries);
            List<string> list = new List<string>(split);

            //Go through the commandline and perform value fetching
            for (int temp = 0; temp < list.Count; temp++)
            {
                string entryValue = list[temp];
                //Test multiple values per line
                PropertyEntry found = null;
                // A token equal to an already selected value (prefix included) is skipped, so
                // retyping the text does not select it again.
                if (!values.ContainsValue(entryValue))
                {
                    if ((found = this.spleProperties.AddSelectedPropertyValue(entryValue)) == null)
                    {
                        // An unrecognised token is retried joined with the next token, unless that
                        // one starts with "-". For "-a b", the pair "-a b" is tried.
                        if (temp + 1 < list.Count && !list[temp + 1].StartsWith(_CommandStart))
                        {
                            entryValue = entryValue + " " + list[temp + 1];
                            if ((found = this.spleProperties.AddSelectedPropertyValue(entryValue)) != null)
                            {
                                // After a successful join, the single list item stands for both
                                // tokens. This lets the removal pass below match the joined value.
                                list[temp] = entryValue;
                                list.RemoveAt(temp + 1);
                            }
                        }
                    }

                    // Unrecognised tokens are stored with a null entry, so they survive when the
                    // text is rebuilt from the dictionary.
                    if (!this._DictCommandLineToPropertyEntry.Contains(entryValue))
                    {
                        this._DictCommandLineToPropertyEntry.Add(entryValue, found);
                    }
                }
            }

            //Go through the known setups to find which one has been removed
            foreach (string val in values.Values)
            {
                if (!list.Contains(val))
                {
                    string toThrowOut = null;
                    foreach (string keysss in values.Keys)
                    {
                        if (values[keysss] == val)
                        {
                            toThrowOut = keysss;
                            break;
                        }

                    }
                    this.spleProperties.RemoveSelectedPropertyValue(toThrowOut);
                    this._DictCommandLineToPropertyEntry.Remove(val);
                }
            }
            // The result carries no information.
            return false;
        }
        /// <summary>
        /// Make the command line based on the dictionary 
        /// </summary>
        protected void ChangeCommandLineBasedOnDictionary()
        {
            // Suppresses txtCommandLine_TextChanged, so the text written below is not parsed back
            // into properties. The finally block clears the flag even if the write throws.
            _TextIsBeingChangedFromCode = true;
            try
            {
                string s = "";
                foreach (object o in this._DictCommandLineToPropertyEntry.Keys)
                {
                    // Keys are joined in dictionary order, so the text keeps the order in which
                    // options were added or reinserted.
                    s += o + " ";
                }
                s = s.TrimEnd();

                this.txtCommandLine.Text = s;
            }
            finally
            {
                _TextIsBeingChangedFromCode = false;
            }
        }
        /// <summary>
        /// The command line text is changed
        /// </summary>
        private void txtCommandLine_TextChanged(object sender, EventArgs e)
        {
            if (_TextIsBeingChangedFromCode)
            {
                return;
            }
            // While parsing, events raised by spleProperties return early instead of rewriting the
            // text being parsed.
            _PropertiesAreBeingChangedFromCode = true;
            MakePropertiesFromCommandLine(this.txtCommandLine.Text, this.spleProperties.SelectedProperties, this._AllProperties, this.spleProperties.GetSelectedPropertiesValuesWithPrefixes());
            _PropertiesAreBeingChangedFromCode = false;
        }
        /// <summary>
        /// In the properties GUI, the listeditor changed a value. We now enter the dictionary and retrieve the 
        /// corresponding correct line inside dictionary, which we remove and place back inside the dictionary
        /// as though nothing happened.
        /// At the end of this method, changeCommandLineBasedOnDictionary is called, which will update the text
        /// from the dictionary.
        /// </summary>
        private void spleProperties_SelectedListPropertyChanged(PropertyListEditor sender, PropertyEntry entry, string newValue)
        {
            if (_PropertiesAreBeingChangedFromCode)
            {
                return;
            }

            // The dictionary key is the exact text that appears on the command line, prefix
            // included.
            newValue = AddGNUPrefixIfNeeded(entry, newValue);

            int idx = this.FindIndexFromDictionary(entry);
            if (idx >= 0)
            {
                // Removing and reinserting at the same index keeps the edited option in its place
                // in the text. An empty or blank value only removes it.
                this._DictCommandLineToPropertyEntry.RemoveAt(idx);
                if (!string.IsNullOrEmpty(newValue) && newValue.Trim() != "")
                {
                    this._DictCommandLineToPropertyEntry.Insert(idx, newValue, entry);
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(newValue) && newValue.Trim() != "")
                {
                    // An entry not yet on the command line is appended at the end.
                    this._DictCommandLineToPropertyEntry.Add(newValue, entry);
                }
            }
            this.ChangeCommandLineBasedOnDictionary();
        }
        /// <summary>
        /// Adds a new value to the dictionary and refreshes
        /// </summary>
        private void spleProperties_SelectedListPropertyEntryAdded(PropertyListEditor sender, PropertyEntry entry, string newValue)
        {
            if (_PropertiesAreBeingChangedFromCode)
            {
                return;
            }

            newValue = AddGNUPrefixIfNeeded(entry, newValue);

            // Nothing is shown when the value is empty after prefixing, i.e. there is no prefix or
            // the prefix is omitted when empty.
            if (string.IsNullOrEmpty(newValue) || newValue.Trim() == "")
            {
                return;
            }
            // OrderedDictionary.Add throws ArgumentException if this text is already a key.
            this._DictCommandLineToPropertyEntry.Add(newValue, entry);
            this.ChangeCommandLineBasedOnDictionary();
        }
        /// <summary>
        /// Removes a value from the dictionary and refreshes
        /// </summary>
        private void spleProperties_SelectedListPropertyEntryDeleted(PropertyListEditor sender, PropertyEntry entry, string newValue)
        {
            if (_PropertiesAreBeingChangedFromCode)
            {
                return;
            }

            string foundKey = this.FindKeyFromDictionary(entry);
            if (foundKey != null)
            {
                // The text is refreshed even when the entry was not found.
                this._DictCommandLineToPropertyEntry.Remove(foundKey);
            }
            this.ChangeCommandLineBasedOnDictionary();
        }
        /// <summary>
        /// Adds a group to the dictionary and refreshes
        /// </summary>
        private void spleProperties_SelectedListPropertyGroupAdded(PropertyListEditor sender, PropertyGroup group)
        {
            if (_PropertiesAreBeingChangedFromCode)
            {
                return;
            }

            if (group == null || group.Properties == null || group.Properties.Count == 0)
            {
                return;
            }

            foreach (PropertyEntry entry in group.Properties)
            {
                // Each entry is added with its current selected value. An entry with no value gets
                // "" as its key.
                this._DictCommandLineToPropertyEntry.Add(GetCommandLineValue(group, entry, spleProperties.GetSelectedPropertiesValues()), entry);
            }

            this.ChangeCommandLineBasedOnDictionary();
        }
        /// <summary>
        /// Removes a group from the dictionary and refreshes
        /// </summary>
        private void spleProperties_SelectedListPropertyGroupDeleted(PropertyListEditor sender, PropertyGroup group)
        {
            if (_PropertiesAreBeingChangedFromCode)
            {
                return;
            }
            if (group == null || group.Properties == null || group.Properties.Count == 0)
            {
                return;
            }

            foreach (PropertyEntry entry in group.Properties)
            {
                string foundKey = this.FindKeyFromDictionary(entry);
                if (foundKey != null)
                {
                    this._DictCommandLineToPropertyEntry.Remove(foundKey);
                }
            }
            this.ChangeCommandLineBasedOnDictionary();
        }
    }
}
