using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Moq;
using ObraVik.Backend.Subsystems;
using ObraVik.Backend.Subsystems.Build;
using ObraVik.Backend.Subsystems.Settings;
using ObraVikProjectHelpers;
using VisualTTY;
using ZalmeZa.Commands;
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

    // The port supplier's saved SSH hosts and its connections to them. No remote machine is here: a connection gets as
    // far as the host's name, which does not resolve.
    public class RemoteHostTests
    {
        [Fact]
        public void ASavedHostKeepsItsPasswordAndAConnectionToItReportsTheUnreachableHost()
        {
            var hosts = new PortSupplierSettings().GetHostList();
            string user = "obravik-test-" + Guid.NewGuid().ToString("N");
            var saved = new SSHConnectionSettings
            {
                HostName = "nohost.invalid:2222",
                UserName = user,
                AuthenticationType = AuthType.Password,
                EncryptedSavedPassword = PasswordEncryption.Encrypt("secret", LinuxTarget.PasswordPurpose),
            };
            hosts.AddHost(saved);
            try
            {
                var found = hosts.FindHost("NOHOST.invalid", user);
                Assert.Equal("secret", PasswordEncryption.Decrypt(found.EncryptedSavedPassword, LinuxTarget.PasswordPurpose));
                Assert.ThrowsAny<CryptographicException>(() => PasswordEncryption.Decrypt(found.EncryptedSavedPassword, "another purpose"));
                Assert.Null(hosts.FindHost("nohost.invalid", "someone-else"));

                // A port named "ssh://nohost.invalid/gdb" gives no user: the host's only saved connection is taken.
                var ex = Assert.Throws<Exception>(() => new PortSupplierSettings().AcquireConnection(new RemoteHostSettings { HostName = "nohost.invalid", Transport = TransportType.SSH }));
                Assert.StartsWith("Cannot connect to " + user + "@nohost.invalid:2222: ", ex.Message);
                ex = Assert.Throws<Exception>(() => new PortSupplierSettings().AcquireConnection(new RemoteHostSettings { HostName = "nohost.invalid", UserName = "someone-else", Transport = TransportType.SSH }));
                Assert.Contains("No SSH connection to someone-else@nohost.invalid is saved", ex.Message);
            }
            finally
            {
                File.Delete(saved.FileName);
            }
        }
    }
}
