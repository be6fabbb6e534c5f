using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using LanlaLix;
using LanlaLix.Logic;
using ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch.Settings;
using Xunit;

namespace ObraVik.Tests
{
    // Dynamic analysis and profiling: the hookable functions of an ELF file, profiler reports, RTOS features.
    public class RealTimeTests : IDisposable
    {
        static readonly string OutputDir = Path.GetDirectoryName(typeof(RealTimeTests).Assembly.Location);
        readonly string _Dir = Path.Combine(Path.GetTempPath(), "ObraVikRealTime-" + Guid.NewGuid().ToString("N"));

        public RealTimeTests()
        {
            Directory.CreateDirectory(_Dir);
        }

        public void Dispose()
        {
            Directory.Delete(_Dir, true);
        }

        [Fact]
        public void HookableFunctionsOfAGccBuiltProgramCarryTheirHookability()
        {
            string source = Path.Combine(OutputDir, "RealTimeData", "HookableSample.cpp");
            string program = Path.Combine(_Dir, "HookableSample");
            int code = BuildTests.Run("gcc", $"-g -O0 -nostdlib -static -no-pie -Wl,-q -o \"{program}\" \"{source}\"", _Dir, out string output);
            Assert.True(code == 0, output);

            var symbols = PotentiallyHookableSymbol.LoadHookableSymbols(program, null, new[] { "thumb_unreferenced" });
            var byName = symbols.ToDictionary(s => s.Name);

            Assert.Equal(HookabilityStatus.Hookable, byName["thumb_referenced"].Hookability);
            Assert.True(byName["thumb_referenced"].Selected);
            Assert.Equal(HookabilityStatus.UnhookableNoRelocations, byName["thumb_unreferenced"].Hookability);
            Assert.False(byName["thumb_unreferenced"].Selected);
            Assert.Equal(HookabilityStatus.UnhookableEntryPoint, byName["_start"].Hookability);
            Assert.Equal(HookabilityStatus.UnhookableReservedName, byName["__cyg_profile_func_enter"].Hookability);
            Assert.Equal("profiler infrastructure", byName["__cyg_profile_func_enter"].HookabilityString);
            // This machine's code is no Thumb code: its functions are even.
            Assert.Equal(HookabilityStatus.UnhookableNonThumb, byName["main"].Hookability);
            Assert.Equal(HookabilityStatus.UnhookableNonThumb, byName["_ZL13unused_helperi"].Hookability);
            Assert.Equal("sampling::add_sample(int)", byName["_ZN8sampling10add_sampleEi"].UserFriendlyName);
            // Only functions: no data, section or file symbols; sorted by the name shown.
            Assert.Equal(7, symbols.Count);
            Assert.Equal(symbols.Select(s => s.UserFriendlyName).OrderBy(n => n, StringComparer.Ordinal), symbols.Select(s => s.UserFriendlyName));
        }

        [Fact]
        public void ANonElfFileIsRefused()
        {
            string path = Path.Combine(_Dir, "notelf");
            File.WriteAllText(path, new string('x', 100));
            var e = Assert.Throws<Exception>(() => PotentiallyHookableSymbol.LoadHookableSymbols(path, null, null));
            Assert.Contains("is not an ELF file", e.Message);
        }

        static AddressInfo Frame(string function, ulong functionAddr, int line)
        {
            return new AddressInfo { FunctionName = function, FunctionAddr = functionAddr, Address = functionAddr + (ulong)line, SourceFile = "main.c", LineNumber = line };
        }

        [Fact]
        public void AProfilerReportIsReadBackWithItsCallTrees()
        {
            var strings = new ProfilerStringTable();
            var functions = new CallTreeStorage(strings, false);
            var lines = new CallTreeStorage(strings, true);
            var main10 = Frame("main", 0x100, 10);
            var main12 = Frame("main", 0x100, 12);
            var work = Frame("work", 0x200, 30);
            foreach (var stack in new[] { new[] { main10, work }, new[] { main12, work }, new[] { main10 } })
            {
                functions.AddSample(stack, CallTreeNodeType.Function, 5);
                lines.AddSample(stack, CallTreeNodeType.Function, 5);
            }

            string path = Path.Combine(_Dir, "run.sprofreport");
            ProfilerReportFile.CreateReport(path, "Demo", strings, functions, lines, true);
            Assert.Equal("Demo", ProfilerReportFile.GetProjectName(path));

            using (var report = new ProfilerReportFile(path))
            {
                Assert.True(report.IsInstrumentationReport);
                var root = report.FunctionLevelTree.Root;
                Assert.Equal(3, root.InclusiveSamples);
                var main = root.GetChildren().Single();
                Assert.Equal("main", main.Info.FunctionName);
                Assert.Equal(CallTreeNodeType.Function, main.Type);
                Assert.Equal(3, main.InclusiveSamples);
                Assert.Equal(1, main.ExclusiveSamples);
                Assert.Equal(15, main.InclusiveTime);
                var child = main.GetChildren().Single();
                Assert.Equal("work", child.Info.FunctionName);
                Assert.Equal(2, child.InclusiveSamples);
                Assert.False(child.HasChildren);

                var lineMain = report.LineLevelTree.Root.GetChildren().OrderBy(n => n.Info.LineNumber).ToList();
                Assert.Equal(new[] { 10, 12 }, lineMain.Select(n => n.Info.LineNumber));
                Assert.Equal("main.c", lineMain[0].Info.SourceFile);
                Assert.Equal(2, lineMain[0].InclusiveSamples);
            }
        }

        [Fact]
        public void AReportOfAnotherVersionOrWithoutLineTreeIsHandled()
        {
            var strings = new ProfilerStringTable();
            var functions = new CallTreeStorage(strings, false);
            functions.AddSample(new[] { Frame("main", 0x100, 1) }, CallTreeNodeType.Function, 0);
            string path = Path.Combine(_Dir, "sampled.sprofreport");
            ProfilerReportFile.CreateReport(path, "Demo", strings, functions, null, false);
            using (var report = new ProfilerReportFile(path))
            {
                Assert.False(report.IsInstrumentationReport);
                Assert.Equal(1, report.FunctionLevelTree.Root.InclusiveSamples);
                Assert.Null(report.LineLevelTree.Root);
            }

            byte[] bytes = File.ReadAllBytes(path);
            bytes[17] = 2;
            File.WriteAllBytes(path, bytes);
            var e = Assert.Throws<Exception>(() => new ProfilerReportFile(path).Dispose());
            Assert.Equal("Profiler report version mismatch", e.Message);
        }

        [Fact]
        public void RtosFeaturesFollowTheSavedSettingsElseTheProfileDefaults()
        {
            const string profileXml = @"<EmbeddedRTOSProfile xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>
  <UniqueID>com.example.rtos</UniqueID>
  <Name>Example RTOS</Name>
  <AnalysisFeatures>
    <AnalysisFeature><ID>threads</ID><UserFriendlyName>Thread switches</UserFriendlyName><EnabledByDefault>true</EnabledByDefault></AnalysisFeature>
    <AnalysisFeature><ID>queues</ID><UserFriendlyName>Queues</UserFriendlyName><EnabledByDefault>true</EnabledByDefault>
      <AnalyzedObjects><RTOSObject>
        <SelectionMode xsi:type='TableBasedSelection'><SlotCountExpression>n</SlotCountExpression></SelectionMode>
        <PresentationForms><RTOSObjectPresentation xsi:type='QueuePresentation'><Label>Queue</Label></RTOSObjectPresentation></PresentationForms>
      </RTOSObject></AnalyzedObjects>
    </AnalysisFeature>
    <AnalysisFeature><ID>mutexes</ID><UserFriendlyName>Mutexes</UserFriendlyName></AnalysisFeature>
  </AnalysisFeatures>
</EmbeddedRTOSProfile>";
            var profile = (EmbeddedRTOSProfile)new XmlSerializer(typeof(EmbeddedRTOSProfile)).Deserialize(new StringReader(profileXml));
            Assert.IsType<RTOSObjectPresentation.QueuePresentation>(profile.AnalysisFeatures[1].AnalyzedObjects[0].PresentationForms[0]);

            var saved = new EmbeddedDynamicAnalysisSettings { RTOSFeatures = new[] { new RTOSFeatureSetting { FeatureID = "queues", Enabled = false } } };
            var list = new RTOSFeatureList(profile, saved.RTOSFeatures.ToDictionary(f => f.FeatureID, f => f.Enabled));

            Assert.Equal("Example RTOS", list.RTOSName);
            Assert.Equal(new[] { "Thread switches", "Queues", "Mutexes" }, list.Features.Select(f => f.Name));
            Assert.Equal(new[] { true, false, false }, list.Features.Select(f => f.IsEnabled));
            Assert.Equal(new[] { true, true, false }, new RTOSFeatureList(profile, null).Features.Select(f => f.IsEnabled));
        }
    }
}
