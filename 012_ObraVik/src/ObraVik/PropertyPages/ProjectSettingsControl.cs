using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ObraVik.BuildSystem.VC;
using VSVersionAdapter;

namespace ObraVik
{
    /// <summary>
    /// The property pages of one configuration's ObraVik settings: the list of pages, the area that shows the chosen
    /// one, and the storing of the pages' values into the settings and their file. The project properties window
    /// (ConfigurationSelections) and the editor of .vgdbsettings files (ProjectSettingsPane) show it.
    /// </summary>
    public class ProjectSettingsControl : UserControl
    {
        /// <summary>
        /// The pages of a configuration: both page APIs, each with its place in the list.
        /// </summary>
        class PageEntry
        {
            public string Title;
            public int SortOrder;
            public IProjectPropertiesPage Page;
            public IPropertyPageController2 Controller;
            public Control View;

            public override string ToString() => Title;
        }

        readonly Label _Configuration = new Label { Dock = DockStyle.Top, Height = 24 };
        readonly ListBox _PageList = new ListBox { Dock = DockStyle.Left, Width = 200 };
        readonly Panel _PageArea = new Panel { Dock = DockStyle.Fill };
        List<PageEntry> _Pages = new List<PageEntry>();
        ObraVikProjectSettings2 _Settings;

        /// <summary>
        /// Raised when a page's value was edited.
        /// </summary>
        public event EventHandler ValueChanged;

        /// <summary>
        /// Raised after ValueChanged with the page's change, so that the owner can store the pages' values into the
        /// settings at once (SaveToFile with no file).
        /// </summary>
        public event SettingsChanged onPreviewChange;

        public ProjectSettingsControl()
        {
            Controls.Add(_PageArea);
            Controls.Add(_PageList);
            Controls.Add(_Configuration);
            _PageList.SelectedIndexChanged += (s, e) => ShowPage(_PageList.SelectedItem as PageEntry);
        }

        /// <summary>
        /// The configuration whose settings the pages edit, named above them.
        /// </summary>
        public void SetConfigurationSelection(ConfigurationSelections.ConfigurationSelection selection)
        {
            _Configuration.Text = selection.ToString();
        }

        /// <summary>
        /// Creates the pages for the settings of the project's configuration and loads the settings into them.
        /// </summary>
        public void ShowProjectSettings(ObraVikProjectSettings2 settings, IGeneratedProject project, IVCConfiguration configuration)
        {
            _Settings = settings;
            var context = new ProjectContext(settings, new VCIDEConfiguration(configuration, settings));
            var pageContext = new ProjectPageContext(configuration);
            _Pages = new List<PageEntry>();
            foreach (var description in ProjectPropertiesPageDescriptionStub.CreateAll())
                TryAdd(() => description.Title, () => description.SortOrder, () => new PageEntry { Page = description.CreateSettingsPage(context, pageContext) });
            foreach (var stub in SettingsPageStubFromDataContext.CreateAll())
                TryAdd(() => stub.Title, () => stub.SortOrder, () => new PageEntry { Controller = stub.CreatePageFromDataContext(context, (VCIDEConfiguration)context.CurrentConfiguration) });
            _PageList.Items.Clear();
            _PageList.Items.AddRange(_Pages.OrderBy(p => p.SortOrder).ToArray());
            if (_PageList.Items.Count > 0)
                _PageList.SelectedIndex = 0;
        }

        /// <summary>
        /// Creates a page and loads the settings into it; a page that fails shows its error, and one whose description
        /// does not load here (a WPF page where WPF is missing) is left out.
        /// </summary>
        void TryAdd(Func<string> title, Func<int> sortOrder, Func<PageEntry> create)
        {
            PageEntry entry;
            string pageTitle;
            int pageOrder;
            try
            {
                pageTitle = title();
                pageOrder = sortOrder();
            }
            catch (TypeLoadException)
            {
                return;
            }
            try
            {
                entry = create();
                if (entry.Page != null)
                {
                    entry.Page.LoadSettings(_Settings, null);
                    entry.Page.SettingsChanged += OnPageChanged;
                    entry.View = entry.Page.Control ?? HostWPF(entry.Page);
                }
                else if (entry.Controller != null)
                {
                    entry.Controller.LoadSettings(_Settings, null);
                    entry.Controller.SettingsChanged += OnPageChanged;
                    entry.View = entry.Controller.Control ?? HostWPF(entry.Controller);
                }
                else
                    return;
            }
            catch (Exception ex)
            {
                entry = new PageEntry { View = new Label { Text = ex.Message, Dock = DockStyle.Fill } };
            }
            entry.Title = pageTitle;
            entry.SortOrder = pageOrder;
            _Pages.Add(entry);
        }

        void OnPageChanged(object sender, SettingsChangedEventArgs e)
        {
            ValueChanged?.Invoke(this, EventArgs.Empty);
            onPreviewChange?.Invoke(sender, e);
        }

        /// <summary>
        /// The WPF element of a page in a WinForms host. The WPF types are only touched here, so that the control's
        /// other methods run where WPF is missing.
        /// </summary>
        static Control HostWPF(IProjectPropertiesPage page) => HostWPF(page.WPFControl);
        static Control HostWPF(IPropertyPageController2 page) => HostWPF(page.WPFControl);

        static Control HostWPF(System.Windows.UIElement element)
        {
            return element == null ? null : new System.Windows.Forms.Integration.ElementHost { Child = element };
        }

        void ShowPage(PageEntry entry)
        {
            _PageArea.Controls.Clear();
            if (entry?.View != null)
            {
                entry.View.Dock = DockStyle.Fill;
                _PageArea.Controls.Add(entry.View);
            }
        }

        /// <summary>
        /// Stores the values of every page into the shown settings and, given a file, writes the settings to it (the
        /// settings then belong to that file when updateCurrentFileName is set). With no file, only the settings
        /// object takes the pages' values.
        /// </summary>
        public void SaveToFile(string fileName, IGeneratedProject project, IVCConfiguration configuration, bool updateCurrentFileName, SettingsChangedEventArgs change)
        {
            foreach (var entry in _Pages)
            {
                entry.Page?.SaveSettings(_Settings, new PropertyPageEditContext());
                entry.Controller?.StoreSettings(_Settings, new EvaluationContext());
            }
            if (fileName != null)
                _Settings.SaveAsOrThrow(fileName, updateCurrentFileName);
        }
    }
}
