/*
 * Edits three lists of extra GDB commands: pre-target, post-target and exit commands. LoadSettings
 * joins each stored array into its text box, one command per line. SaveSettings splits the boxes
 * back into arrays and replaces the whole AdditionalStartupCommands object. Every text edit raises
 * SettingsChanged so the host knows there are unsaved changes.
 */
namespace ObraVik.Common_GUI.WPF.Property_pages {
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using ObraVik.Backend.Subsystems;

    /// <summary>
    /// Interaction logic for AdditionalGDBCommandsPage.xaml
    /// </summary>
    internal partial class AdditionalGDBCommandsPage : UserControl, IExtendedProjectPropertiesPage, IProjectPropertiesPage, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        public AdditionalGDBCommandsPage() {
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


        public void SaveSettings(object settingsObject, PropertyPageEditContext ectx) {
            // Splitting on both '\r' and '\n' with RemoveEmptyEntries drops blank lines, so
            // "a\r\n\r\nb" is saved as [a, b]. A single command therefore can never contain a line
            // break.
            settingsObject.As<DebugSubsystemSettingsBase>().AdditionalStartupCommands = new ObraVikProjectHelpers.GDBStartup() {
                GDBPreStartupCommands = txtPreTarget.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries),
                GDBStartupCommands = txtPostTarget.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries),
                GDBFinalizationCommands = txtExitCommands.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries),
            };
        }

        public void LoadSettings(object settingsObject, object pendingChanges) {
            var settings = settingsObject.As<DebugSubsystemSettingsBase>();

            // A null array shows as an empty box. Lines are joined with \r\n, which SaveSettings
            // splits on again.
            txtPreTarget.Text = string.Join("\r\n", settings.AdditionalStartupCommands.GDBPreStartupCommands ?? new string[0]);
            txtPostTarget.Text = string.Join("\r\n", settings.AdditionalStartupCommands.GDBStartupCommands ?? new string[0]);
            txtExitCommands.Text = string.Join("\r\n", settings.AdditionalStartupCommands.GDBFinalizationCommands ?? new string[0]);
        }

        public event SettingsChanged SettingsChanged;

        public bool SetProjectContext(ProjectContext newProjectContext, ProjectPageContext ctx2) {
            return true;
        }

        public string ProductName {
            get {
                return "ObraVik";
            }
        }

		/// <summary>
		/// Reports every edit as a settings change; there is no load-in-progress guard in this
		/// page.
		/// </summary>
		private void TextChanged(object sender, TextChangedEventArgs e)
		{
            SettingsChanged?.Invoke(this, SettingsChangedEventArgs.Empty);
        }

		/// <summary>
		/// Its SortOrder evaluates to 16,785,408. CreateSettingsPage skips SetProjectContext, since
		/// this page ignores the context anyway.
		/// </summary>
		internal class Stub : ProjectPropertiesPageDescriptionStub, IProjectPropertiesPageDescription {
            public int SortOrder {
                get {
                    return (256 * 256 * 256) + (32 * 256);
                }
            }

            public System.Drawing.Image Icon {
                get {
                    return Properties.Resources.terminal32;
                }
            }

            public string Title {
                get {
                    return "Additional GDB Commands";
                }
            }

            public IProjectPropertiesPage CreateSettingsPage(ProjectContext newProjectContext, ProjectPageContext ctx2) {
                return new AdditionalGDBCommandsPage();
            }
        }
    }
}
