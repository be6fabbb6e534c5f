using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using CppLanguageService;
using GalleRio.Settings;
using Microsoft.Win32;
using ObraVik.VSPackage;
using ObraVik.VSPackage.OptionsPages;
using Xunit;

namespace ObraVik.Tests
{
    /// <summary>
    /// The Tools > Options pages. Visual Studio creates them through the package's
    /// ProvideOptionPage attributes, over the global settings of the package. MPF's DialogPage
    /// constructor needs Visual Studio's thread services (WPF), so the pages are created here
    /// without running it; everything the pages do themselves runs. The C/C++ editor pages
    /// (CppLanguageServicePackage.cs) are not in the build yet (they reach their settings through
    /// the C/C++ language service), so their settings are shown through a page of the same shape.
    /// </summary>
    [Collection("WinForms screens")]
    public class OptionsPagesTests : IDisposable
    {
        const string SettingsKey = @"SOFTWARE\Dravidor\ObraVik\Settings";
        readonly bool _KeyExisted;
        readonly ObraVikPackage _Package;

        public OptionsPagesTests()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(SettingsKey))
                _KeyExisted = key != null;
            // Visual Studio creates the package before any of its pages, and it is then loaded.
            _Package = TestPackage.Create();
            TestPackage.SetLoaded(_Package);
        }

        public void Dispose()
        {
            TestPackage.SetLoaded(null);
            if (!_KeyExisted)
                Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
        }

        static T CreatePage<T>() where T : OptionsDialogPage
        {
            return (T)FormatterServices.GetUninitializedObject(typeof(T));
        }

        static PropertyDescriptor Property(OptionsDialogPage page, string name)
        {
            return TypeDescriptor.GetProperties(page.AutomationObject)[name];
        }

        [Fact]
        public void GeneralPageEditsAndSavesTheGlobalSettings()
        {
            var page = CreatePage<MainOptionsPage>();
            var property = Property(page, "Debug.CommandFrozenThresholdMsec");
            Assert.Equal("GDB command timeout (msec)", property.DisplayName);
            Assert.StartsWith("ObraVik will show the 'command taking too long to complete' window", property.Description);
            Assert.Equal("Debug", property.Category);
            property.SetValue(page, 2000);
            Assert.False(property.ShouldSerializeValue(page));

            property.SetValue(page, property.Converter.ConvertFromString("4500"));
            Assert.Equal(4500, _Package.Config.Common.Debug.CommandFrozenThresholdMsec);
            Assert.Equal(4500, property.GetValue(page));
            Assert.True(property.ShouldSerializeValue(page));

            page.LoadSettingsFromStorage();
            Assert.Equal(4500, _Package.Config.Common.Debug.CommandFrozenThresholdMsec);
            page.SaveSettingsToStorage();
            Assert.Equal(4500, new ObraVikSettings().Common.Debug.CommandFrozenThresholdMsec);
        }

        /// <summary>Each page shows the settings group whose field has the page's name</summary>
        [Theory]
        [InlineData(typeof(AndroidOptionsPage), "Tools.JDKPath", "Tools")]
        [InlineData(typeof(EmbeddedOptionsPage), "MemoryExplorer.MainCodeSectionName", "MemoryExplorer")]
        [InlineData(typeof(PythonOptionsPage), "Frames.CleanupInnerFrames", "Frames")]
        public void PlatformPagesShowTheirSettingsGroup(Type pageType, string name, string category)
        {
            var page = (OptionsDialogPage)FormatterServices.GetUninitializedObject(pageType);
            var properties = TypeDescriptor.GetProperties(page.AutomationObject).Cast<PropertyDescriptor>();
            Assert.Contains(properties, p => p.Name == name && p.Category == category);
        }

        class CppEditorPage : OptionsDialogPage
        {
            public CppLanguageServiceSettings Settings;
            public string Field;
            public bool Nested;

            protected override IReflectableSettings SettingsObject => Settings;
            protected override bool ReflectNestedFields => Nested;
            protected override FieldInfo SettingsField => typeof(CppLanguageServiceSettings).GetField(Field);
        }

        static CppEditorPage CreateCppEditorPage(string field, bool nested)
        {
            var page = CreatePage<CppEditorPage>();
            page.Settings = new CppLanguageServiceSettings();
            page.Field = field;
            page.Nested = nested;
            return page;
        }

        [Fact]
        public void CppEditorPagesNameFieldsAndExpandGroups()
        {
            // "Formatting" flattens its groups; UserFriendlyName names fields and categories.
            var formatting = CreateCppEditorPage("Formatting", true);
            var semicolon = Property(formatting, "AutoFormat.Semicolon");
            Assert.Equal("Auto-format when ';' is typed", semicolon.DisplayName);
            Assert.Equal("Automatic Formatting", semicolon.Category);
            Assert.Equal("Indentation", Property(formatting, "Indentation.IndentBraces").Category);

            // "Code Completion" keeps groups whole: SettingDescription names, a null name keeps
            // the field's, and a group is edited through its expanded entries.
            var completion = CreateCppEditorPage("CodeCompletion", false);
            Assert.Equal("Auto-filter names starting with '_'", Property(completion, "EnableUnderscoreFiltering").DisplayName);
            var tips = Property(completion, "ShowInheritedMembersBelow");
            Assert.Equal("ShowInheritedMembersBelow", tips.DisplayName);
            Assert.Equal("Specifies whether non-inherited members should be shown on top of the suggestion lists.", tips.Description);

            var preferences = Property(completion, "Preferences");
            // The options grid expands a group through its converter.
            var filter = preferences.Converter.GetProperties(preferences.GetValue(completion))["FilterByName"];
            Assert.Equal(true, filter.GetValue(completion));
            filter.SetValue(preferences.GetValue(completion), false);
            Assert.False(completion.Settings.CodeCompletion.Preferences.FilterByName);
            Assert.True(completion.Settings.CodeCompletion.Preferences.PrioritizeTypeMatch);
        }
    }
}
