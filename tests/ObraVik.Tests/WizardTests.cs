/*
 * Runs the new-project wizards against a mocked IDE project that records the files added to it and
 * the properties set on its Debug and Release configurations. Each test generates into a per-test
 * temp folder and checks the files written. The saved settings files are reloaded with the
 * settings serializer and checked too. Some tests go further and build what was generated, using
 * mono with the package's executable, gcc or make, and run the result. Steps that are not public
 * are called through reflection. The package test writes a catalog and installs a package in the
 * machine's own locations, and removes both in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Moq;
using ObraVik.Backend.Subsystems.Build;
using ObraVik.Backend.Subsystems.Settings;
using ObraVik.Wizard;
using ObraVik.Wizard.Custom;
using ObraVik.Wizard.Linux;
using ObraVik.Wizard.VSIntegration;
using ObraVikProjectHelpers;
using ZalmeZa.Commands;
using ObraVik.Wizard.Toolchains;
using VSVersionAdapter;
using Xunit;

namespace ObraVik.Tests
{
    /// <summary>
    /// The new-project wizards writing projects into empty folders. Visual Studio's project is a mock with a Debug
    /// and a Release configuration that records what the wizard sets.
    /// </summary>
    public class WizardTests : IDisposable
    {
        /// <summary>
        /// The folder holding the wizard assembly; the Linux test runs ObraVik.exe from here.
        /// </summary>
        static readonly string OutputDir = Path.GetDirectoryName(typeof(ProjectWizardImpl).Assembly.Location);
        /// <summary>
        /// Not created up front. Some tests create it themselves, others leave it to the generator,
        /// and the licence test checks that it never appears, so Dispose deletes it only if it
        /// exists.
        /// </summary>
        readonly string _Dir = Path.Combine(Path.GetTempPath(), "ObraVikWizardTests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_Dir))
                Directory.Delete(_Dir, true);
        }

        /// <summary>
        /// A mock project whose source, header and root folders are one folder mock, so every added
        /// file, nested or not, lands in Files.
        /// </summary>
        internal class VisualStudioProject
        {
            public readonly Mock<IVCProject> Project = new Mock<IVCProject>();
            public readonly List<string> Files = new List<string>();
            public readonly Dictionary<string, Mock<IMakeConfiguration>> Configurations = new Dictionary<string, Mock<IMakeConfiguration>>();

            public VisualStudioProject(string dir, string name)
            {
                var folder = new Mock<IProjectFolder>();
                // Records each added file instead of touching a real project.
                folder.Setup(f => f.AddFile(It.IsAny<string>())).Callback<string>(Files.Add);
                // Adding a subfolder returns the same folder mock, so files added under it are
                // recorded too.
                folder.Setup(f => f.AddFolder(It.IsAny<string>(), It.IsAny<string>())).Returns(folder.Object);
                var configurations = new List<IVCConfiguration>();
                foreach (var cfgName in new[] { "Debug", "Release" })
                {
                    var make = new Mock<IMakeConfiguration>();
                    // Lets properties the wizard sets, such as BuildCommand, be read back. Name is
                    // set after this call, so it is kept as a stored property.
                    make.SetupAllProperties();
                    make.Object.Name = cfgName;
                    make.Setup(c => c.IsMakefileConfiguration).Returns(true);
                    make.Setup(c => c.NameIncludingPlatform).Returns(cfgName + "|Win32");
                    // Expands only $(ProjectDir), to the folder plus a slash: "$(ProjectDir)tool"
                    // becomes dir + "/tool".
                    make.Setup(c => c.ExpandMacros(It.IsAny<string>())).Returns<string>(text => text.Replace("$(ProjectDir)", dir + "/"));
                    Configurations[cfgName] = make;
                    configurations.Add(make.Object);
                }
                Project.Setup(p => p.FullPath).Returns(Path.Combine(dir, name + ".vcxproj"));
                Project.Setup(p => p.SourceFilesFolder).Returns(folder.Object);
                Project.Setup(p => p.HeaderFilesFolder).Returns(folder.Object);
                Project.Setup(p => p.RootPseudofolder).Returns(folder.Object);
                Project.Setup(p => p.Configurations).Returns(configurations.ToArray());
                // The lambda returns the list as it is at each call, so files added later are
                // included.
                Project.Setup(p => p.AllFiles).Returns(() => Files.ToArray());
            }

            /// <summary>
            /// Builds a fresh entry on each access, with null for its second argument.
            /// </summary>
            public SetupProjectEntry Entry => new SetupProjectEntry(Project.Object, null);
        }

        [Fact]
        public void LinuxTemplateWritesAMakeProjectThatObraVikBuildsWithGcc()
        {
            var project = new VisualStudioProject(_Dir, "Greeter");
            var toolchain = new ToolchainDefinition { GCC = "gcc", GXX = "g++", GDB = "gdb" };
            var state = new LinuxWizardState
            {
                ProjectType = LinuxProjectType.NewApp,
                NewProjectTemplate = ProjectTemplateCatalog.LoadTemplates("GCC").Single(t => t.Name == "Hello world"),
                TargetSettings = new LinuxTargetSettings { BuildOnWindows = true, Toolchain = toolchain, ToolchainTestResult = ToolchainTestResults.TestToolchain(toolchain) },
                SourceDispositionSettings = new LinuxSourceDispositionSettings(),
            };
            // Generates the project; on disk it writes the makefiles and a settings file per
            // configuration, but only the source file is added to the project.
            new LinuxProjectTemplate().GenerateProject(state, project.Entry, _Dir, "Greeter");

            Assert.Equal(new[] { "Greeter.cpp" }, project.Files);
            foreach (var file in new[] { "Greeter.cpp", "Makefile", "Debug.mak", "Release.mak", "Greeter-Debug.vgdbsettings", "Greeter-Release.vgdbsettings" })
                Assert.True(File.Exists(Path.Combine(_Dir, file)), file);
            Assert.Contains("-O0", File.ReadAllText(Path.Combine(_Dir, "Debug.mak")));
            var debug = project.Configurations["Debug"].Object;
            // The configuration's build command asks ObraVik to build from that configuration's
            // settings file.
            Assert.Contains("Build \"$(ProjectDir)Greeter-Debug.vgdbsettings\"", debug.BuildCommand);
            Assert.Contains("__GNUC__", debug.PreprocessorDefinitions);

            string settings = Path.Combine(_Dir, "Greeter-Debug.vgdbsettings");
            // Builds through the real executable under mono, then runs the built Debug program and
            // checks what it prints.
            Assert.True(BuildTests.Run("mono", $"\"{Path.Combine(OutputDir, "ObraVik.exe")}\" Build \"{settings}\"", _Dir, out string output) == 0, output);
            Assert.True(BuildTests.Run(Path.Combine(_Dir, "Debug", "Greeter"), "", _Dir, out output) == 0, output);
            Assert.Equal("Hello from Greeter!\n", output);
        }
    
        [Fact]
        public void CustomWizardStateGivesEachConfigurationItsCommandsAndSettingsFile()
        {
            var project = new VisualStudioProject(_Dir, "Tool");
            var state = new CustomWizardState
            {
                BuildCommand = new CommandLineAction { Command = "gcc", Arguments = "-o tool tool.c", WorkingDirectory = "$(ProjectDir)" },
                CleanCommand = new CommandLineAction { Command = "rm", Arguments = "-f tool", WorkingDirectory = "$(ProjectDir)" },
                AbsoluteTargetPath = "$(ProjectDir)/tool",
                GDBLaunch = new GDBLaunchParametersNewInstance { GDBExe = "gdb", DebuggedProgram = "$(ProjectDir)/tool" },
                Completion = new CustomWizardCompletionResult(),
            };
            var results = new ObraVikVSTemplateWrapper.WizardResults { Entry = project.Entry };
            // Calls the wizard's non-public generation step directly, skipping its pages.
            typeof(CustomProjectWizardImpl).GetMethod("GenerateProjectFiles", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(new CustomProjectWizardImpl(), new object[] { state, results, _Dir, "Tool" });

            SettingsSerializers.GetSerializers(out var serializer, out _);
            foreach (var cfg in new[] { "Debug", "Release" })
            {
                // Each configuration gets its own settings file with its name, the build command's
                // arguments and the Windows project subsystem.
                var settings = ObraVikProjectSettings2.Load(serializer, Path.Combine(_Dir, "Tool-" + cfg + ".vgdbsettings"));
                Assert.Equal(cfg, settings.ConfigurationName);
                Assert.Equal("-o tool tool.c", ((BasicCustomBuildSubsystemSettings)settings.Build).BuildCommand.Arguments);
                Assert.IsType<ObraVik.Backend.Subsystems.Project.WindowsProjectSubsystemSettings>(settings.Project);
                Assert.Contains("Clean \"$(ProjectDir)Tool-" + cfg + ".vgdbsettings\"", project.Configurations[cfg].Object.CleanCommand);
            }
        }

        [Fact]
        public void CustomEmbeddedAndAndroidWizardsNeedALicenceThatSupportsThem()
        {
            // A strict mock throws on any member the test has not set up. Each wizard must cancel
            // with OperationCanceledException, and the folder must not be created.
            var host = new Mock<IProjectWizardHost>(MockBehavior.Strict);
            Assert.Throws<OperationCanceledException>(() => new CustomProjectWizardImpl().AddProject(host.Object, _Dir, "Tool"));
            Assert.Throws<OperationCanceledException>(() => new ObraVik.Wizard.Embedded.EmbeddedProjectWizardImpl().AddProject(host.Object, _Dir, "Blink"));
            Assert.Throws<OperationCanceledException>(() => new AndroidProjectTemplate().AddProject(host.Object, _Dir, "App"));
            Assert.False(Directory.Exists(_Dir));
        }

        [Fact]
        public void WindowsAndAndroidTemplatesWriteTheirFilesAndSettings()
        {
            var windows = new VisualStudioProject(Path.Combine(_Dir, "Win"), "Tool");
            var mingw = new ToolchainDefinition { Location = "C:/MinGW", GCC = "C:/MinGW/bin/gcc.exe", GXX = "C:/MinGW/bin/g++.exe", GDB = "C:/MinGW/bin/gdb.exe" };
            // A MinGW dynamic library: Tool.cpp and Tool.h are added, and the Makefile targets a
            // shared library.
            new WindowsProjectTemplate().GenerateProject(ObraVik.Wizard.Windows.WindowsProjectType.NewDynamicLibrary, ProjectTemplateCatalog.LoadTemplates("GCC").Single(t => t.Name == "Library"),
                mingw, windows.Entry, Path.Combine(_Dir, "Win"), "Tool");
            Assert.Equal(new[] { "Tool.cpp", "Tool.h" }, windows.Files.OrderBy(f => f));
            Assert.Contains("TARGETTYPE := SHARED", File.ReadAllText(Path.Combine(_Dir, "Win", "Makefile")));
            // The archiver sits next to the compiler in the toolchain's bin folder.
            Assert.Contains("AR := C:/MinGW/bin/ar.exe", File.ReadAllText(Path.Combine(_Dir, "Win", "Release.mak")));
            SettingsSerializers.GetSerializers(out var serializer, out _);
            var settings = ObraVikProjectSettings2.Load(serializer, Path.Combine(_Dir, "Win", "Tool-Release.vgdbsettings"));
            // The Release target path is relative, under the configuration's folder, and debugging
            // uses the toolchain's gdb.
            Assert.Equal("$(ConfigurationName)/Tool.dll", ((BasicCustomBuildSubsystemSettings)settings.Build).AbsoluteTargetPath);
            Assert.Equal("C:/MinGW/bin/gdb.exe", ((ObraVik.Backend.Subsystems.DirectDebugSubsystemSettingsBase)settings.Debug).LaunchGDBSettings.GDBExe);

            var android = new VisualStudioProject(Path.Combine(_Dir, "Droid"), "App");
            // For Android the sources live under jni, the build command is ndk-build under the
            // given NDK root, and the target is the library for armeabi-v7a.
            new AndroidProjectTemplate().GenerateProject(ProjectTemplateCatalog.LoadTemplates("Android").Single(), "/opt/ndk", android.Entry, Path.Combine(_Dir, "Droid"), "App");
            Assert.Contains("LOCAL_MODULE := App", File.ReadAllText(Path.Combine(_Dir, "Droid", "jni", "Android.mk")));
            Assert.Contains(Path.Combine("jni", "App.c"), android.Files);
            var build = (BasicCustomBuildSubsystemSettings)ObraVikProjectSettings2.Load(serializer, Path.Combine(_Dir, "Droid", "App-Debug.vgdbsettings")).Build;
            Assert.Equal("/opt/ndk/ndk-build", build.BuildCommand.Command);
            Assert.Equal("libs/armeabi-v7a/libApp.so", build.AbsoluteTargetPath);
        }
    
        [Fact]
        public void ProjectPropertiesLoadAConfigurationsSettingsAndSaveAChangeBack()
        {
            var project = new VisualStudioProject(_Dir, "App");
            var debug = project.Configurations["Debug"].Object;
            // Stores the Debug configuration's choice in the project before the settings file it
            // will read is written.
            ConfigurationSelections.StoreBuildConfiguration(project.Project.Object, debug);
            Directory.CreateDirectory(_Dir);
            new ObraVikProjectSettings2
            {
                ConfigurationName = "Debug",
                Project = new ObraVik.Backend.Subsystems.Project.LinuxProjectSubsystemSettings(),
                Build = new BasicCustomBuildSubsystemSettings { AbsoluteTargetPath = "$(SourceDir)/app" },
                Debug = new ObraVik.Backend.Subsystems.Debugging.RemoteDebugSubsystemSettings(),
            }.SaveAsOrThrow(Path.Combine(_Dir, "App-Debug.vgdbsettings"));

            // Loads the Debug settings file; the context's saved file name shows which file it
            // came from.
            var selection = new ConfigurationSelections.ConfigurationSelection(debug, true);
            var context = selection.CreateContext();
            Assert.Equal(Path.Combine(_Dir, "App-Debug.vgdbsettings"), context.EngineSettings.SavedFileName);
            // What the Additional GDB Commands page saves into the settings it is given.
            selection.MakefileSettings.As<ObraVik.Backend.Subsystems.DebugSubsystemSettingsBase>().AdditionalStartupCommands = new GDBStartup { GDBStartupCommands = new[] { "set print pretty on" } };
            // Saves the changed debug settings; a new selection on the same configuration reads
            // them back.
            selection.Save();

            var reloaded = new ConfigurationSelections.ConfigurationSelection(debug, true);
            Assert.Equal(new[] { "set print pretty on" }, reloaded.MakefileSettings.As<ObraVik.Backend.Subsystems.DebugSubsystemSettingsBase>().AdditionalStartupCommands.GDBStartupCommands);
            // Asking for a subsystem type the settings do not hold throws.
            Assert.Throws<InvalidCastException>(() => reloaded.MakefileSettings.As<ObraVik.Backend.Subsystems.Build.MSBuild.MSBuildSubsystemSettings>());

            // A configuration that ObraVik does not build has no settings.
            var release = project.Configurations["Release"].Object;
            Assert.Null(new ConfigurationSelections.ConfigurationSelection(release, false).MakefileSettings);
            // For a configuration without stored settings, false gives null settings and true
            // throws.
            Assert.Throws<Exception>(() => new ConfigurationSelections.ConfigurationSelection(release, true));

            // The window lists the configurations that ObraVik builds and the pages, by their sort order.
            var generated = new Mock<IGeneratedProject>();
            generated.Setup(p => p.FullPath).Returns(project.Project.Object.FullPath);
            generated.Setup(p => p.ActiveConfiguration).Returns("Debug|Win32");
            generated.Setup(p => p.VCProject).Returns(project.Project.Object);
            // The window is built from the generated project and uses its active configuration,
            // Debug|Win32.
            using (var window = new ConfigurationSelections(generated.Object))
            {
                Assert.Equal(new[] { "Debug|Win32" }, window.Controls.OfType<System.Windows.Forms.ComboBox>().Single().Items.Cast<object>().Select(i => i.ToString()));
                var pages = window.Controls.OfType<ProjectSettingsControl>().Single().Controls.OfType<System.Windows.Forms.ListBox>().Single().Items.Cast<object>().Select(i => i.ToString()).ToList();
                // The page list follows sort order, so Advanced GDB Settings comes before
                // Additional GDB Commands. The message lists the pages when the check fails.
                Assert.True(pages.IndexOf("Advanced GDB Settings") >= 0 && pages.IndexOf("Advanced GDB Settings") < pages.IndexOf("Additional GDB Commands"), string.Join(", ", pages));
                Assert.False(window.IsSaved());
            }
        }
    
        [Fact]
        public void ATestFrameworkPackageOfTheCatalogIsInstalledAndFound()
        {
            string catalogFile = ObraVik.Backend.DownloadablePackageCatalog.CatalogFile, packageDir = Path.Combine(ObraVik.Backend.ResourceUtils.ToolPackageDirectory, "com.example.tests.minitest");
            // The catalog file and package folder are real machine locations that the finally
            // block deletes, so the test refuses to run if either already exists.
            Assert.False(File.Exists(catalogFile) || Directory.Exists(packageDir), "A catalog or package of this machine is in the way");
            try
            {
                Directory.CreateDirectory(_Dir);
                string archive = Path.Combine(_Dir, "minitest.zip");
                // A one-entry archive holding only the framework definition, which has a Linux
                // section and no others.
                using (var zip = System.IO.Compression.ZipFile.Open(archive, System.IO.Compression.ZipArchiveMode.Create))
                using (var writer = new StreamWriter(zip.CreateEntry("TestFramework.xml").Open()))
                    writer.Write("<TestFrameworkDefinition><ID>com.example.tests.minitest</ID><Name>MiniTest</Name><Linux /></TestFrameworkDefinition>");
                Directory.CreateDirectory(Path.GetDirectoryName(catalogFile));
                // The catalog points at the archive through a file URI, so installing reads it
                // from the temp folder.
                BSPEngine.XmlTools.SaveObject(new ObraVik.Backend.DownloadablePackageCatalog
                {
                    Packages = new ObraVik.Backend.DownloadablePackageCatalog.PackageSummary[]
                    {
                        new ObraVik.Backend.DownloadablePackageCatalog.TFPSummary { PackageID = "com.example.tests.minitest", PackageDescription = "MiniTest", PackageURL = new Uri(archive).AbsoluteUri },
                    }
                }, catalogFile);

                var catalog = ObraVik.Backend.DownloadablePackageCatalog.DownloadCatalog(false, true);
                var job = catalog.Packages.Single().ToInstallationJob();
                // Installs the one job and returns how many packages were installed: one here, and
                // zero for the missing archive below.
                Assert.Equal(1, ObraVik.Wizard.Toolchains.Installation.PackageInstaller.InstallPackages(new[] { job }, 2));
                // Flushes the caches so the newly installed framework is found.
                var framework = ObraVikGlobals.MakeTestFrameworkMapAndFlushCaches().Single(f => f.Key.ID == "com.example.tests.minitest");
                Assert.NotNull(framework.Key.GetProjectData(BSPEngine.ToolchainType.Linux));
                Assert.Null(framework.Key.GetProjectData(BSPEngine.ToolchainType.Embedded));

                job.URL = new Uri(Path.Combine(_Dir, "missing.zip")).AbsoluteUri;
                Assert.Equal(0, ObraVik.Wizard.Toolchains.Installation.PackageInstaller.InstallPackages(new[] { job }, 1));
            }
            finally
            {
                File.Delete(catalogFile);
                if (Directory.Exists(packageDir))
                    Directory.Delete(packageDir, true);
            }
        }
    
        [Fact]
        public void EmbeddedWizardStateGivesANewProgramItsProfileSourcesAndMakefile()
        {
            // A BSP with one device, whose toolchain folder has the machine's gcc as its compiler.
            string toolchainDir = Path.Combine(_Dir, "toolchain");
            Directory.CreateDirectory(Path.Combine(toolchainDir, "bin"));
            // Links the machine's gcc and g++ into the toolchain's bin folder, so the generated
            // makefile compiles with them.
            BuildTests.Run("ln", $"-s /usr/bin/gcc \"{toolchainDir}/bin/gcc\"", _Dir, out _);
            BuildTests.Run("ln", $"-s /usr/bin/g++ \"{toolchainDir}/bin/g++\"", _Dir, out _);
            var bsp = new BSPEngine.LoadedBSP
            {
                BSP = new BSPEngine.BoardSupportPackage { PackageID = "com.example.bsp", GeneratedMakFileName = "board.mak", Flags = new BSPEngine.ToolFlags { PreprocessorMacros = new[] { "BOARD_REV=2" } } },
                Directory = Path.Combine(_Dir, "bsp"),
                Toolchain = new BSPEngine.LoadedToolchain { Directory = toolchainDir, Toolchain = new BSPEngine.Toolchain { ToolchainID = "host-gcc" } },
            };
            var mcu = new BSPEngine.LoadedBSP.LoadedMCU { BSP = bsp, ExpandedMCU = new BSPEngine.MCU { ID = "DEMO42", CompilationFlags = new BSPEngine.ToolFlags { CFLAGS = "-DDEMO_CHIP" } } };
            var state = new ObraVik.Wizard.Embedded.EmbeddedWizardState
            {
                ProjectType = ObraVik.Wizard.Embedded.EmbeddedProjectType.NewELF,
                MCUSettings = ObraVik.Wizard.Embedded.EmbeddedMCUSelectionPage.MakeSettings(mcu),
            };
            var wizard = new ObraVik.Wizard.Embedded.EmbeddedProjectWizardImpl();
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            // Runs the wizard's non-public completion and setup steps directly, in order: setup
            // reads the completion from the state.
            state.Completion = (ObraVik.Wizard.Embedded.EmbeddedCompletionEntry)typeof(ObraVik.Wizard.Embedded.EmbeddedProjectWizardImpl).GetMethod("GenerateCompletion", flags).Invoke(wizard, new object[] { state, "Blink" });
            string dir = Path.Combine(_Dir, "Blink");
            var project = new VisualStudioProject(dir, "Blink");
            Directory.CreateDirectory(dir);
            typeof(ObraVik.Wizard.Embedded.EmbeddedProjectWizardImpl).GetMethod("SetupProject", flags).Invoke(wizard, new object[] { state, project.Entry, dir, "Blink", null });

            Assert.Equal(new[] { "Blink.c" }, project.Files);
            // The profile names the MCU and the BSP.
            var profile = BSPEngine.XmlTools.LoadObject<BSPEngine.EmbeddedProfile>(Path.Combine(dir, "board.xml"));
            Assert.Equal("DEMO42", profile.MCUID);
            Assert.Equal("com.example.bsp", profile.BspID);
            // Debug.mak combines the BSP's macros, the MCU's CFLAGS and the BSP folder.
            string debugFlags = File.ReadAllText(Path.Combine(dir, "Debug.mak"));
            Assert.Contains("BOARD_REV=2", debugFlags);
            Assert.Contains("-DDEMO_CHIP", debugFlags);
            Assert.Contains("BSP_ROOT := " + bsp.Directory, debugFlags);
            SettingsSerializers.GetSerializers(out var serializer, out _);
            var settings = ObraVikProjectSettings2.Load(serializer, Path.Combine(dir, "Blink-Debug.vgdbsettings"));
            Assert.Equal("board.xml", ((ObraVik.Backend.Subsystems.Project.EmbeddedProjectSubsystemSettings)settings.Project).EmbeddedProfileFile);
            // The make arguments select the configuration, as the build below does.
            Assert.Equal("CONFIG=Debug", ((ObraVik.Backend.Subsystems.Build.Make.MakeBuildSubsystemSettings)settings.Build).AdditionalMakeArguments);

            // The generated makefile builds the program with the toolchain's compiler.
            Assert.True(BuildTests.Run("make", "CONFIG=Debug", dir, out string output) == 0, output);
            Assert.True(File.Exists(Path.Combine(dir, "Debug", "Blink.elf")), output);
        }
    
        [Fact]
        public void LinuxWizardPagesFillTheWizardState()
        {
            var state = new LinuxWizardState();
            // Uses each page's defaults: two steps forward finish the dialog with OK.
            using (var wizard = new LinuxWizardDialog(state, "Greeter"))
            {
                Assert.Equal("Project type and template", wizard.CurrentPage.Title);
                wizard.GoForward();
                Assert.Equal("Build machine and toolchain", wizard.CurrentPage.Title);
                wizard.GoForward();
                Assert.Equal(System.Windows.Forms.DialogResult.OK, wizard.DialogResult);
            }
            // The defaults give a new application from the Hello world template, built on Windows
            // with g++, and the toolchain test result lists the __GNUC__ macro.
            Assert.Equal(LinuxProjectType.NewApp, state.ProjectType);
            Assert.Equal("Hello world", state.NewProjectTemplate.Name);
            Assert.True(state.TargetSettings.BuildOnWindows);
            Assert.Equal("g++", state.TargetSettings.Toolchain.GXX);
            Assert.Contains(state.TargetSettings.ToolchainTestResult.Symbols.PreprocessorMacros, m => m.Name == "__GNUC__");
        }
    }
}
