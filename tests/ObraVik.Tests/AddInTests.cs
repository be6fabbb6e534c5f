using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Moq;
using ObraVik.VSPackage;
using Xunit;

namespace ObraVik.Tests
{
    /// <summary>
    /// The package as Visual Studio makes it, without Visual Studio: MPF's constructor runs, the package's own does
    /// not (it binds WPF brush keys, which Mono lacks). The package is registered as loaded while a test uses it, so
    /// these tests run apart from the others (messages would be shown).
    /// </summary>
    static class TestPackage
    {
        public static ObraVikPackage Create()
        {
            var package = (ObraVikPackage)FormatterServices.GetUninitializedObject(typeof(ObraVikPackage));
            typeof(Package).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null).Invoke(package, null);
            typeof(ObraVikPackage).GetField("Config").SetValue(package, new ObraVikSettings());
            return package;
        }

        public static void SetLoaded(ObraVikPackage package)
        {
            typeof(ObraVikPackage).GetProperty("Instance").SetValue(null, package);
        }
    }

    /// <summary>
    /// The add-in's commands as the package's start-up creates them (its Create*Commands events, which the add-in's
    /// constructor hooks). The constructor also creates the hosts of the WPF tool windows, which Mono cannot load, so
    /// the add-in is made without it and its command creation is called as the events call it.
    /// </summary>
    [Collection("WinForms screens")]
    public class AddInTests : IDisposable
    {
        readonly ObraVikPackage _Package = TestPackage.Create();

        public AddInTests()
        {
            TestPackage.SetLoaded(_Package);
        }

        public void Dispose()
        {
            TestPackage.SetLoaded(null);
        }

        ObraVikAddIn CreateAddIn(Mock<DTE> dte = null)
        {
            dte = dte ?? new Mock<DTE>();
            dte.Setup(d => d.Version).Returns("17.0");
            var addIn = (ObraVikAddIn)FormatterServices.GetUninitializedObject(typeof(ObraVikAddIn));
            typeof(AddInBase).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(DTE), typeof(ObraVikPackageCommon) }, null).Invoke(addIn, new object[] { dte.Object, _Package });
            return addIn;
        }

        static List<T> CreateCommands<T>(ObraVikAddIn addIn, string method, ObraVikPackageCommon package)
        {
            var commands = new List<T>();
            typeof(ObraVikAddIn).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(addIn, new object[] { package, commands });
            return commands;
        }

        [Fact]
        public void TheAddInsCommandTableHasOneHandlerPerIdAndUnlicensedCommandsStayUnavailable()
        {
            var addIn = CreateAddIn();
            var normal = CreateCommands<SettingsMenuCommand>(addIn, "RegisterNormalCommands", _Package);
            var context = CreateCommands<SelectionMenuCommand>(addIn, "RegisterContextCommands", _Package);

            // What DoInitialize adds to the menu command service, which refuses a second command of an ID.
            var service = new OleMenuCommandService(new Mock<IServiceProvider>().Object);
            foreach (var command in normal.Cast<MenuCommand>().Concat(context))
                service.AddCommand(command);
            foreach (var combo in CreateCommands<PairedMenuCommands>(addIn, "RegisterComboCommands", _Package))
                combo.RegisterCommands(service);
            foreach (var group in CreateCommands<CommandGroup>(addIn, "RegisterDropDownCommands", _Package))
                group.RegisterCommands(service);

            Assert.All(normal.Cast<MenuCommand>().Concat(context), c => Assert.Equal(PackageGuids.DebugEngineGuidValue, c.CommandID.Guid));
            Assert.Equal(normal.Count, normal.Select(c => c.GetType()).Distinct().Count());
            Assert.Same(normal.Single(c => c.GetType().Name == "LaunchGDBProject"), service.FindCommand(new CommandID(PackageGuids.DebugEngineGuidValue, (int)WindowEvent.Event257)));
            Assert.Same(context.Single(c => c.GetType().Name == "ImportFolderRecursively"), service.FindCommand(new CommandID(PackageGuids.DebugEngineGuidValue, (int)WindowMessage.Message285)));

            // A project of this product is the startup project: the commands on it become available, except those the
            // licence lacks (here: custom shortcuts). The Android ones were made unavailable: Android support is off.
            foreach (var command in normal.OfType<MenuCommandHandler>().Where(c => !c.IsAndroid))
                command.Available = true;
            Assert.True(normal.Single(c => c.GetType().Name == "LaunchGDBProject").Visible);
            Assert.False(normal.Single(c => c.GetType().Name == "ExportProjectTemplate").Visible);
            Assert.False(normal.Single(c => c.GetType().Name == "AndroidDeploy").Visible);
            var importFolder = (OleMenuCommand)context.Single(c => c.GetType().Name == "ImportFolderRecursively");
            Assert.NotEqual(0, importFolder.OleStatus);
            Assert.False(importFolder.Visible);
        }
    
        /// <summary>
        /// The shell creates the new-project wizards from their CLSIDs (the package's ProvideObject registrations),
        /// each making its project template; running one is behind the licence check, which the add-in answers.
        /// </summary>
        [Fact]
        public void TheNewProjectWizardsMakeTheirTemplatesAndRefuseToRunWithoutALicence()
        {
            var instance = typeof(ObraVikAddIn).GetField("Instance", BindingFlags.Static | BindingFlags.NonPublic);
            instance.SetValue(null, CreateAddIn());
            var log = new StringWriter();
            var listener = new System.Diagnostics.TextWriterTraceListener(log);
            System.Diagnostics.Trace.Listeners.Add(listener);
            try
            {
                foreach (var type in new[] { typeof(AndroidProjectWizard), typeof(CustomProjectWizard), typeof(EmbeddedProjectWizard), typeof(LinuxProjectWizard), typeof(WindowsProjectWizard) })
                {
                    var wizard = (IDTWizard)Activator.CreateInstance(type);
                    var shell = new Mock<DTE>(MockBehavior.Strict);
                    object[] data = { "", "App", "/tmp/App", null, true, "" }, replacements = new object[0];
                    var result = wizardResult.wizardResultCancel;
                    wizard.Execute(shell.Object, IntPtr.Zero, ref data, ref replacements, ref result);
                    Assert.Equal(wizardResult.wizardResultCancel, result);
                }
            }
            finally
            {
                System.Diagnostics.Trace.Listeners.Remove(listener);
                instance.SetValue(null, null);
            }
            Assert.Equal(5, System.Text.RegularExpressions.Regex.Matches(log.ToString(), "Your trial has expired").Count);
        }

        /// <summary>
        /// The .vgdbsettings editor's document (ProjectSettingsPane). Its factory makes it with MPF's service provider,
        /// whose GetService needs WPF, which Mono lacks: here the pane gets Visual Studio's automation object from the
        /// test. It opens the settings of the solution's project configuration that uses the file, and saves them back.
        /// </summary>
        [Fact]
        public void TheSettingsEditorOpensTheSettingsOfTheConfigurationThatUsesTheFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ObraVikSettingsPane-" + Guid.NewGuid().ToString("N"));
            string file = Path.Combine(dir, "App-Debug.vgdbsettings");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "App.vcxproj"), "<Project/>");
            new ObraVikProjectSettings2
            {
                ConfigurationName = "Debug",
                Project = new ObraVik.Backend.Subsystems.Project.LinuxProjectSubsystemSettings(),
                Build = new ObraVik.Backend.Subsystems.Build.BasicCustomBuildSubsystemSettings { AbsoluteTargetPath = "$(SourceDir)/app" },
                Debug = new ObraVik.Backend.Subsystems.Debugging.RemoteDebugSubsystemSettings(),
            }.SaveAsOrThrow(file);
            var project = PackageTests.VcProject(Path.Combine(dir, "App.vcxproj"), PackageTests.VcConfiguration("Debug|Win32", Microsoft.VisualStudio.VCProjectEngine.ConfigurationTypes.typeApplication, new Dictionary<string, string> { { "$(ObraVikSettingsFile)", "App-Debug.vgdbsettings" } }));
            // The solution's projects and the project's configurations, as Visual Studio's automation lists them.
            var dte = Mock.Get(project.Object.DTE);
            var projects = new Mock<Projects>();
            projects.SetupGet(p => p.Count).Returns(1);
            projects.Setup(p => p.Item(1)).Returns(project.Object);
            Mock.Get(dte.Object.Solution).SetupGet(s => s.Projects).Returns(projects.Object);
            var configuration = new Mock<Configuration>();
            configuration.SetupGet(c => c.ConfigurationName).Returns("Debug");
            configuration.SetupGet(c => c.PlatformName).Returns("Win32");
            var configurations = new Mock<ConfigurationManager>();
            configurations.SetupGet(c => c.Count).Returns(1);
            configurations.Setup(c => c.Item(1, "")).Returns(configuration.Object);
            project.SetupGet(p => p.ConfigurationManager).Returns(configurations.Object);
            var services = new Mock<IServiceProvider>();
            services.Setup(s => s.GetService(typeof(DTE))).Returns(dte.Object);

            var instance = typeof(ObraVikAddIn).GetField("Instance", BindingFlags.Static | BindingFlags.NonPublic);
            instance.SetValue(null, CreateAddIn(dte));
            try
            {
                var pane = new ProjectSettingsPane(services.Object);
                using (var form = new System.Windows.Forms.Form())
                {
                    var editor = (ProjectSettingsControl)pane.Window;
                    form.Controls.Add(editor);
                    form.Show();

                    // A file that no configuration of the solution uses does not open.
                    Assert.NotEqual(0, pane.LoadDocData(Path.Combine(dir, "Other.vgdbsettings")));
                    Assert.Equal(0, pane.LoadDocData(file));
                    System.Windows.Forms.Application.DoEvents();
                    Assert.Contains(editor.Controls.OfType<System.Windows.Forms.Label>(), l => l.Text == "Debug|Win32");
                    pane.GetCurFile(out string current, out _);
                    Assert.Equal(file, current);
                    pane.IsDocDataDirty(out int dirty);
                    Assert.Equal(0, dirty);

                    File.Delete(file);
                    Assert.Equal(0, pane.SaveDocData(Microsoft.VisualStudio.Shell.Interop.VSSAVEFLAGS.VSSAVE_Save, out string saved, out _));
                    Assert.Equal(file, saved);
                    Assert.Equal("Debug", ProjectSettingsLoader.Load(new ProjectSettingsFileInfo(file, null), false).ConfigurationName);
                }
            }
            finally
            {
                instance.SetValue(null, null);
                Directory.Delete(dir, true);
            }
        }
    }
}
