/*
 * Edits a project's additional GDB settings through a working copy bound to the controls, and
 * opens the log file kept next to the saved settings file. LoadSettings clones the stored
 * settings, or starts from defaults, into Settings and notifies bindings. SaveSettings writes a
 * clone of Settings back, so the page never shares an object with the settings it edits. Edits
 * raise SettingsChanged only after the control has loaded and outside a load, so filling the
 * controls is not reported as a user change. SetProjectContext derives the log path, and the stub
 * calls it right after construction.
 */
namespace ObraVik.Common_GUI.WPF.Property_pages {
    using System.IO;
    using System.Windows;
    using System.ComponentModel;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Drawing;
    using ObraVik.Backend.Subsystems;

    /// <summary>
    /// Interaction logic for AdvancedGDBSettingsPage.xaml
    /// </summary>
    internal partial class AdvancedGDBSettingsPage : UserControl, INotifyPropertyChanged, IExtendedProjectPropertiesPage, IProjectPropertiesPage, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        /// <summary>
        /// Working copy edited through bindings; each load replaces it.
        /// </summary>
        public ObraVikProjectHelpers.GDBSettings Settings { get; private set; }
        public AdvancedGDBSettingsPage() {
            this.InitializeComponent();
        }

        public AutoSizeMode AutoSizeMode {
            get {
                return AutoSizeMode.GrowOnly;
            }
        }

        public System.Windows.Forms.Control Control {
            get {
                return null;
            }
        }

        public UIElement WPFControl {
            get {
                return this;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Default shown until SetProjectContext finds a saved settings file. For example,
        /// C:\proj\app.vgdbsettings gives C:\proj\app.log, which LogFileName shows as app.log.
        /// </summary>
        private string _LogFile = "a log file";
        public string LogFileName {
            get {
                return Path.GetFileName(_LogFile);
            }
        }

        public bool SetProjectContext(ProjectContext newProjectContext, ProjectPageContext ctx2) {
            // The null-conditional chain accepts a null context or null engine settings; the
            // default log name then stays.
            string fn = newProjectContext?.EngineSettings?.SavedFileName;
            if (!string.IsNullOrEmpty(fn))
            {
                _LogFile = Path.ChangeExtension(fn, ".log");
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("LogFileName"));
            }

            return true;
        }

        /// <summary>
        /// True only while LoadSettings runs, so the change handlers can tell loading from editing.
        /// The finally block resets it even if loading throws.
        /// </summary>
        private bool _LoadInProgress;

        public void LoadSettings(object settingsObject, object pendingChanges) {
            try
            {
                _LoadInProgress = true;
                var settings = settingsObject.As<DebugSubsystemSettingsBase>();
                // Cloning keeps edits out of the stored settings until SaveSettings runs.
                this.Settings = settings.AdditionalGDBSettings?.Clone() ?? new ObraVikProjectHelpers.GDBSettings();
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Settings)));
            }
            finally
            {
                _LoadInProgress = false;
            }
        }

        public void SaveSettings(object settingsObject, PropertyPageEditContext ectx) {
            var settings = settingsObject.As<DebugSubsystemSettingsBase>();
            settings.AdditionalGDBSettings = Settings?.Clone() ?? new ObraVikProjectHelpers.GDBSettings();

            // When the step-into box is unchecked or indeterminate, the entry is cleared to an
            // empty string, whatever the bound value holds.
            if (!(cbStepInto.IsChecked == true))
                settings.AdditionalGDBSettings.StepIntoNewInstanceEntry = "";
        }

        public event SettingsChanged SettingsChanged;

		private void Button_Click(object sender, RoutedEventArgs e)
		{
            // Opens the log with its associated program. Otherwise it shows a balloon with the
            // full path, such as "C:\proj\app.log does not exist".
            if (File.Exists(_LogFile))
                System.Diagnostics.Process.Start(_LogFile);
            else
                SupportClass.ShowBalloonTipInCenterOfScreen(string.Format("{0} does not exist", _LogFile));
        }

        private void OnSettingsChanged(object sender, RoutedEventArgs e)
        {
            // The IsLoaded check skips events raised while the control is first built and bound.
            if (!_LoadInProgress && this.IsLoaded)
                SettingsChanged?.Invoke(this, SettingsChangedEventArgs.Empty);
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            OnSettingsChanged(sender, e);
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OnSettingsChanged(sender, e);
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Opens an online documentation page in the default browser.
            System.Diagnostics.Process.Start("http://docs.example/documentation/redir.php?page=nonstop");
        }

        /// <summary>
        /// SortOrder evaluates to 16,781,312, below the 16,785,408 of AdditionalGDBCommandsPage.
        /// </summary>
        public class Stub : ProjectPropertiesPageDescriptionStub, IProjectPropertiesPageDescription {
            public int SortOrder {
                get {
                    return (256 * 256 * 256) + (16 * 256);
                }
            }

            public System.Drawing.Image Icon {
                get {
                    return Properties.Resources.debug_settings;
                }
            }

            public string Title {
                get {
                    return "Advanced GDB Settings";
                }
            }

            public IProjectPropertiesPage CreateSettingsPage(ProjectContext newProjectContext, ProjectPageContext ctx2) {
                AdvancedGDBSettingsPage answer = new AdvancedGDBSettingsPage();
                answer.SetProjectContext(newProjectContext, ctx2);
                return answer;
            }
        }
    }
}
