/*
 * Four test classes run the add-in's services against real files and processes. The settings
 * editor control loads a .vgdbsettings file and saves one change back. Saved SSH hosts keep an
 * encrypted password and report why a connection fails. Android deploy, start and remove go
 * through a scripted adb found first on PATH. A build that ObraVik.exe starts is run by an
 * InlineBuilder inside this process. Each class works in its own GUID-named temporary directory
 * and deletes it in Dispose, which also restores any environment variable the test changed.
 */
using System;
using System.Diagnostics;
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
        /// <summary>
        /// The GUID keeps directories of concurrent or earlier runs apart.
        /// </summary>
        readonly string _Dir = Path.Combine(Path.GetTempPath(), "ObraVikSettingsEditor-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Dispose must not throw when the test stopped before any directory was made.
            if (Directory.Exists(_Dir))
                Directory.Delete(_Dir, true);
        }

        [Fact]
        public void TheEditorLoadsASettingsFileAndSavesAChangeBack()
        {
            // Debug is stored as the project's chosen build configuration, the selection the
            // editor is later given and whose name its label shows.
            var project = new WizardTests.VisualStudioProject(_Dir, "App");
            var debug = project.Configurations["Debug"].Object;
            ConfigurationSelections.StoreBuildConfiguration(project.Project.Object, debug);
            Directory.CreateDirectory(_Dir);
            // The file name follows the project-configuration pattern, App-Debug.
            string file = Path.Combine(_Dir, "App-Debug.vgdbsettings");
            new ObraVikProjectSettings2
            {
                ConfigurationName = "Debug",
                Project = new ObraVik.Backend.Subsystems.Project.LinuxProjectSubsystemSettings(),
                Build = new BasicCustomBuildSubsystemSettings { AbsoluteTargetPath = "$(SourceDir)/app" },
                Debug = new ObraVik.Backend.Subsystems.Debugging.RemoteDebugSubsystemSettings(),
            }.SaveAsOrThrow(file);
            // Only FullPath and VCProject are set up; a loose Moq mock returns default values for
            // any other member the editor reads.
            var generated = new Mock<IGeneratedProject>();
            generated.Setup(p => p.FullPath).Returns(project.Project.Object.FullPath);
            generated.Setup(p => p.VCProject).Returns(project.Project.Object);

            // The control is docked in a shown form so its child controls are created;
            // Application.DoEvents lets queued window messages run before they are inspected.
            using (var form = new Form())
            using (var editor = new ProjectSettingsControl { Dock = DockStyle.Fill })
            {
                form.Controls.Add(editor);
                form.Show();
                var settings = ProjectSettingsLoader.Load(new ProjectSettingsFileInfo(file, project.Project.Object.FullPath), false);
                editor.SetConfigurationSelection(new ConfigurationSelections.ConfigurationSelection(debug, false));
                editor.ShowProjectSettings(settings, generated.Object, debug);
                Application.DoEvents();

                // The label joins configuration and platform of the selection, here Debug|Win32.
                Assert.Contains(editor.Controls.OfType<Label>(), l => l.Text == "Debug|Win32");
                var pages = editor.Controls.OfType<ListBox>().Single();
                Assert.Contains("Additional GDB Commands", pages.Items.Cast<object>().Select(p => p.ToString()));
                // The first page is shown; here the WPF pages show why they cannot be made.
                Assert.Single(editor.Controls.OfType<Panel>().Single().Controls);

                // What the Additional GDB Commands page stores into the settings it edits.
                settings.As<DebugSubsystemSettingsBase>().AdditionalStartupCommands = new GDBStartup { GDBStartupCommands = new[] { "set print pretty on" } };
                // A save with no file name and empty change arguments must leave the file as it
                // was, as the next assertion checks; the save with the path is the one that writes
                // the change.
                editor.SaveToFile(null, generated.Object, debug, false, SettingsChangedEventArgs.Empty);
                Assert.DoesNotContain("set print pretty on", File.ReadAllText(file));
                editor.SaveToFile(file, generated.Object, debug, false, null);
            }

            // Reading the file back with the settings serializer proves the command survived the
            // save.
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
            // The user name is new on each run, so FindHost cannot match a host saved by another
            // run.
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
                // The lookup ignores the host name's case and matches without the port:
                // "NOHOST.invalid" finds "nohost.invalid:2222".
                var found = hosts.FindHost("NOHOST.invalid", user);
                Assert.Equal("secret", PasswordEncryption.Decrypt(found.EncryptedSavedPassword, LinuxTarget.PasswordPurpose));
                // Decryption with another purpose string throws, so the stored password opens only
                // under LinuxTarget.PasswordPurpose.
                Assert.ThrowsAny<CryptographicException>(() => PasswordEncryption.Decrypt(found.EncryptedSavedPassword, "another purpose"));
                // A host saved for one user is not found for another.
                Assert.Null(hosts.FindHost("nohost.invalid", "someone-else"));

                // A port named "ssh://nohost.invalid/gdb" gives no user: the host's only saved connection is taken.
                var ex = Assert.Throws<Exception>(() => new PortSupplierSettings().AcquireConnection(new RemoteHostSettings { HostName = "nohost.invalid", Transport = TransportType.SSH }));
                // The message names user, host and port of the saved connection, so the saved port
                // 2222 is what the connection used.
                Assert.StartsWith("Cannot connect to " + user + "@nohost.invalid:2222: ", ex.Message);
                ex = Assert.Throws<Exception>(() => new PortSupplierSettings().AcquireConnection(new RemoteHostSettings { HostName = "nohost.invalid", UserName = "someone-else", Transport = TransportType.SSH }));
                // With a user given and no connection saved for that user, the error says so
                // rather than trying to connect.
                Assert.Contains("No SSH connection to someone-else@nohost.invalid is saved", ex.Message);
            }
            finally
            {
                // The saved host has a file of its own; deleting it in finally keeps it out of
                // later runs even when an assertion fails.
                File.Delete(saved.FileName);
            }
        }
    }

    // The add-in's Android commands on an Android project. No device is here: the commands talk to a small adb script
    // that answers as adb does and notes what it was asked.
    [Collection("WinForms screens")]
    public class AndroidAppLauncherTests : IDisposable
    {
        /// <summary>
        /// The script appends each command line to adb.log beside itself, lists the device in
        /// ADB_DEVICE for "devices", answers install, start and uninstall of com.example.App on
        /// emulator-5554, and exits 1 on any other command, so an unexpected command fails the
        /// test.
        /// </summary>
        const string FakeAdb = @"#!/bin/sh
echo ""$*"" >> ""$(dirname ""$0"")/adb.log""
case ""$*"" in
devices) printf 'List of devices attached\n%s\n\n' ""$ADB_DEVICE"" ;;
'-s emulator-5554 install -r '*) echo 'Success' ;;
'-s emulator-5554 shell am start -n com.example.App/android.app.NativeActivity') echo 'Starting: Intent { cmp=com.example.App/android.app.NativeActivity }' ;;
'-s emulator-5554 uninstall com.example.App') echo 'Success' ;;
*) echo ""adb: unknown command $*"" >&2; exit 1 ;;
esac
";

        readonly string _Dir = Path.Combine(Path.GetTempPath(), "ObraVikAndroidApp-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// PATH is kept to be restored in Dispose, since the test puts the tools directory in front
        /// of it.
        /// </summary>
        readonly string _Path = Environment.GetEnvironmentVariable("PATH");

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _Path);
            Environment.SetEnvironmentVariable("ADB_DEVICE", null);
            Directory.Delete(_Dir, true);
        }

        [Fact]
        public void DeployStartAndRemoveTheAppOfAnAndroidProjectThroughAdb()
        {
            string tools = Path.Combine(_Dir, "tools"), project = Path.Combine(_Dir, "App");
            Directory.CreateDirectory(tools);
            Directory.CreateDirectory(Path.Combine(project, "bin"));
            File.WriteAllText(Path.Combine(tools, "adb"), FakeAdb);
            // The script must be executable to be started as adb.
            Process.Start("chmod", "+x \"" + Path.Combine(tools, "adb") + "\"").WaitForExit();
            // Prepending makes this adb win over any adb installed on the machine.
            Environment.SetEnvironmentVariable("PATH", tools + Path.PathSeparator + _Path);
            // The manifest comes from the shipped NativeActivity template with the project name
            // filled in; the log below shows it yields the package com.example.App.
            File.WriteAllText(Path.Combine(project, "AndroidManifest.xml"), File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(AndroidAppLauncher).Assembly.Location), "ProjectTemplates", "Android", "NativeActivity", "AndroidManifest.xml")).Replace("$$PROJECTNAMEBASE$$", "App"));
            // An empty package file is enough: only its path reaches adb, and the script never
            // reads it.
            File.WriteAllText(Path.Combine(project, "bin", "App-debug.apk"), "");
            string settingsFile = Path.Combine(project, "App-Debug.vgdbsettings");
            new ObraVikProjectSettings2 { ConfigurationName = "Debug", Debug = new ObraVik.Backend.Subsystems.Debugging.AndroidDebugSubsystemSettings() }.SaveAsOrThrow(settingsFile);
            var info = new ProjectSettingsFileInfo(settingsFile);
            var context = new ContextInfo(ProjectSettingsLoader.Load(info, false), new ObraVikSettings(false), new GDBSessionLaunchOptions(), null, false);

            // With no device, the command stops before it does anything.
            Assert.Equal("No Android device is connected", Assert.Throws<Exception>(() => new AndroidAppLauncher(context, true)).Message);

            // The value has the form of a line of "adb devices" output, serial and state separated
            // by a tab; the launcher then addresses that serial with -s.
            Environment.SetEnvironmentVariable("ADB_DEVICE", "emulator-5554\tdevice");
            var launcher = new AndroidAppLauncher(context, true);
            Assert.True(launcher.AndroidManifestPathKnown());
            launcher.Deploy(info);
            launcher.StartApp(info);
            launcher.RemoveApp();
            // The two "devices" lines come from the two launchers constructed, the refused one
            // included; deploy, start and remove then send one command each.
            Assert.Equal(new[]
            {
                "devices",
                "devices",
                "-s emulator-5554 install -r " + Path.Combine(project, "bin", "App-debug.apk"),
                "-s emulator-5554 shell am start -n com.example.App/android.app.NativeActivity",
                "-s emulator-5554 uninstall com.example.App",
            }, File.ReadAllLines(Path.Combine(tools, "adb.log")));

            // adb's answer to a failed installation fails the command.
            File.WriteAllText(Path.Combine(tools, "adb"), FakeAdb.Replace("echo 'Success'", "echo 'Failure [INSTALL_FAILED_OLDER_SDK]'"));
            // The script still exits 0 after printing the failure, so the launcher must read adb's
            // output to see that the install failed.
            Assert.Contains("INSTALL_FAILED_OLDER_SDK", Assert.Throws<Exception>(() => launcher.Deploy(info)).Message);
        }
    }

    // Visual Studio's build of a project (its build command starts ObraVik.exe) run by the inline builder of the
    // process that started it.
    public class InlineBuilderTests : IDisposable
    {
        readonly string _Dir = Path.Combine(Path.GetTempPath(), "ObraVikInlineBuild-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(_Dir, true);
        }

        [Fact]
        public void ABuildThatTheIdeStartsRunsInTheIdesProcess()
        {
            Directory.CreateDirectory(_Dir);
            string settingsFile = Path.Combine(_Dir, "App-Debug.vgdbsettings");
            new ObraVikProjectSettings2
            {
                ConfigurationName = "Debug",
                Build = new BasicCustomBuildSubsystemSettings { BuildCommand = new CommandLineAction { Command = "sh", Arguments = "-c \"echo built by $PPID in $PWD\"" } },
            }.SaveAsOrThrow(settingsFile);
            // This assembly is the ObraVik.exe that is run under mono below.
            string exe = typeof(InlineBuilder).Assembly.Location;

            // While the InlineBuilder lives, $PPID in the output equals this process's id, so the
            // shell was started here and not by the child; $PWD shows the child's working
            // directory was passed on.
            using (new InlineBuilder(new ObraVikSettings(false)))
            {
                Assert.Equal(0, BuildTests.Run("mono", $"\"{exe}\" Build App-Debug.vgdbsettings", _Dir, out string output));
                Assert.Contains("built by " + Process.GetCurrentProcess().Id + " in " + _Dir, output);
                // Build without a settings file exits 1 and prints the usage text.
                Assert.Equal(1, BuildTests.Run("mono", $"\"{exe}\" Build", _Dir, out output));
                Assert.Contains("Usage: ObraVik.exe", output);
            }
            // Disposing the builder removes the variable that tells a child process where to hand
            // its build.
            Assert.Null(Environment.GetEnvironmentVariable(InlineBuilder.PipeVariable));
            // Without the inline builder, the child runs the build itself, so the shell's parent
            // is no longer this process.
            Assert.Equal(0, BuildTests.Run("mono", $"\"{exe}\" Build App-Debug.vgdbsettings", _Dir, out string alone));
            Assert.DoesNotContain("built by " + Process.GetCurrentProcess().Id + " ", alone);
        }
    }
}
