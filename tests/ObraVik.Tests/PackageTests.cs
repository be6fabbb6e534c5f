using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EnvDTE;
using EnvDTE80;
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
        readonly string _Dir = Path.Combine(Path.GetTempPath(), "ObraVikPackageTests-" + Guid.NewGuid().ToString("N"));

        public PackageTests()
        {
            Directory.CreateDirectory(_Dir);
        }

        public void Dispose()
        {
            Directory.Delete(_Dir, true);
        }

        const string AppGuid = "{11111111-2222-3333-4444-555555555555}";
        const string LibGuid = "{AAAAAAAA-BBBB-CCCC-DDDD-EEEEEEEEEEEE}";

        static Mock<SolutionConfiguration2> SolutionConfiguration(string name, string platform, SolutionContexts contexts = null)
        {
            var configuration = new Mock<SolutionConfiguration2>();
            configuration.SetupGet(c => c.Name).Returns(name);
            configuration.SetupGet(c => c.PlatformName).Returns(platform);
            configuration.SetupGet(c => c.SolutionContexts).Returns(contexts);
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
            context.SetupGet(c => c.ProjectName).Returns(@"App\App.vcxproj");
            context.SetupGet(c => c.ConfigurationName).Returns("Debug");
            var contexts = new Mock<SolutionContexts>();
            contexts.SetupGet(c => c.Count).Returns(1);
            contexts.Setup(c => c.Item(1)).Returns(context.Object);

            var target = SolutionConfiguration("NewCfg", "x64", contexts.Object);
            var arm = SolutionConfiguration("NewCfg", "ARM", contexts.Object);
            var all = new List<SolutionConfiguration> { SolutionConfiguration("Debug", "Win32").Object, target.Object, arm.Object };
            var configurations = new Mock<SolutionConfigurations>();
            configurations.Setup(c => c.GetEnumerator()).Returns(() => all.GetEnumerator());
            var build = new Mock<SolutionBuild>();
            build.SetupGet(b => b.ActiveConfiguration).Returns(SolutionConfiguration("Debug", "x64").Object);
            build.SetupGet(b => b.SolutionConfigurations).Returns(configurations.Object);
            var solution = new Mock<Solution>();
            solution.SetupGet(s => s.SolutionBuild).Returns(build.Object);
            solution.SetupGet(s => s.FullName).Returns(sln);
            var project = new Mock<Project>();
            project.SetupGet(p => p.UniqueName).Returns(@"App\App.vcxproj");

            bool reassigned;
            SolutionConfigurationHelper.ApplyConfiguration(solution.Object, project.Object, "NewCfg", "x64", true, out reassigned);

            Assert.True(reassigned);
            context.VerifySet(c => c.ShouldBuild = true);
            target.Verify(c => c.Activate(), Times.Exactly(2));
            project.Verify(p => p.Save(It.IsAny<string>()));
            // The file is edited while the solution is closed, then the solution is opened again.
            solution.Verify(s => s.Close(true));
            solution.Verify(s => s.Open(sln));

            string[] lines = File.ReadAllLines(sln);
            Assert.Contains("\t\t" + AppGuid + ".NewCfg|x64.ActiveCfg = NewCfg|x64", lines);
            Assert.Contains("\t\t" + AppGuid + ".NewCfg|x64.Build.0 = NewCfg|x64", lines);
            Assert.Contains("\t\t" + AppGuid + ".NewCfg|ARM.ActiveCfg = NewCfg|ARM", lines);
            Assert.Contains("\t\t" + AppGuid + ".NewCfg|ARM.Build.0 = NewCfg|ARM", lines);
            Assert.Contains("\t\t" + AppGuid + ".Debug|Win32.ActiveCfg = Debug|Win32", lines);
            Assert.Contains("\t\t" + LibGuid + ".NewCfg|x64.ActiveCfg = Release|x64", lines);
            Assert.DoesNotContain(lines, l => l.Contains("Debug|x64"));
            Assert.Equal(new[] { "\t\tDebug|Win32 = Debug|Win32", "\t\tNewCfg|x64 = NewCfg|x64", "\t\tNewCfg|ARM = NewCfg|ARM" }, lines.Skip(7).Take(3));
            Assert.Equal(new[] { "\tGlobalSection(SolutionProperties) = preSolution", "\t\tHideSolutionNode = FALSE", "\tEndGlobalSection", "EndGlobal" }, lines.Skip(lines.Length - 4));
        }
    }
}
