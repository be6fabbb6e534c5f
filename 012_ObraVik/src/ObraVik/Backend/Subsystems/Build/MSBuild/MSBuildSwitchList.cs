/*
 * Describes a compiler's MSBuild switches as groups of enum and boolean switches loaded from XML,
 * and writes each switch as an MSBuild property rule element. FillDynamicFields has to run before
 * output for switches marked with a dynamic value list. It scans a toolchain directory for MSP430
 * headers or AVR device-spec files and rewrites CompactValueList from them. Output on each switch
 * then turns its values into EnumProperty/EnumValue or BoolProperty lines, using the enclosing
 * group's InternalName as Category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MeldeTia;
using System.Xml.Serialization;
using System.IO;

namespace ObraVik.Backend.Subsystems.Build.MSBuild
{
    /// <summary>
    /// List of convertible MSBuild switches for a specific compiler
    /// </summary>
    public class MSBuildSwitchList
    {
        public string Name;
        public string Description;
        public MeldeTia.SerializableRegex TargetRegex;
        public SwitchGroup[] Groups;

        /// <summary>
        /// MSBuildSwitchList references all toolchains. To reduce file sizes in the big toolchains, we handle certain common lists of values dynamically rather than storing full device lists in the XML files
        /// </summary>
        public void FillDynamicFields(string directory)
        {
            foreach (var g in Groups)
                foreach (var sw in g.Switches)
                {
                    // Only enum switches marked MSP430MCU or AVRMCU are rewritten; all other
                    // switches keep the values stored in XML.
                    if (sw is Switch.EnumSwitch && (sw as Switch.EnumSwitch).DynamicValueList == DynamicValueListSource.MSP430MCU)
                    {
                        // Starts empty so that missing folders give an empty list rather than an
                        // error. Each header found becomes one value after lowercasing, and only
                        // msp430, cc430 and rf430 names are kept; e.g. MSP430F5529.h turns into
                        // msp430f5529|mmcu=msp430f5529.
                        string[] headers = new string[0];

                        try { headers = Directory.GetFiles(Path.Combine(directory, "include"), "*.h"); }
                        catch { }

                        // Fewer than 200 headers in include is taken as the wrong folder, and
                        // msp430/include is tried instead; if that lookup throws, the first result
                        // is kept.
                        if (headers.Length < 200)
                        {
                            try { headers = Directory.GetFiles(Path.Combine(directory, @"msp430\include"), "*.h"); }
                            catch { }
                        }

                        (sw as Switch.EnumSwitch).CompactValueList = String.Join(";", headers.Select(f => Path.GetFileNameWithoutExtension(f).ToLower())
                                        .Where(d => (d.StartsWith("msp430") || d.StartsWith("cc430") || d.StartsWith("rf430")))
                                        .Select(d => String.Format("{0}|mmcu={1}", d, d)).ToArray());
                    }
                    else if (sw is Switch.EnumSwitch && (sw as Switch.EnumSwitch).DynamicValueList == DynamicValueListSource.AVRMCU)
                    {
                        // Ends up holding the specs-* files of the first GCC version folder under
                        // lib/gcc/avr that has more than 100 of them, or else those of the last
                        // folder visited; an exception stops the scan and keeps what was found so
                        // far. Substring(6) strips the specs- prefix, so specs-atmega328p gives
                        // atmega328p|mmcu=atmega328p.
                        string[] dirs = new string[0];
                        try
                        {
                            foreach (var dir in Directory.GetDirectories(Path.Combine(directory, @"lib\gcc\avr")))
                            {
                                dirs = Directory.GetFiles(Path.Combine(dir, "device-specs"), "specs-*");
                                if (dirs.Length > 100)
                                    break;
                            }

                        }
                        catch { }

                        (sw as Switch.EnumSwitch).CompactValueList = String.Join(";", dirs.Select(f => Path.GetFileNameWithoutExtension(f).ToLower().Substring(6)).Select(d => String.Format("{0}|mmcu={1}", d, d)).ToArray());
                    }

                }
        }

        /// <summary>
        /// None or a null DynamicValueList leaves CompactValueList as stored.
        /// </summary>
        public enum DynamicValueListSource { None, MSP430MCU, AVRMCU }

        /// <summary>
        /// The XmlInclude attributes let the serializer read and write both concrete switch kinds
        /// through the abstract Switch type used in the Switches arrays.
        /// </summary>
        [XmlInclude(typeof(Switch.EnumSwitch))]
        [XmlInclude(typeof(Switch.BooleanSwitch))]
        public abstract class Switch
        {
            public string InternalName;
            public string DisplayName;
            public string Description;
            public bool AffectsIntelliSense;
            public DynamicValueListSource? DynamicValueList;

            public abstract void Output(StreamWriter sw, string prefix, SwitchGroup group);

            public class EnumSwitch : Switch
            {
                /// <summary>
                /// Compact list of "Value;Value2;...", where each value has the format
                ///     "InternalName|Switch", e.g. "Value1|-switch1" or "Value2|-switch2=Value2"
                /// </summary>
                public string CompactValueList;

                /// <summary>
                /// Additional "Value;Value2;..." list of values that have no effect on the toolchain itself but need to be added for IntelliSense" 
                /// </summary>
                public string IntelliSenseValueList;

                public override void Output(StreamWriter sw, string prefix, SwitchGroup group)
                {
                    sw.WriteLine(String.Format("{0}<EnumProperty Name=\"{1}\" DisplayName=\"{2}\" Description=\"{3}\" Category=\"{4}\">", 
                        prefix, InternalName, DisplayName ?? InternalName, Description, group.InternalName)); 
                    // Each ';'-separated entry is Name|Switch with an optional third DisplayName
                    // part. Entries with fewer than two parts, such as the empty string after a
                    // trailing ';', are skipped. E.g. O2|-O2|Optimize writes Name=O2 Switch=-O2
                    // DisplayName=Optimize, and O2|-O2 reuses O2 as DisplayName.
                    foreach (var element in CompactValueList.Split(';'))
                    {
                        var parts = element.Split('|');
                        if (parts.Length >= 2)
                        {
                            string dn = (parts.Length >= 3) ? parts[2] : parts[0];
                            sw.WriteLine(String.Format("{0}\t<EnumValue Name=\"{1}\" Switch=\"{2}\" DisplayName=\"{3}\"/>", prefix, parts[0], parts[1], dn));
                        }
                    }
                    sw.WriteLine(String.Format("{0}</EnumProperty>", prefix));
                }
            }

            public class BooleanSwitch : Switch
            {
                /// <summary>
                /// Value (or null) to use when the MSBuild value is set to true
                /// </summary>
                public string ValueForTrue;

                /// <summary>
                /// Value (or null) to use when the MSBuild value is set to false
                /// </summary>
                public string ValueForFalse;

                public override void Output(StreamWriter sw, string prefix, SwitchGroup group)
                {
                    StringBuilder b = new StringBuilder();
                    b.Append(String.Format("{0}<BoolProperty Name=\"{1}\" DisplayName=\"{2}\" Description=\"{3}\" Category=\"{4}\"", 
                        prefix, InternalName, DisplayName ?? InternalName, Description, group.InternalName)); 
                        // A null ValueForTrue or ValueForFalse leaves out the Switch or
                        // ReverseSwitch attribute entirely.
                        if (ValueForTrue != null)
                            b.Append(String.Format(" Switch=\"{0}\"", ValueForTrue));
                        if (ValueForFalse != null)
                            b.Append(String.Format(" ReverseSwitch=\"{0}\"", ValueForFalse));
                        b.Append("/>");
                        sw.WriteLine(b.ToString());
                }
            }
        }

        /// <summary>
        /// Groups switches under one category; its InternalName becomes the Category attribute of
        /// every switch written from it.
        /// </summary>
        public class SwitchGroup
        {
            public string InternalName;
            public string DisplayName;
            public string Description;
            public Switch[] Switches;
        }

    }
}
