using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Moq;
using ObraVik.Backend.Subsystems;
using ObraVik.Backend.Subsystems.Build;
using ObraVik.Backend.Subsystems.Settings;
using ObraVikProjectHelpers;
using Xunit;

namespace ObraVik.Tests
{
    // The .vgdbsettings editor's control, made and filled as its pane (ProjectSettingsPane) does; run under Xvfb.
    [Collection("WinForms screens")]
    public class SettingsEditorTests : IDisposable
    {
        readonly string _Dir = Path.Combine(Path.GetTempPath(), "ObraVikSettingsEditor-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_Dir))
                Directory.Delete(_Dir, true);
        }

        [Fact]
        public void TheEditorLoadsASettingsFileAndSavesAChangeBack()
        {
            var project = new WizardTests.VisualStudioProject(_Dir, "App");
            var debug = project.Configurations["Debug"].Object;
            ConfigurationSelections.StoreBuildConfiguration(project.Project.Object, debug);
            Directory.CreateDirectory(_Dir);
            string file = Path.Combine(_Dir, "App-Debug.vgdbsettings");
            new ObraVikProjectSettings2
            {
                ConfigurationName = "Debug",
                Project = new ObraVik.Backend.Subsystems.Project.LinuxProjectSubsystemSettings(),
                Build = new BasicCustomBuildSubsystemSettings { AbsoluteTargetPath = "$(SourceDir)/app" },
                Debug = new ObraVik.Backend.Subsystems.Debugging.RemoteDebugSubsystemSettings(),
            }.SaveAsOrThrow(file);
            var generated = new Mock<IGeneratedProject>();
            generated.Setup(p => p.FullPath).Returns(project.Project.Object.FullPath);
            generated.Setup(p => p.VCProject).Returns(project.Project.Object);

            using (var form = new Form())
            using (var editor = new ProjectSettingsControl { Dock = DockStyle.Fill })
            {
                form.Controls.Add(editor);
                form.Show();
                var settings = ProjectSettingsLoader.Load(new ProjectSettingsFileInfo(file, project.Project.Object.FullPath), false);
                editor.SetConfigurationSelection(new ConfigurationSelections.ConfigurationSelection(debug, false));
                editor.ShowProjectSettings(settings, generated.Object, debug);
                Application.DoEvents();

                Assert.Contains(editor.Controls.OfType<Label>(), l => l.Text == "Debug|Win32");
                var pages = editor.Controls.OfType<ListBox>().Single();
                Assert.Contains("Additional GDB Commands", pages.Items.Cast<object>().Select(p => p.ToString()));
                // The first page is shown; here the WPF pages show why they cannot be made.
                Assert.Single(editor.Controls.OfType<Panel>().Single().Controls);

                // What the Additional GDB Commands page stores into the settings it edits.
                settings.As<DebugSubsystemSettingsBase>().AdditionalStartupCommands = new GDBStartup { GDBStartupCommands = new[] { "set print pretty on" } };
                editor.SaveToFile(null, generated.Object, debug, false, SettingsChangedEventArgs.Empty);
                Assert.DoesNotContain("set print pretty on", File.ReadAllText(file));
                editor.SaveToFile(file, generated.Object, debug, false, null);
            }

            SettingsSerializers.GetSerializers(out var serializer, out _);
            Assert.Equal(new[] { "set print pretty on" }, ObraVikProjectSettings2.Load(serializer, file).As<DebugSubsystemSettingsBase>().AdditionalStartupCommands.GDBStartupCommands);
        }
    }
}
