using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ObraVik.Backend.Subsystems.Settings;
using ObraVik.BuildSystem.VC;
using VSVersionAdapter;

namespace ObraVik
{
    /// <summary>
    /// The ObraVik project properties window: the project's configurations that ObraVik builds, the property pages
    /// of the one chosen, and OK, Cancel and Apply, which saves the pages' values to the configuration's settings.
    /// </summary>
    public class ConfigurationSelections : Form
    {
        /// <summary>
        /// A configuration of the project and its ObraVik settings: the settings file that its build command
        /// names (the file is "project-configuration.vgdbsettings" beside the project).
        /// </summary>
        public class ConfigurationSelection
        {
            public readonly IVCConfiguration Configuration;
            public readonly string SettingsFile;
            /// <summary>
            /// The configuration's settings; null when ObraVik does not build it.
            /// </summary>
            public readonly ObraVikProjectSettings2 MakefileSettings;

            public ConfigurationSelection(IVCConfiguration configuration, bool throwIfNotObraVik)
            {
                Configuration = configuration;
                SettingsFile = FindSettingsFile(configuration);
                if (SettingsFile != null && File.Exists(SettingsFile))
                {
                    SettingsSerializers.GetSerializers(out var serializer, out _);
                    MakefileSettings = ObraVikProjectSettings2.Load(serializer, SettingsFile);
                }
                else if (throwIfNotObraVik)
                    throw new Exception(string.Format("{0} is not built by ObraVik", configuration.NameIncludingPlatform));
            }

            static string FindSettingsFile(IVCConfiguration configuration)
            {
                var make = configuration as IMakeConfiguration;
                var match = make?.BuildCommand == null ? null : Regex.Match(make.BuildCommand, "\"([^\"]+\\.vgdbsettings)\"");
                if (match == null || !match.Success)
                    return null;
                return configuration.ExpandMacros(match.Groups[1].Value);
            }

            /// <summary>
            /// Writes the settings back to their file.
            /// </summary>
            public void Save()
            {
                MakefileSettings.SaveOrThrow();
            }

            /// <summary>
            /// The context that the configuration's pages edit.
            /// </summary>
            public ProjectContext CreateContext()
            {
                return new ProjectContext(MakefileSettings, new VCIDEConfiguration(Configuration, MakefileSettings));
            }

            public override string ToString()
            {
                return Configuration.NameIncludingPlatform;
            }
        }

        /// <summary>
        /// Makes ObraVik build the configuration: its build, rebuild and clean commands run ObraVik.exe with the
        /// configuration's settings file.
        /// </summary>
        public static void StoreBuildConfiguration(IVCProject project, IMakeConfiguration configuration)
        {
            string builder = string.Format("\"{0}\"", typeof(ConfigurationSelections).Assembly.Location);
            string settingsFile = string.Format("\"$(ProjectDir){0}-{1}.vgdbsettings\"", Path.GetFileNameWithoutExtension(project.FullPath), configuration.Name);
            configuration.BuildCommand = string.Join(" ", builder, "Build", settingsFile);
            configuration.RebuildCommandLine = string.Join(" ", builder, "Rebuild", settingsFile);
            configuration.CleanCommand = string.Join(" ", builder, "Clean", settingsFile);
        }

        readonly ComboBox _Configurations = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
        readonly ProjectSettingsControl _Pages = new ProjectSettingsControl { Dock = DockStyle.Fill };
        readonly Button _Apply = new Button { Text = "Apply", Enabled = false };
        readonly IGeneratedProject _Project;
        ConfigurationSelection _Current;
        bool _Saved;

        public ConfigurationSelections(IGeneratedProject project)
        {
            _Project = project;
            Text = "ObraVik Project Properties - " + Path.GetFileNameWithoutExtension(project.FullPath);
            Size = new Size(900, 600);
            StartPosition = FormStartPosition.CenterParent;
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.AddRange(new Control[] { _Apply, cancel, ok });
            Controls.Add(_Pages);
            Controls.Add(_Configurations);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;

            var active = project.ActiveConfiguration;
            foreach (var cfg in project.VCProject.Configurations)
            {
                var selection = new ConfigurationSelection(cfg, false);
                if (selection.MakefileSettings == null)
                    continue;
                _Configurations.Items.Add(selection);
                if (cfg.NameIncludingPlatform == active)
                    _Configurations.SelectedItem = selection;
            }
            _Configurations.SelectedIndexChanged += (s, e) => ShowConfiguration((ConfigurationSelection)_Configurations.SelectedItem);
            _Pages.ValueChanged += (s, e) => _Apply.Enabled = true;
            _Apply.Click += (s, e) => Apply();
            ok.Click += (s, e) => { if (_Apply.Enabled) Apply(); };
            if (_Configurations.SelectedItem == null && _Configurations.Items.Count > 0)
                _Configurations.SelectedIndex = 0;
            else if (_Configurations.SelectedItem != null)
                ShowConfiguration(_Current = (ConfigurationSelection)_Configurations.SelectedItem);
        }

        /// <summary>
        /// True once the values of a page were saved to a configuration's settings.
        /// </summary>
        public bool IsSaved()
        {
            return _Saved;
        }

        void ShowConfiguration(ConfigurationSelection selection)
        {
            if (_Apply.Enabled && _Current != null && MessageBox.Show("Save the changes of " + _Current + "?", Text, MessageBoxButtons.YesNo) == DialogResult.Yes)
                Apply();
            _Current = selection;
            _Pages.SetConfigurationSelection(selection);
            _Pages.ShowProjectSettings(selection.MakefileSettings, _Project, selection.Configuration);
            _Apply.Enabled = false;
        }

        /// <summary>
        /// Saves the values of every page into the configuration's settings and writes them to its file.
        /// </summary>
        void Apply()
        {
            _Pages.SaveToFile(_Current.SettingsFile, _Project, _Current.Configuration, true, null);
            _Saved = true;
            _Apply.Enabled = false;
        }
    }
}
