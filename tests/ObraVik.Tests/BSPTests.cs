using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BSPEngine;
using Xunit;

namespace ObraVik.Tests
{
    public class BSPTests
    {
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

        static string WriteFlagsFile()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, FlagsXml);
            return path;
        }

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

        static IEnumerable<Control> AllControls(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control child in AllControls(c))
                    yield return child;
            }
        }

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
                control.CommandLine = "-ffunction-sections -O2 -DDEBUG -Wall";

                // flags -> entries
                var selected = AllControls(control).OfType<SelectedPropertyListEditor>().Single();
                var values = selected.GetSelectedPropertiesValues();
                Assert.Equal("-ffunction-sections", values["com.opt.fs"]);
                Assert.Equal("2", values["com.opt.lvl"]);
                Assert.Equal("DEBUG", values["com.pp.def"]);
                Assert.Equal(3, values.Count);

                // entries -> flags
                AllControls(control).OfType<BooleanPropertyEntryControl>().Single().Checked = false;
                AllControls(control).OfType<EnumeratedPropertyEntryControl>().Single().SelectedIndex = 2;
                AllControls(control).OfType<StringPropertyEntryControl>().Single().Text = "NDEBUG";
                Assert.Equal("-Os -DNDEBUG -Wall", control.CommandLine);
            }
        }

        [Theory]
        [InlineData(SelectedCommandLinePropertyListEditor.SelectedCommandLinePropertyListEditorMode.Default, true, "-Os -Wall")]
        [InlineData(SelectedCommandLinePropertyListEditor.SelectedCommandLinePropertyListEditorMode.Simplified, true, "-O2 -Wall -fdata-sections")]
        [InlineData(SelectedCommandLinePropertyListEditor.SelectedCommandLinePropertyListEditorMode.Default, false, "-ffunction-sections -O2 -Wall")]
        public void EditorDialogHandsBackEditedFlags(SelectedCommandLinePropertyListEditor.SelectedCommandLinePropertyListEditorMode mode, bool ok, string expected)
        {
            string path = WriteFlagsFile();
            Form dialog = null;
            try
            {
                using (var host = new Form())
                using (var timer = new Timer { Interval = 100 })
                {
                    var editor = new SelectedCommandLinePropertyListEditor { Mode = mode, PropertyListFile = path };
                    host.Controls.Add(editor);
                    host.Show();
                    editor.Text = "-ffunction-sections -O2 -Wall";

                    timer.Tick += (s, e) =>
                    {
                        dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                        if (dialog == null)
                            return;
                        timer.Stop();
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
                        AllControls(dialog).OfType<Button>().Single(b => b.Text == (ok ? "OK" : "Cancel")).PerformClick();
                    };
                    timer.Start();
                    AllControls(editor).OfType<Button>().Single().PerformClick();

                    Assert.NotNull(dialog);
                    Assert.Equal(expected, editor.Text);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
