using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BSPEngine
{
    /// <summary>
    /// A list of property groups loaded from XML (load it with PropertyEntry.EntryTypes as the extra types, so the
    /// groups can hold every kind of entry). The editors key entry values by group UniqueID followed by entry UniqueID.
    /// </summary>
    public class PropertyList
    {
        public List<PropertyGroup> PropertyGroups = new List<PropertyGroup>();

        /// <summary>
        /// The position of an entry: the index of its group in PropertyGroups and its index in that group.
        /// </summary>
        public class Address
        {
            public int PropertyGroupIndex;
            public int PropertyEntryIndex;

            public Address(int groupIndex, int entryIndex)
            {
                PropertyGroupIndex = groupIndex;
                PropertyEntryIndex = entryIndex;
            }
        }

        /// <summary>
        /// Appends the groups of another list. A null list adds nothing.
        /// </summary>
        public void Import(PropertyList other)
        {
            if (other == null || other.PropertyGroups == null)
                return;
            if (PropertyGroups == null)
                PropertyGroups = new List<PropertyGroup>();
            PropertyGroups.AddRange(other.PropertyGroups);
        }

        /// <summary>
        /// Finds the entry that a command-line token stands for. A Boolean entry matches its ValueForTrue, a String
        /// entry its default value (with its prefix), any other entry with a prefix matches a token that starts with
        /// the prefix. An exact match wins over a prefix match, a longer prefix over a shorter one. Returns null if
        /// nothing matches.
        /// </summary>
        public Address FindPropertyEntryAddressBasedOnDefaultValue(string value)
        {
            if (value == null || PropertyGroups == null)
                return null;

            Address best = null;
            int bestScore = 0;
            for (int i = 0; i < PropertyGroups.Count; i++)
            {
                if (PropertyGroups[i].Properties == null)
                    continue;
                for (int j = 0; j < PropertyGroups[i].Properties.Count; j++)
                {
                    int score = PropertyGroups[i].Properties[j].MatchCommandLineValue(value);
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = new Address(i, j);
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Finds the entry whose group UniqueID followed by its own UniqueID equals pathID.
        /// </summary>
        public Address FindPropertyEntryAddressBasedOnPathID(string pathID)
        {
            if (pathID == null || PropertyGroups == null)
                return null;

            for (int i = 0; i < PropertyGroups.Count; i++)
            {
                if (PropertyGroups[i].Properties == null)
                    continue;
                for (int j = 0; j < PropertyGroups[i].Properties.Count; j++)
                    if (PropertyGroups[i].UniqueID + PropertyGroups[i].Properties[j].UniqueID == pathID)
                        return new Address(i, j);
            }
            return null;
        }

        /// <summary>
        /// The default value of every entry, keyed by group UniqueID followed by entry UniqueID: a Boolean entry's
        /// ValueForTrue when it is set by default (else ""), an Enumerated entry's default suggestion.
        /// </summary>
        public Dictionary<string, string> GetDefaultPropertyValues()
        {
            var result = new Dictionary<string, string>();
            foreach (var group in PropertyGroups ?? new List<PropertyGroup>())
                foreach (var entry in group.Properties ?? new List<PropertyEntry>())
                {
                    string value;
                    if (entry is PropertyEntry.String str)
                        value = str.DefaultValue;
                    else if (entry is PropertyEntry.Boolean flag)
                        value = flag.DefaultValue ? flag.ValueForTrue : "";
                    else if (entry is PropertyEntry.Integral number)
                        value = number.DefaultValue.ToString();
                    else if (entry is PropertyEntry.Enumerated list && list.SuggestionList != null && list.DefaultEntryIndex >= 0 && list.DefaultEntryIndex < list.SuggestionList.Length)
                        value = list.SuggestionList[list.DefaultEntryIndex].InternalValue;
                    else
                        continue;
                    result[group.UniqueID + entry.UniqueID] = value ?? "";
                }
            return result;
        }
    }

    public class PropertyGroup
    {
        public string Name;
        public string UniqueID;
        public bool CollapsedByDefault;

        /// <summary>
        /// The key the list editor shows the group under; not stored in the XML.
        /// </summary>
        [XmlIgnore]
        public string EffectiveUniqueID;

        public List<PropertyEntry> Properties = new List<PropertyEntry>();

        public PropertyGroup()
        {
        }

        /// <summary>
        /// Copies the group's description but not its entries.
        /// </summary>
        public PropertyGroup(PropertyGroup other)
        {
            Name = other.Name;
            UniqueID = other.UniqueID;
            CollapsedByDefault = other.CollapsedByDefault;
            EffectiveUniqueID = other.EffectiveUniqueID;
        }
    }

    /// <summary>
    /// One editable setting. On a command line its value is written after GNUPrefix (e.g. "-O" + "2"); an empty value
    /// gives the bare prefix unless OmitPrefixIfEmpty is set.
    /// </summary>
    public abstract class PropertyEntry
    {
        public string Name;
        public string UniqueID;
        public string Description;
        public string GNUPrefix;
        public bool OmitPrefixIfEmpty;

        /// <summary>
        /// The entry kinds, for XmlSerializer's extra types.
        /// </summary>
        public static readonly Type[] EntryTypes = new Type[] { typeof(String), typeof(Boolean), typeof(Integral), typeof(Enumerated) };

        /// <summary>
        /// The texts a search filter is matched against.
        /// </summary>
        public virtual List<string> GetSearchableFields()
        {
            List<string> result = new List<string>();
            foreach (string s in new string[] { Name, UniqueID, Description, GNUPrefix })
                if (!string.IsNullOrEmpty(s))
                    result.Add(s);
            return result;
        }

        /// <summary>
        /// How well a command-line token fits this entry: 0 = not at all, otherwise the higher the better.
        /// </summary>
        internal virtual int MatchCommandLineValue(string value)
        {
            if (!string.IsNullOrEmpty(GNUPrefix) && value.StartsWith(GNUPrefix))
                return GNUPrefix.Length;
            return 0;
        }

        public class String : PropertyEntry
        {
            public string DefaultValue;

            internal override int MatchCommandLineValue(string value)
            {
                if (DefaultValue != null && (GNUPrefix + DefaultValue) == value)
                    return int.MaxValue;
                return base.MatchCommandLineValue(value);
            }
        }

        public class Boolean : PropertyEntry
        {
            public bool DefaultValue;

            /// <summary>
            /// The command-line text the entry stands for when it is set.
            /// </summary>
            public string ValueForTrue;

            internal override int MatchCommandLineValue(string value)
            {
                return (ValueForTrue != null && (value == ValueForTrue || value == GNUPrefix + ValueForTrue)) ? int.MaxValue : 0;
            }
        }

        public class Integral : PropertyEntry
        {
            public int DefaultValue;
            public int MinValue;
            public int MaxValue = int.MaxValue;
            public int Increment = 1;

            internal override int MatchCommandLineValue(string value)
            {
                int dummy;
                if (!string.IsNullOrEmpty(GNUPrefix) && value.StartsWith(GNUPrefix) && int.TryParse(value.Substring(GNUPrefix.Length), out dummy))
                    return GNUPrefix.Length;
                return 0;
            }
        }

        public class Enumerated : PropertyEntry
        {
            public class Suggestion
            {
                public string UserFriendlyName;
                public string InternalValue;

                public override string ToString()
                {
                    return UserFriendlyName ?? InternalValue;
                }
            }

            public Suggestion[] SuggestionList;
            public bool AllowFreeEntry;
            public int DefaultEntryIndex;

            public override List<string> GetSearchableFields()
            {
                List<string> result = base.GetSearchableFields();
                if (SuggestionList != null)
                    foreach (Suggestion s in SuggestionList)
                        if (!string.IsNullOrEmpty(s.ToString()))
                            result.Add(s.ToString());
                return result;
            }

            internal override int MatchCommandLineValue(string value)
            {
                if (SuggestionList != null)
                    foreach (Suggestion s in SuggestionList)
                        if (!string.IsNullOrEmpty(s.InternalValue) && GNUPrefix + s.InternalValue == value)
                            return int.MaxValue;
                if (!AllowFreeEntry)
                    return 0;
                return base.MatchCommandLineValue(value);
            }
        }
    }
}
