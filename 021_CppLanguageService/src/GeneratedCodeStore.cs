/*
 * Holds a string-keyed flag map that ignores case, plus a plain data record with a label, summary,
 * aliases, tags and a list of field specs.
 */
using System;
using System.Collections.Generic;

internal class CaseInsensitiveFlagMap : Dictionary<string, bool>
{
    /// <summary>
    /// Keys such as "Debug" and "debug" name one entry, compared under the invariant culture.
    /// </summary>
    public CaseInsensitiveFlagMap() : base(StringComparer.InvariantCultureIgnoreCase) { }
}

public class ManifestData
{
    public string[] Aliases;
    public string[] Tags;
    public string Label;
    public string Summary;
    public List<FieldSpec> Entries = new List<FieldSpec>();

    public struct FieldSpec
    {
        public string ContentType;
        public string[] Values;
        public bool IsRequired;
    }
}
