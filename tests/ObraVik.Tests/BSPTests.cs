/*
 * Tests the BSP engine's property-list model and its WinForms editors against a small flag list
 * kept as XML. Most tests write FlagsXml to a temporary file, load it through XmlTools and delete
 * the file again. They then check how each entry kind loads, how command-line tokens map to
 * entries, and how a command line and its edit controls stay in step. The modal editor dialog is
 * driven by a timer, since opening it blocks the test. Further tests cover the MCU selector's name
 * and tree views, automatic debug-method selection and building a configured sample. The UI tests
 * show real forms, which is why the assembly turns off parallel test runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BSPEngine;
using Xunit;

// Mono's WinForms and libgdiplus crash when windows are made on two threads at once, so the test classes (this one and
// FormsTests both open windows) run one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObraVik.Tests
{
    public class BSPTests
    {
        /// <summary>
        /// The flag list the tests share has two groups whose UniqueIDs prefix their entries' IDs,
        /// giving keys such as "com.opt.fs" and "com.pp.al". It holds two Boolean entries, an
        /// Enumerated one whose suggestion "2" has no friendly name, a String one, and an Integral
        /// one with DefaultValue 4 and MaxValue 64.
        /// </summary>
        const string FlagsXml = @"<?xml version=""1.0""?>
<PropertyList xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <PropertyGroups>
    <PropertyGroup>
      <Name>Optimization</Name>
      <UniqueID>com.opt.</UniqueID>
      <Properties>
        <PropertyEntry xsi:type=""Boolean""><Name>Function sections</Name><UniqueID>fs</UniqueID><ValueForTrue>-ffunction-sections</ValueForTrue></PropertyEntry>
        <PropertyEntry xsi:type=""Boolean""><Name>Data sections</Name><UniqueID>ds</UniqueID><ValueForTrue>-fdata-sections</ValueForTrue></PropertyEntry>
        <PropertyEntry xsi:type=""Enumerated""><Name>Level</Name><UniqueID>lvl</UniqueID><GNUPrefix>-O</GNUPrefix>
          <SuggestionList>
            <Suggestion><UserFriendlyName>None</UserFriendlyName><InternalValue>0</InternalValue></Suggestion>
            <Suggestion><InternalValue>2</InternalValue></Suggestion>
            <Suggestion><UserFriendlyName>Size</UserFriendlyName><InternalValue>s</InternalValue></Suggestion>
          </SuggestionList>
        </PropertyEntry>
      </Properties>
    </PropertyGroup>
    <PropertyGroup>
      <Name>Preprocessor</Name>
      <UniqueID>com.pp.</UniqueID>
      <Properties>
        <PropertyEntry xsi:type=""String""><Name>Define</Name><UniqueID>def</UniqueID><GNUPrefix>-D</GNUPrefix></PropertyEntry>
        <PropertyEntry xsi:type=""Integral""><Name>Align</Name><UniqueID>al</UniqueID><GNUPrefix>-falign-functions=</GNUPrefix><DefaultValue>4</DefaultValue><MaxValue>64</MaxValue></PropertyEntry>
      </Properties>
    </PropertyGroup>
  </PropertyGroups>
</PropertyList>";

        /// <summary>
        /// Creates a new temporary file holding FlagsXml and returns its path; the caller deletes
        /// it.
        /// </summary>
        static string WriteFlagsFile()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, FlagsXml);
            return path;
        }

        /// <summary>
        /// Passes PropertyEntry.EntryTypes so each xsi:type attribute can resolve to
        /// PropertyEntry.Boolean, Enumerated, String or Integral. The finally block deletes the
        /// temporary file whether loading succeeds or throws.
        /// </summary>
        static PropertyList LoadFlags()
        {
            string path = WriteFlagsFile();
            try
            {
                return XmlTools.LoadObject<PropertyList>(path, PropertyEntry.EntryTypes);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Depth-first walk that yields each control before its own children, so a test can find a
        /// control of one type anywhere inside a composite editor or dialog.
        /// </summary>
        static IEnumerable<Control> AllControls(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control child in AllControls(c))
                    yield return child;
            }
        }

        /// <summary>
        /// Groups keep their XML order, and Level is index 2 of the first group because the two
        /// Boolean entries come before it.
        /// </summary>
        [Fact]
        public void PropertyListLoadsEveryEntryKindFromXml()
        {
            PropertyList list = LoadFlags();

            Assert.Equal(new[] { "com.opt.", "com.pp." }, list.PropertyGroups.Select(g => g.UniqueID));
            var opt = list.PropertyGroups[0].Properties;
            Assert.Equal("-ffunction-sections", Assert.IsType<PropertyEntry.Boolean>(opt[0]).ValueForTrue);
            var level = Assert.IsType<PropertyEntry.Enumerated>(opt[2]);
            Assert.Equal("-O", level.GNUPrefix);
            Assert.Equal(new[] { "0", "2", "s" }, level.SuggestionList.Select(s => s.InternalValue));
            Assert.IsType<PropertyEntry.String>(list.PropertyGroups[1].Properties[0]);
            Assert.Equal(64, Assert.IsType<PropertyEntry.Integral>(list.PropertyGroups[1].Properties[1]).MaxValue);
        }

        /// <summary>
        /// Each token should resolve to a group and entry index, or to -1 for no match. "-O2" finds
        /// Level (0,2) through prefix "-O" plus suggestion "2". "-DDEBUG=1" finds Define (1,0),
        /// since a String takes any text after "-D". "-falign-functions=16" finds Align (1,1),
        /// while "=x" is not a number. "-Os2" fails because "s2" is no suggestion, and "-Wall" has
        /// no entry.
        /// </summary>
        [Theory]
        [InlineData("-ffunction-sections", 0, 0)]
        [InlineData("-O2", 0, 2)]
        [InlineData("-DDEBUG=1", 1, 0)]
        [InlineData("-falign-functions=16", 1, 1)]
        [InlineData("-falign-functions=x", -1, -1)]
        [InlineData("-Os2", -1, -1)]
        [InlineData("-Wall", -1, -1)]
        public void CommandLineTokenFindsItsEntry(string token, int group, int entry)
        {
            PropertyList.Address address = LoadFlags().FindPropertyEntryAddressBasedOnDefaultValue(token);

            // A negative group in the data means the lookup must return no address at all.
            if (group < 0)
                Assert.Null(address);
            else
                Assert.Equal(new[] { group, entry }, new[] { address.PropertyGroupIndex, address.PropertyEntryIndex });
        }

        [Fact]
        public void EditControlKeepsFlagsAndEntriesInStep()
        {
            using (var control = new SelectedCommandLinePropertyListEditControl())
            {
                control.AllProperties = LoadFlags();
                // "-Wall" matches no entry; the expectations below keep it as trailing text that
                // the controls never touch.
                control.CommandLine = "-ffunction-sections -O2 -DDEBUG -Wall";

                // flags -> entries
                var selected = AllControls(control).OfType<SelectedPropertyListEditor>().Single();
                // Only entries found in the command line have values, which makes three here. The
                // String entry holds its text without the "-D" prefix, and the Enumerated entry
                // holds the suggestion's InternalValue rather than the whole flag.
                var values = selected.GetSelectedPropertiesValues();
                Assert.Equal("-ffunction-sections", values["com.opt.fs"]);
                Assert.Equal("2", values["com.opt.lvl"]);
                Assert.Equal("DEBUG", values["com.pp.def"]);
                Assert.Equal(3, values.Count);

                // entries -> flags
                AllControls(control).OfType<BooleanPropertyEntryControl>().Single().Checked = false;
                // Index 2 is the "Size" suggestion, whose InternalValue "s" after the "-O" prefix
                // gives "-Os".
                AllControls(control).OfType<EnumeratedPropertyEntryControl>().Single().SelectedIndex = 2;
                AllControls(control).OfType<StringPropertyEntryControl>().Single().Text = "NDEBUG";
                // Unchecking Function sections drops its flag, and the Define text replaces DEBUG.
                // The unmatched "-Wall" stays after the flags that belong to entries.
                Assert.Equal("-Os -DNDEBUG -Wall", control.CommandLine);
            }
        }

        /// <summary>
        /// Default mode with OK unchecks Function sections and picks Size, giving "-Os -Wall".
        /// Simplified mode edits a checkbox tree instead: the first group's first child is
        /// unchecked and its second (Data sections) checked, and the new flag is appended after
        /// "-Wall". Cancel leaves the text as it was.
        /// </summary>
        [Theory]
        [InlineData(SelectedCommandLinePropertyListEditor.SelectedCommandLinePropertyListEditorMode.Default, true, "-Os -Wall")]
        [InlineData(SelectedCommandLinePropertyListEditor.SelectedCommandLinePropertyListEditorMode.Simplified, true, "-O2 -Wall -fdata-sections")]
        [InlineData(SelectedCommandLinePropertyListEditor.SelectedCommandLinePropertyListEditorMode.Default, false, "-ffunction-sections -O2 -Wall")]
        public void EditorDialogHandsBackEditedFlags(SelectedCommandLinePropertyListEditor.SelectedCommandLinePropertyListEditorMode mode, bool ok, string expected)
        {
            string path = WriteFlagsFile();
            Form dialog = null;
            Exception error = null;
            try
            {
                using (var host = new Form())
                using (var timer = new Timer { Interval = 100 })
                {
                    var editor = new SelectedCommandLinePropertyListEditor { Mode = mode, PropertyListFile = path };
                    host.Controls.Add(editor);
                    host.Show();
                    // The text is set after Mode and PropertyListFile, so the dialog opens on
                    // these three flags.
                    editor.Text = "-ffunction-sections -O2 -Wall";

                    // The modal dialog runs its own message loop while the test thread waits
                    // inside the button click, and the timer's Tick fires on that loop. It polls
                    // every 100 ms until a modal form is open, then stops so the dialog is driven
                    // only once.
                    timer.Tick += (s, e) =>
                    {
                        dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                        if (dialog == null)
                            return;
                        timer.Stop();
                        try
                        {
                            if (mode == SelectedCommandLinePropertyListEditor.SelectedCommandLinePropertyListEditorMode.Default)
                            {
                                AllControls(dialog).OfType<BooleanPropertyEntryControl>().Single().Checked = false;
                                AllControls(dialog).OfType<EnumeratedPropertyEntryControl>().Single().SelectedIndex = 2;
                            }
                            else
                            {
                                var tree = AllControls(dialog).OfType<TreeView>().Single();
                                tree.Nodes[0].Nodes[0].Checked = false;
                                tree.Nodes[0].Nodes[1].Checked = true;
                            }
                            // Clicking OK or Cancel closes the dialog, which is what lets the
                            // editor's button click below return.
                            AllControls(dialog).OfType<Button>().Single(b => b.Text == (ok ? "OK" : "Cancel")).PerformClick();
                        }
                        catch (Exception ex)
                        {
                            // The dialog is closed anyway, so a failure cannot leave the test waiting in ShowDialog.
                            error = ex;
                            dialog.Close();
                        }
                    };
                    timer.Start();
                    // The editor's only button opens the dialog; this call does not return until
                    // the dialog has closed.
                    AllControls(editor).OfType<Button>().Single().PerformClick();

                    // A null dialog means no modal form was ever seen. A failure thrown inside the
                    // tick handler was caught there and is reported here instead.
                    Assert.NotNull(dialog);
                    Assert.Null(error);
                    Assert.Equal(expected, editor.Text);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
            /// <summary>
            /// Builds an MCU tied to the given BSP with fixed RAM and FLASH sizes; a null path
            /// gives the device no place in the hierarchy.
            /// </summary>
            static LoadedBSP.LoadedMCU Mcu(LoadedBSP bsp, string id, string name, string path)
        {
            return new LoadedBSP.LoadedMCU { BSP = bsp, ExpandedMCU = new MCU { ID = id, UserFriendlyName = name, HierarchicalPath = path, RAMSize = 20000, FLASHSize = 65536 } };
        }

        [Fact]
        public void MCUSelectorListsDevicesByNameAndTree()
        {
            var bsp = new LoadedBSP();
            // Two devices share the STM32 root of their paths, and the third has no path.
            bsp.MCUs = new[] { Mcu(bsp, "F407", "STM32F407VG", @"STM32\F4"), Mcu(bsp, "F103", "STM32F103C8", @"STM32\F1"), Mcu(bsp, "NRF", "nRF52832", null) };
            using (var host = new Form())
            {
                var selector = new MCUSelector();
                host.Controls.Add(selector);
                host.Show();
                int changes = 0;
                selector.SelectedMCUChanged += (s, delayed) => changes++;

                // Adding the BSP with a preferred MCU selects that device and raises
                // SelectedMCUChanged at least once.
                selector.AddBSP(bsp, bsp.MCUs[0]);
                Assert.Same(bsp.MCUs[0], selector.SelectedMCU);
                Assert.True(changes > 0);

                var tabs = AllControls(selector).OfType<TabControl>().Single();
                // The second tab shows the tree. Devices with a path group under its first part,
                // and the device without one goes under "Other devices". Names are sorted before
                // comparing because the tree's own order is not checked.
                tabs.SelectedIndex = 1;
                var tree = AllControls(selector).OfType<TreeView>().Single();
                Assert.Equal(new[] { "Other devices", "STM32" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text).OrderBy(t => t));
                // The selected node carries the MCU in its Tag, and switching tabs keeps the same
                // selection.
                Assert.Same(bsp.MCUs[0], tree.SelectedNode.Tag);
                Assert.Same(bsp.MCUs[0], selector.SelectedMCU);
            }
        }

        [Fact]
        public void DebugSettingsControlSelectsBestMethodAndKeepsItsParameters()
        {
            PropertyList flags = LoadFlags();
            // "openocd" and "stlink" tie on AutoSelectScore 5, and the test expects "openocd", the
            // one listed first and the only one with GDB server arguments.
            var methods = new[]
            {
                new LoadedBSP.LoadedDebugMethod { Method = new DebugMethod { ID = "none", AutoSelectScore = 0 } },
                new LoadedBSP.LoadedDebugMethod { Method = new DebugMethod { ID = "openocd", AutoSelectScore = 5, GDBServerArguments = new GDBServerArgumentList { Properties = flags } } },
                new LoadedBSP.LoadedDebugMethod { Method = new DebugMethod { ID = "stlink", AutoSelectScore = 5 } },
            };
            using (var control = new EmbeddedDebugSettingsControl())
            {
                control.AddDebugMethods(methods);
                // The same methods are added a second time with the extra argument true; the
                // expectations below hold after both calls.
                control.AddDebugMethods(methods, true);
                control.AutoselectDebugMethod();

                ConfiguredDebugMethod configured = control.ConfiguredMethod;
                Assert.Equal("openocd", configured.Method.ID);
                // Parameters start from entry defaults, keyed by group prefix plus entry ID:
                // Align's DefaultValue gives "4".
                Assert.Equal("4", configured.Parameters["com.pp.al"]);

                configured.Parameters["com.pp.al"] = "16";
                // Setting null clears the selection. Setting the saved object back restores it
                // with the edited "16", not the default "4".
                control.ConfiguredMethod = null;
                Assert.Null(control.ConfiguredMethod);
                control.ConfiguredMethod = configured;
                Assert.Equal("16", control.ConfiguredMethod.Parameters["com.pp.al"]);
            }
        }

        [Fact]
        public void SampleSelectorBuildsConfiguredSample()
        {
            var samples = new[]
            {
                new LoadedBSP.LoadedSample { Sample = new EmbeddedProjectSample { Name = "Blink", Description = "Blinks an LED", ConfigurableProperties = LoadFlags() } },
                new LoadedBSP.LoadedSample { Sample = new EmbeddedProjectSample { Name = "Empty" } },
            };
            using (var selector = new SampleProjectSelector())
            {
                // With no samples added there is nothing selected, so no configured sample is
                // built.
                Assert.Null(selector.BuildConfiguredSample());
                selector.AddSamples(samples);
                // Picks "Blink", the first sample in the list.
                selector.SelectFirstAvailableSample();

                ConfiguredSample configured = selector.BuildConfiguredSample();
                Assert.Same(samples[0], configured.Sample);
                // Align takes its DefaultValue "4". Level has no DefaultValue in the XML and is
                // expected to be "0", the InternalValue of its first suggestion.
                Assert.Equal("4", configured.Parameters["com.pp.al"]);
                Assert.Equal("0", configured.Parameters["com.opt.lvl"]);
            }
        }
    }
}
