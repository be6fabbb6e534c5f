/*
 * Exercises the project contexts against real files in a per-test temporary folder. Each test
 * saves a settings file and, for makefile projects, a Debug flags file, builds a
 * ProjectSettingsBuilder or ContextInfo over them, and checks what the context reads, writes back
 * or runs. Configuration and project objects are Moq mocks whose include-path property keeps
 * assigned values, so the tests can read back what a context stores there. Tests that run
 * shortcuts or launch programs call real shell commands such as echo, sh, touch, false and sleep,
 * so they need those on the machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GalleRio.CppEngine;
using Moq;
using ObraVik.Backend.Subsystems;
using ObraVik.Backend.Subsystems.Build;
using ObraVik.Backend.Subsystems.Build.Make;
using ObraVik.Backend.Subsystems.Debugging;
using ObraVik.Backend.Subsystems.Project;
using ObraVik.Wizard;
using ObraVikProjectHelpers;
using VSVersionAdapter;
using Xunit;
using ZalmeZa.Commands;

namespace ObraVik.Tests
{
    /// <summary>
    /// The project contexts of the add-in (ProjectSettingsBuilder, ContextInfo) over a project's settings file and
    /// the flags file of its generated makefile, as the add-in's commands and the C/C++ engine's profile provider use them.
    /// </summary>
    public class ProjectContextTests : IDisposable
    {
        /// <summary>
        /// A fresh folder name per instance, made unique by the Guid; xUnit creates a new instance
        /// for each test, so tests do not share files, and Dispose removes the folder with
        /// everything the test wrote.
        /// </summary>
        readonly string _Dir = Path.Combine(Path.GetTempPath(), "ProjectContextTests-" + Guid.NewGuid().ToString("N"));

        public ProjectContextTests()
        {
            Directory.CreateDirectory(_Dir);
        }

        public void Dispose()
        {
            Directory.Delete(_Dir, true);
        }

        /// <summary>Settings of a project in the test folder, saved to App-Debug.vgdbsettings</summary>
        ObraVikProjectSettings2 SaveSettings(BuildSubsystemSettingsBase build, DebugSubsystemSettingsBase debug = null, ProjectSubsystemSettingsBase project = null)
        {
            // Every call writes the same App-Debug.vgdbsettings, so a later call in one test
            // replaces the earlier file; a missing project subsystem defaults to the Linux one.
            var settings = new ObraVikProjectSettings2 { ConfigurationName = "Debug", Project = project ?? new LinuxProjectSubsystemSettings(), Build = build, Debug = debug };
            settings.SaveAsOrThrow(Path.Combine(_Dir, "App-Debug.vgdbsettings"));
            return settings;
        }

        /// <summary>A generated makefile project's Debug configuration, with its flags file</summary>
        ProjectSettingsBuilder MakefileProject(Mock<IMakeConfiguration> configuration, Mock<IGeneratedProject> project)
        {
            SaveSettings(new MakeBuildSubsystemSettings { MakeConfigurationName = "Debug" });
            // The flags file for configuration Debug, saved beside the settings; the first test
            // expects it among the profile's dependencies as Debug.mak.
            var flags = new ProjectFlagsFile("Debug");
            // Defines the make variable that the second include directory refers to; the profile
            // is expected to show it expanded, as -I/opt/bsp/include.
            flags.AdditionalLines.Add("BSP_ROOT := /opt/bsp");
            flags.extraFlags.RawIncludeDirs.AddRange(new[] { "inc", "$(BSP_ROOT)/include" });
            flags.extraFlags.PreprocessorMacros.Add("DEBUG=1");
            // The flags mix switches that the profile is expected to drop (-ggdb, -O0) with ones
            // it keeps (-std, -Wall, and -include with its argument split into two items).
            flags.extraFlags.CFLAGS = "-ggdb -O0 -std=gnu99 -Wall";
            flags.extraFlags.CXXFLAGS = "-O0 -std=gnu++11 -include pre.h";
            flags.Save(_Dir, null);

            // SetupProperty makes IncludePaths a stored property starting empty, so values the
            // context assigns can be read back by the asserts.
            configuration.SetupProperty(c => c.IncludePaths, "");
            configuration.SetupGet(c => c.Name).Returns("Debug");
            configuration.SetupGet(c => c.NameIncludingPlatform).Returns("Debug|Win32");
            project.SetupGet(p => p.FullPath).Returns(Path.Combine(_Dir, "App.vcxproj"));
            // The builder is made from settings loaded back from disk, paired with the same
            // project path that the mock's FullPath returns.
            var info = new ProjectSettingsFileInfo(Path.Combine(_Dir, "App-Debug.vgdbsettings"), Path.Combine(_Dir, "App.vcxproj"));
            return new ProjectSettingsBuilder(ProjectSettingsLoader.LoadOrThrow(info, false), null, false, null);
        }

        [Fact]
        public void CppEngineProfileTakesTheFlagsFileThroughTheEnginesFilters()
        {
            var configuration = new Mock<IMakeConfiguration>();
            var project = new Mock<IGeneratedProject>();
            // Only this directory exists; the 'gone' directory used later is never created.
            Directory.CreateDirectory(Path.Combine(_Dir, "found"));
            using (var context = MakefileProject(configuration, project))
            {
                var profile = context.BuildCppEngineProfile(project.Object, configuration.Object, FormsTests.NewEngine(), false);

                // Traced: the relative 'inc' becomes an absolute path under the test folder,
                // $(BSP_ROOT) expands, the macro becomes -D, and of CFLAGS only -std=gnu99 and
                // -Wall remain, after the includes and macros.
                Assert.Equal(new[] { "-I" + Path.Combine(_Dir, "inc"), "-I/opt/bsp/include", "-DDEBUG=1", "-std=gnu99", "-Wall" }, profile.DefaultCFLAGS);
                Assert.Equal(new[] { "-I" + Path.Combine(_Dir, "inc"), "-I/opt/bsp/include", "-DDEBUG=1", "-std=gnu++11", "-include", "pre.h" }, profile.DefaultCXXFLAGS);
                // The settings file and the flags file are listed relative to the project, and the
                // settings file's full path tags the profile.
                Assert.Equal(new[] { "App-Debug.vgdbsettings", "Debug.mak" }, profile.DependenciesRelativeToProject);
                Assert.Equal(Path.Combine(_Dir, "App-Debug.vgdbsettings"), profile.ProviderSpecificTag);

                // The directories that header discovery saved to the configuration's IntelliSense settings come last;
                // one that is not on this machine is left out.
                configuration.Object.IncludePaths = Path.Combine(_Dir, "inc") + ";" + Path.Combine(_Dir, "found") + ";" + Path.Combine(_Dir, "gone");
                // Of the three saved paths, inc is already in the profile from the flags file and
                // is not added again, and found is appended last.
                context.AddAutoDiscoveredIncludes(profile, FormsTests.NewEngine());
                Assert.Equal("-I" + Path.Combine(_Dir, "found"), profile.DefaultCFLAGS.Last());
                Assert.Equal(1, profile.DefaultCFLAGS.Count(f => f == "-I" + Path.Combine(_Dir, "inc")));
                Assert.DoesNotContain("-I" + Path.Combine(_Dir, "gone"), profile.DefaultCXXFLAGS);
            }
        }

        [Fact]
        public void IncludeDirectoriesAndLinkerSwitchesGoToTheFlagsFile()
        {
            var configuration = new Mock<IMakeConfiguration>();
            var project = new Mock<IGeneratedProject>();
            using (var context = MakefileProject(configuration, project))
            {
                // A makefile project reports that make can be run to update it; the custom-build
                // project below reports false.
                Assert.True(context.GetMainMakeTarget().RunMakeToUpdateIfNecessary());
                // An absolute directory inside the project folder becomes a project-relative build
                // path with forward slashes.
                var dir = context.GetManualDir(Path.Combine(_Dir, "lib", "include"));
                Assert.Equal("lib/include", dir.BuildPath);

                // The new directory is appended after the flags file's existing ones, its absolute
                // form is written to the configuration's IncludePaths, and the mocked project is
                // saved, as the asserts below check.
                context.SaveAutoDiscoveredIncludeDirectories(new[] { dir }, project.Object, configuration.Object, true);
                context.AddLinkerSwitches(LinkerOptions.GenerateRelocations);
                // Adding the same switch twice still leaves a single -Wl,--emit-relocs in LDFLAGS.
                context.AddLinkerSwitches(LinkerOptions.GenerateRelocations);
                context.UpdateMakefile(project.Object, null);

                // Import reads the flags file from disk, so the asserts check what UpdateMakefile
                // wrote.
                var saved = ProjectFlagsFile.Import("Debug", _Dir);
                Assert.Equal(new[] { "inc", "$(BSP_ROOT)/include", "lib/include" }, saved.extraFlags.RawIncludeDirs);
                Assert.Equal("-Wl,--emit-relocs", saved.extraFlags.LDFLAGS);
                Assert.Equal(Path.Combine(_Dir, "lib", "include"), configuration.Object.IncludePaths);
                project.Verify(p => p.Save());
            }

            // A project built by its own commands has no flags file to edit.
            using (var context = new ProjectSettingsBuilder(SaveSettings(new BasicCustomBuildSubsystemSettings()), null, false, null))
            {
                Assert.False(context.GetMainMakeTarget().RunMakeToUpdateIfNecessary());
                Assert.Throws<NotSupportedException>(() => context.AddLinkerSwitches(LinkerOptions.GenerateRelocations));
                Assert.IsType<CustomProjectSubsystem>(context.GetProjectSubsystem());
            }
            // Settings that were never saved, with a dummy build subsystem, give a project
            // subsystem other than the custom one.
            using (var context = new ProjectSettingsBuilder(new ObraVikProjectSettings2 { Build = new DummyBuildSubsystemSettings() }, null, false, null))
                Assert.IsNotType<CustomProjectSubsystem>(context.GetProjectSubsystem());
        }

        [Fact]
        public void CustomShortcutsRunOnThisMachineWithTheVariablesTheySet()
        {
            // $(ProjectDir) in the actions resolves to the test folder, where SaveSettings wrote
            // the file, so stamp.txt lands there.
            var settings = SaveSettings(new BasicCustomBuildSubsystemSettings());
            // Traced: echo prints 'version 4.2', the regular expression captures '4.2' into VER,
            // and sh writes it into stamp.txt; the last action runs false, which would fail, but
            // is marked to be skipped when the list runs, so the shortcut completes.
            settings.CustomShortcuts.Shortcuts.Add(new NamedCustomActionList
            {
                Name = "Stamp",
                List = new CustomActionList
                {
                    new SetVariableFromCommandAction { Command = "echo", Arguments = "version 4.2", VariableName = "VER", RegularExpression = "version (.*)" },
                    new CommandLineAction { Command = "sh", Arguments = "-c \"echo $(VER) > stamp.txt\"", WorkingDirectory = "$(ProjectDir)" },
                    new CommandLineAction { Command = "false", SkipWhenRunningCommandList = true },
                },
            });
            var remote = new RemoteHostSettings { HostName = "board", UserName = "pi", Transport = TransportType.SSH };
            // A second, unnamed shortcut whose only command targets a remote host over SSH; it
            // still counts toward the two actions.
            settings.CustomShortcuts.Shortcuts.Add(new NamedCustomActionList { List = new CustomActionList { new CommandLineAction { Command = "ls", RemoteHost = remote } } });

            using (var context = new ProjectSettingsBuilder(settings, null, true, null))
            {
                Assert.Equal(2, context.CustomActions.GetActionCount());
                Assert.Equal("Stamp", context.CustomActions.GetActionName(0));
                // ExecuteAction returns a thread; joining it waits until the shortcut has finished
                // before the file is read.
                context.CustomActions.ExecuteAction(0).Join();
                Assert.Equal("4.2", File.ReadAllText(Path.Combine(_Dir, "stamp.txt")).Trim());

                // Running the remote shortcut's actions directly is refused, with the user and
                // host named in the message.
                var e = Assert.Throws<NotSupportedException>(() => context.RunActions(settings.CustomShortcuts.Shortcuts[1].List));
                Assert.Contains("pi@board, not on this machine", e.Message);
            }

            // Without a licence the loaded settings keep no custom shortcuts.
            Assert.Empty(ProjectSettingsLoader.LoadOrThrow(new ProjectSettingsFileInfo(settings.SavedFileName), false).CustomShortcuts.Shortcuts);
        }

        [Fact]
        public void LaunchWithoutDebuggingRunsThePreDebugActionsAndTheProgram()
        {
            // The script echoes its first argument and exits with its second, so the arguments
            // choose both what it prints and whether it fails.
            File.WriteAllText(Path.Combine(_Dir, "prog.sh"), "echo started with $1\nexit $2\n");
            // sh is the debugged program and the script path its argument; with ArgsFromMSBuild 'x
            // 0' the test expects 'started with x' and exit code 0.
            var launch = new GDBLaunchParametersNewInstance { DebuggedProgram = "sh", ProgramArguments = "$(ProjectDir)/prog.sh" };
            var settings = SaveSettings(new BasicCustomBuildSubsystemSettings(), new RemoteDebugSubsystemSettings { LaunchGDBSettings = launch });
            // touch creates 'deployed' in the project folder before the program runs, which the
            // first block checks.
            settings.CustomDebug.PreDebugActions = new CustomActionList { new CommandLineAction { Command = "touch", Arguments = "deployed", WorkingDirectory = "$(ProjectDir)" } };
            var lines = new List<string>();
            var host = new Mock<ConfigurationContext>();
            // Only there so the Setup expression can name the out parameter; the callback sets the
            // value itself.
            bool consumed;
            // Each line the host receives as unrecognized GDB output is recorded and marked not
            // consumed, so the test can check that program output reached the host.
            host.Setup(h => h.OnUnrecognizedGDBOutput(It.IsAny<string>(), out consumed)).Callback(new OutputCallback((string line, out bool c) => { c = false; lines.Add(line); }));

            var log = new DebugLogContext();
            using (var context = new ContextInfo(settings, null, new GDBSessionLaunchOptions { ArgsFromMSBuild = "x 0" }, host.Object, true))
            {
                context.ExecuteCustomShortcuts(log);
                Assert.True(File.Exists(Path.Combine(_Dir, "deployed")));
                Assert.Equal("started with x", log.ProgramOutput.Trim());
                Assert.Contains("started with x", lines);
                Assert.True(context.IsWarningSuppressed());
            }

            // A program that fails throws, its output kept for the failure report.
            using (var context = new ContextInfo(settings, null, new GDBSessionLaunchOptions { ArgsFromMSBuild = "y 3" }, null, true))
            {
                // The same log is reused: its ProgramOutput then holds only this run's line, not
                // the one from the first run.
                var e = Assert.Throws<Exception>(() => context.ExecuteCustomShortcuts(log));
                Assert.Contains("exited with code 3", e.Message);
                Assert.Equal("started with y", log.ProgramOutput.Trim());
            }

            // Disposing the context (the progress window closed) ends the program.
            launch.ProgramArguments = "30";
            launch.DebuggedProgram = "sleep";
            settings.CustomDebug.PreDebugActions = null;
            // Not in a using block: disposing it is the step under test, done from this thread
            // while another runs the program.
            var sleeping = new ContextInfo(settings, null, null, null, true);
            Exception ended = null;
            // The exception is caught on the worker thread and stored, since it would not
            // otherwise reach the test thread.
            var thread = new Thread(() => { try { sleeping.ExecuteCustomShortcuts(new DebugLogContext()); } catch (Exception e) { ended = e; } });
            thread.Start();
            // Half a second for the sleep to start before the context is disposed.
            Thread.Sleep(500);
            sleeping.Dispose();
            // The five-second bound is far below sleep's 30 seconds, so passing shows that
            // disposal ended the program.
            Assert.True(thread.Join(5000));
            Assert.IsType<OperationCanceledException>(ended);

            // An embedded project is programmed through its BSP's debug method, which is not installed here.
            var embedded = SaveSettings(new MakeBuildSubsystemSettings(), new EmbeddedDebugSubsystemSettings { DebugMethodID = "com.example.jtag" }, new EmbeddedProjectSubsystemSettings());
            using (var context = new ContextInfo(embedded, null, null, null, true))
                Assert.Throws<EmbeddedDebugSubsystem.MissingToolchainsException>(() => context.ExecuteCustomShortcuts(log));
        }

        /// <summary>
        /// Moq's Callback needs a delegate whose signature matches the out parameter; the generic
        /// Action types cannot declare one.
        /// </summary>
        delegate void OutputCallback(string line, out bool consumed);
    }
}
