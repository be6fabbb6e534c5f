/*
 * Tests the package's solution-configuration and launch-settings logic against Moq mocks of the
 * EnvDTE and VCProjectEngine automation interfaces. Each test instance owns a fresh temporary
 * directory, made in the constructor and deleted in Dispose, holding the real solution and project
 * files the code reads or rewrites. SolutionConfiguration, VcProject and VcConfiguration build the
 * mock chains, from a solution's build, configurations and contexts to a Visual C++ project whose
 * configurations expand $(...) macros from a table. The tests call SolutionConfigurationHelper and
 * ProjectResolver, then check the calls recorded on the mocks and the files on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EnvDTE;
using EnvDTE80;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.VCProjectEngine;
using Moq;
using Xunit;

namespace ObraVik.Tests
{
    /// <summary>
    /// The package's project and solution logic, driven through Visual Studio's automation interfaces
    /// (mocked: Visual Studio does not run here).
    /// </summary>
    public class PackageTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps each test's directory apart from others and from earlier runs.
        /// </summary>
        readonly string _Dir = Path.Combine(Path.GetTempPath(), "ObraVikPackageTests-" + Guid.NewGuid().ToString("N"));

        public PackageTests()
        {
            Directory.CreateDirectory(_Dir);
        }

        public void Dispose()
        {
            Directory.Delete(_Dir, true);
        }

        /// <summary>
        /// Project GUIDs that appear in the written solution file, so its
        /// ProjectConfigurationPlatforms lines can be built and checked by string.
        /// </summary>
        const string AppGuid = "{11111111-2222-3333-4444-555555555555}";
        const string LibGuid = "{AAAAAAAA-BBBB-CCCC-DDDD-EEEEEEEEEEEE}";

        static Mock<SolutionConfiguration2> SolutionConfiguration(string name, string platform, SolutionContexts contexts = null)
        {
            var configuration = new Mock<SolutionConfiguration2>();
            configuration.SetupGet(c => c.Name).Returns(name);
            configuration.SetupGet(c => c.PlatformName).Returns(platform);
            configuration.SetupGet(c => c.SolutionContexts).Returns(contexts);
            // The same members as the first version of the interface hands them out.
            configuration.As<SolutionConfiguration>().SetupGet(c => c.Name).Returns(name);
            configuration.As<SolutionConfiguration>().SetupGet(c => c.SolutionContexts).Returns(contexts);
            // The mock is later used as a plain SolutionConfiguration (the list at 624), so Name
            // and SolutionContexts must answer through that interface as well; Moq would otherwise
            // return defaults there.
            return configuration;
        }

        [Fact]
        public void ApplyConfigurationMapsTheProjectInTheSolutionFileWhenVisualStudioCannot()
        {
            // NewCfg exists for x64 (App built as Debug there) and ARM (App not mapped at all), not for Win32.
            string sln = Path.Combine(_Dir, "Demo.sln");
            File.WriteAllText(sln, string.Join("\r\n",
                "Microsoft Visual Studio Solution File, Format Version 12.00",
                "Project(\"{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}\") = \"App\", \"App\\App.vcxproj\", \"" + AppGuid + "\"",
                "EndProject",
                "Project(\"{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}\") = \"Lib\", \"Lib\\Lib.vcxproj\", \"" + LibGuid + "\"",
                "EndProject",
                "Global",
                "\tGlobalSection(SolutionConfigurationPlatforms) = preSolution",
                "\t\tDebug|Win32 = Debug|Win32",
                "\t\tNewCfg|x64 = NewCfg|x64",
                "\t\tNewCfg|ARM = NewCfg|ARM",
                "\tEndGlobalSection",
                "\tGlobalSection(ProjectConfigurationPlatforms) = postSolution",
                "\t\t" + AppGuid + ".Debug|Win32.ActiveCfg = Debug|Win32",
                "\t\t" + AppGuid + ".Debug|Win32.Build.0 = Debug|Win32",
                "\t\t" + AppGuid + ".NewCfg|x64.ActiveCfg = Debug|x64",
                "\t\t" + AppGuid + ".NewCfg|x64.Build.0 = Debug|x64",
                "\t\t" + LibGuid + ".NewCfg|x64.ActiveCfg = Release|x64",
                "\t\t" + LibGuid + ".NewCfg|ARM.ActiveCfg = Release|ARM",
                "\tEndGlobalSection",
                "\tGlobalSection(SolutionProperties) = preSolution",
                "\t\tHideSolutionNode = FALSE",
                "\tEndGlobalSection",
                "EndGlobal",
                ""));

            // The project has no configuration named NewCfg yet, so the solution context keeps "Debug".
            var context = new Mock<SolutionContext>();
            // The project name matches the mocked project's UniqueName below, which ties this
            // context to App.
            context.SetupGet(c => c.ProjectName).Returns(@"App\App.vcxproj");
            context.SetupGet(c => c.ConfigurationName).Returns("Debug");
            var contexts = new Mock<SolutionContexts>();
            // One context, fetched by the one-based index 1 as DTE collections are indexed.
            contexts.SetupGet(c => c.Count).Returns(1);
            contexts.Setup(c => c.Item(1)).Returns(context.Object);

            var target = SolutionConfiguration("NewCfg", "x64", contexts.Object);
            var arm = SolutionConfiguration("NewCfg", "ARM", contexts.Object);
            var all = new List<SolutionConfiguration> { SolutionConfiguration("Debug", "Win32").Object, target.Object, arm.Object };
            var configurations = new Mock<SolutionConfigurations>();
            // A factory is passed so every enumeration gets a new enumerator; a single shared one
            // would be used up after the first pass.
            configurations.Setup(c => c.GetEnumerator()).Returns(() => all.GetEnumerator());
            var build = new Mock<SolutionBuild>();
            // The active configuration is Debug|x64 before the call, not the target NewCfg|x64.
            build.SetupGet(b => b.ActiveConfiguration).Returns(SolutionConfiguration("Debug", "x64").Object);
            build.SetupGet(b => b.SolutionConfigurations).Returns(configurations.Object);
            var solution = new Mock<Solution>();
            solution.SetupGet(s => s.SolutionBuild).Returns(build.Object);
            solution.SetupGet(s => s.FullName).Returns(sln);
            var project = new Mock<Project>();
            project.SetupGet(p => p.UniqueName).Returns(@"App\App.vcxproj");

            bool reassigned;
            // Asks for App to build as NewCfg on x64; the mocked context keeps "Debug", so Visual
            // Studio's own mapping cannot be relied on here.
            SolutionConfigurationHelper.ApplyConfiguration(solution.Object, project.Object, "NewCfg", "x64", true, out reassigned);

            Assert.True(reassigned);
            context.VerifySet(c => c.ShouldBuild = true);
            // Activate is expected twice on the x64 NewCfg configuration.
            target.Verify(c => c.Activate(), Times.Exactly(2));
            project.Verify(p => p.Save(It.IsAny<string>()));
            // The file is edited while the solution is closed, then the solution is opened again.
            solution.Verify(s => s.Close(true));
            solution.Verify(s => s.Open(sln));

            string[] lines = File.ReadAllLines(sln);
            // App's NewCfg is now mapped to itself for both x64 and ARM, each with a Build.0 line,
            // though only x64 was requested. Debug|Win32 and Lib's Release mappings stay as
            // written.
            Assert.Contains("\t\t" + AppGuid + ".NewCfg|x64.ActiveCfg = NewCfg|x64", lines);
            Assert.Contains("\t\t" + AppGuid + ".NewCfg|x64.Build.0 = NewCfg|x64", lines);
            Assert.Contains("\t\t" + AppGuid + ".NewCfg|ARM.ActiveCfg = NewCfg|ARM", lines);
            Assert.Contains("\t\t" + AppGuid + ".NewCfg|ARM.Build.0 = NewCfg|ARM", lines);
            Assert.Contains("\t\t" + AppGuid + ".Debug|Win32.ActiveCfg = Debug|Win32", lines);
            Assert.Contains("\t\t" + LibGuid + ".NewCfg|x64.ActiveCfg = Release|x64", lines);
            // The old Debug|x64 mapping for NewCfg is gone from every line.
            Assert.DoesNotContain(lines, l => l.Contains("Debug|x64"));
            Assert.Equal(new[] { "\t\tDebug|Win32 = Debug|Win32", "\t\tNewCfg|x64 = NewCfg|x64", "\t\tNewCfg|ARM = NewCfg|ARM" }, lines.Skip(7).Take(3));
            // The sections after the project mappings, and EndGlobal, keep their order at the end
            // of the file.
            Assert.Equal(new[] { "\tGlobalSection(SolutionProperties) = preSolution", "\t\tHideSolutionNode = FALSE", "\tEndGlobalSection", "EndGlobal" }, lines.Skip(lines.Length - 4));
        }

        // A Visual C++ project as Visual Studio's automation hands it out: its solution context is
        // Debug|Win32, its configurations answer macros from the given table.
        internal static Mock<Project> VcProject(string path, params Mock<VCConfiguration>[] configurations)
        {
            var filters = new Mock<IVCCollection>();
            // The project has no filters; a new empty enumerator is returned on each call.
            filters.Setup(f => f.GetEnumerator()).Returns(() => new object[0].GetEnumerator());
            var all = new Mock<IVCCollection>();
            // The configurations passed in are enumerated afresh each time, in the order given.
            all.Setup(c => c.GetEnumerator()).Returns(() => configurations.Select(c => c.Object).ToArray().GetEnumerator());
            var vcProject = new Mock<VCProject>();
            vcProject.SetupGet(p => p.Filters).Returns(filters.Object);
            vcProject.SetupGet(p => p.Configurations).Returns(all.Object);

            var context = new Mock<SolutionContext>();
            context.SetupGet(c => c.ConfigurationName).Returns("Debug");
            context.SetupGet(c => c.PlatformName).Returns("Win32");
            var contexts = new Mock<SolutionContexts>();
            // The context is looked up by the project's unique name, which must equal the
            // UniqueName set at 686.
            contexts.Setup(c => c.Item(@"App\App.vcxproj")).Returns(context.Object);
            var active = SolutionConfiguration("Debug", "Win32", contexts.Object);
            var build = new Mock<SolutionBuild>();
            build.SetupGet(b => b.ActiveConfiguration).Returns(active.Object);
            var solution = new Mock<Solution>();
            solution.SetupGet(s => s.SolutionBuild).Returns(build.Object);
            var dte = new Mock<DTE>();
            // The code reaches the solution context through project.DTE, then Solution,
            // SolutionBuild, ActiveConfiguration and SolutionContexts.
            dte.SetupGet(d => d.Solution).Returns(solution.Object);

            var project = new Mock<Project>();
            project.SetupGet(p => p.FullName).Returns(path);
            project.SetupGet(p => p.UniqueName).Returns(@"App\App.vcxproj");
            project.SetupGet(p => p.DTE).Returns(dte.Object);
            // Project.Object hands out the VCProject, as automation does for a Visual C++ project.
            project.SetupGet(p => p.Object).Returns(vcProject.Object);
            return project;
        }

        internal static Mock<VCConfiguration> VcConfiguration(string name, ConfigurationTypes type, Dictionary<string, string> macros, string makeOutput = null)
        {
            var makeTool = new Mock<VCNMakeTool>();
            makeTool.SetupGet(t => t.Output).Returns(makeOutput);
            var tools = new Mock<IVCCollection>();
            // The NMake tool is found by the name "VCNMakeTool"; its Output is the given text,
            // null when none is passed.
            tools.Setup(t => t.Item("VCNMakeTool")).Returns(makeTool.Object);
            var configuration = new Mock<VCConfiguration>();
            configuration.SetupGet(c => c.Name).Returns(name);
            configuration.SetupGet(c => c.ConfigurationType).Returns(type);
            configuration.SetupGet(c => c.Tools).Returns(tools.Object);
            // Like Visual Studio, an undefined property evaluates to nothing.
            configuration.Setup(c => c.Evaluate(It.IsAny<string>())).Returns<string>(text => Regex.Replace(text, @"\$\([^)]*\)", m => macros.TryGetValue(m.Value, out string value) ? value : ""));
            return configuration;
        }

        [Fact]
        public void LaunchSettingsNameTheSettingsFileOfTheConfiguration()
        {
            string path = Path.Combine(_Dir, "App", "App.vcxproj");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A real project file is written because its last write time decides when the cached
            // settings are read again.
            File.WriteAllText(path, "<Project/>");
            var macros = new Dictionary<string, string>
            {
                { "$(ObraVikSettingsFile)", "App-Debug.vgdbsettings" },
                { "$(LocalDebuggerCommandArguments)", "--verbose" },
                { "$(ProjectDir)", Path.GetDirectoryName(path) + "/" },
            };
            var project = VcProject(path,
                VcConfiguration("Debug|Win32", ConfigurationTypes.typeApplication, macros),
                VcConfiguration("Release|ARM", ConfigurationTypes.typeUnknown, macros, "$(ProjectDir)App-Release.vgdbsettings"),
                VcConfiguration("Test|x64", ConfigurationTypes.typeApplication, new Dictionary<string, string>()));

            // An MSBuild configuration names its settings file in ObraVikSettingsFile, relative to the project.
            LaunchSettings debug = ProjectResolver.GetLaunchSettings(project.Object, true);
            // "App-Debug.vgdbsettings" from ObraVikSettingsFile is combined with the project's
            // directory.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(path), "App-Debug.vgdbsettings"), debug.SettingsFile);
            Assert.Equal("--verbose", debug.CommandArguments);

            // The settings are kept until the project file changes.
            macros["$(ObraVikSettingsFile)"] = "Other.vgdbsettings";
            // Changing the macro alone has no effect: the earlier settings file is still returned.
            Assert.Equal(debug.SettingsFile, ProjectResolver.GetLaunchSettings(project.Object, true).SettingsFile);
            // Moving the file's write time one minute ahead makes the next call read the new macro
            // value.
            File.SetLastWriteTime(path, DateTime.Now.AddMinutes(1));
            Assert.Equal(Path.Combine(Path.GetDirectoryName(path), "Other.vgdbsettings"), ProjectResolver.GetLaunchSettings(project.Object, true).SettingsFile);

            // A makefile configuration builds its settings file as its main executable.
            LaunchSettings release = ProjectResolver.GetLaunchSettings(project.Object, true, "Release|ARM");
            // The NMake output is expanded as given, so the "/" from $(ProjectDir) stays in the
            // path.
            Assert.Equal(Path.GetDirectoryName(path) + "/App-Release.vgdbsettings", release.SettingsFile);
            // The configuration name is the part of "Release|ARM" before the '|'.
            Assert.Equal("Release", release.configurationName);

            // Without either, the name is guessed from the project's: <project>-<configuration>.vgdbsettings.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(path), "App-Test.vgdbsettings"), ProjectResolver.GetLaunchSettings(project.Object, true, "Test|x64").SettingsFile);
        }
    }
}
