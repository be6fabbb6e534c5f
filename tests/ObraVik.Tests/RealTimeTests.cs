/*
 * Builds a small sample program with the machine's gcc and checks what the dynamic-analysis code
 * reads from it: which functions can be hooked, which RTOS profile matches its symbols, and which
 * RTOS features the project settings turn on. Other tests write profiler reports with call trees
 * and read them back, and drive the real-time span controller through mouse input. Each test
 * instance gets its own temporary folder, removed on Dispose; the RTOS test also writes profiles
 * into the plugin's RTOSProfiles folder and deletes that folder when it ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using LanlaLix;
using LanlaLix.Logic;
using ObraVik.Backend;
using ObraVik.Backend.Subsystems.Settings;
using ObraVik.Backend.Subsystems.Debugging;
using ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch;
using ObraVik.Add_In.Tool_Windows.WPF.RealTimeWatch.Settings;
using Xunit;

namespace ObraVik.Tests
{
    // Dynamic analysis and profiling: the hookable functions of an ELF file, profiler reports, RTOS features.
    public class RealTimeTests : IDisposable
    {
        /// <summary>
        /// Folder of the test assembly, under which the sample source is taken from RealTimeData.
        /// </summary>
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

        /// <summary>The sample program, built with the machine's gcc as its header says</summary>
        string BuildSample()
        {
            string source = Path.Combine(OutputDir, "RealTimeData", "HookableSample.cpp");
            string program = Path.Combine(_Dir, "HookableSample");
            // -nostdlib and -static link no C library, -no-pie gives fixed addresses, and -Wl,-q
            // keeps relocation records in the output, which the relocation-based checks below
            // read.
            int code = BuildTests.Run("gcc", $"-g -O0 -nostdlib -static -no-pie -Wl,-q -o \"{program}\" \"{source}\"", _Dir, out string output);
            // The compiler output becomes the failure message, so a failed build shows gcc's
            // errors.
            Assert.True(code == 0, output);
            return program;
        }

        [Fact]
        public void HookableFunctionsOfAGccBuiltProgramCarryTheirHookability()
        {
            string program = BuildSample();
            // Each function comes with a hookability status and a selected flag; the asserts below
            // cover several statuses.
            var symbols = PotentiallyHookableSymbol.LoadHookableSymbols(program, null, new[] { "thumb_unreferenced" });
            var byName = symbols.ToDictionary(s => s.Name);

            // thumb_referenced is expected hookable and comes selected; thumb_unreferenced, which
            // has no relocations referring to it, is neither.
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
            // Mangled C++ names are shown demangled, with the class and parameter types.
            Assert.Equal("sampling::add_sample(int)", byName["_ZN8sampling10add_sampleEi"].UserFriendlyName);
            // Only functions: no data, section or file symbols; sorted by the name shown.
            Assert.Equal(7, symbols.Count);
            // Compared ordinally, so the expected order does not depend on the machine's culture.
            Assert.Equal(symbols.Select(s => s.UserFriendlyName).OrderBy(n => n, StringComparer.Ordinal), symbols.Select(s => s.UserFriendlyName));
        }

        [Fact]
        public void ANonElfFileIsRefused()
        {
            string path = Path.Combine(_Dir, "notelf");
            // A hundred 'x' characters carry no ELF header, so loading stops with an error saying
            // the file is not ELF.
            File.WriteAllText(path, new string('x', 100));
            var e = Assert.Throws<Exception>(() => PotentiallyHookableSymbol.LoadHookableSymbols(path, null, null));
            Assert.Contains("is not an ELF file", e.Message);
        }

        static AddressInfo Frame(string function, ulong functionAddr, int line)
        {
            // The address is the function's address plus the line number, so frames at different
            // lines of one function differ in address as well as line.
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
            // Stacks are listed outermost first: two pass through main into work, one stops in
            // main; each sample carries a value of 5.
            foreach (var stack in new[] { new[] { main10, work }, new[] { main12, work }, new[] { main10 } })
            {
                functions.AddSample(stack, CallTreeNodeType.Function, 5);
                lines.AddSample(stack, CallTreeNodeType.Function, 5);
            }

            string path = Path.Combine(_Dir, "run.sprofreport");
            // The last argument marks the report as instrumentation-based, as
            // IsInstrumentationReport reads back below.
            ProfilerReportFile.CreateReport(path, "Demo", strings, functions, lines, true);
            Assert.Equal("Demo", ProfilerReportFile.GetProjectName(path));

            using (var report = new ProfilerReportFile(path))
            {
                Assert.True(report.IsInstrumentationReport);
                var root = report.FunctionLevelTree.Root;
                // Traced: three samples in all; main is on every stack (inclusive 3) but only the
                // third stops there (exclusive 1); inclusive time is 3 × 5 = 15; work is under
                // main in two stacks.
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
            // No line tree and not instrumentation-based: the line tree reads back with a null
            // root.
            ProfilerReportFile.CreateReport(path, "Demo", strings, functions, null, false);
            using (var report = new ProfilerReportFile(path))
            {
                Assert.False(report.IsInstrumentationReport);
                Assert.Equal(1, report.FunctionLevelTree.Root.InclusiveSamples);
                Assert.Null(report.LineLevelTree.Root);
            }

            byte[] bytes = File.ReadAllBytes(path);
            // Changing one byte of the saved file is enough for the constructor to refuse it with
            // a version-mismatch message.
            bytes[17] = 2;
            File.WriteAllBytes(path, bytes);
            // The constructor throws before returning, so Dispose is reached only if the file is
            // accepted.
            var e = Assert.Throws<Exception>(() => new ProfilerReportFile(path).Dispose());
            Assert.Equal("Profiler report version mismatch", e.Message);
        }

        /// <summary>
        /// A string.Format template: {0} ID, {1} name, {2} AutoDetectPriority, {3} required
        /// symbols, {4} extra elements; the XML holds no other braces, which Format would need
        /// doubled. threads and queues are enabled by default, and mutexes sets no default.
        /// </summary>
        const string ProfileXml = @"<EmbeddedRTOSProfile xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>
  <UniqueID>{0}</UniqueID>
  <Name>{1}</Name>
  <AutoDetectPriority>{2}</AutoDetectPriority>
  <RequiredSymbols>{3}</RequiredSymbols>
  {4}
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

        static string Required(params string[] symbols)
        {
            // Wraps each name as an ELF symbol reference, the form RequiredSymbols holds.
            return string.Concat(symbols.Select(s => "<ELFSymbolReference><SymbolName>" + s + "</SymbolName></ELFSymbolReference>"));
        }

        [Fact]
        public void TheRtosOfAProgramIsDetectedAndItsFeaturesFollowTheProjectSettings()
        {
            string program = BuildSample();
            // Profiles are read from the plugin folder, so the test writes its own there and
            // removes the folder in finally, even when an assert fails.
            string profiles = ResourceUtils.GetPluginFile("RTOSProfiles");
            Directory.CreateDirectory(profiles);
            try
            {
                // The program refers to add_sample and thumb_referenced (relocation records); it defines but never
                // refers to thumb_unreferenced.
                File.WriteAllText(Path.Combine(profiles, "example.xml"), string.Format(ProfileXml, "com.example.rtos", "Example RTOS", 1, Required("_ZN8sampling10add_sampleEi", "thumb_referenced"), ""));
                // Needs only a symbol the program defines but never refers to; its priority value
                // 10 is above the first profile's 1, yet the test expects it not to be chosen.
                File.WriteAllText(Path.Combine(profiles, "unreferenced.xml"), string.Format(ProfileXml, "com.example.other", "Other RTOS", 10, Required("thumb_unreferenced"), ""));
                // Needs only a referenced symbol and has the highest priority value, but lists a
                // supported machine ID; the test expects it passed over as well.
                File.WriteAllText(Path.Combine(profiles, "machine.xml"), string.Format(ProfileXml, "com.example.machine", "Other machine", 20, Required("thumb_referenced"), "<SupportedMachineIDs><int>9999</int></SupportedMachineIDs>"));

                EmbeddedRTOSProfile profile;
                // Symbols found through actual relocations and calls, grouped by raw name, are
                // matched against the profiles' required symbols, together with the file's ARM
                // settings.
                using (var elf = new Elf32File(program))
                    profile = EmbeddedDebugSubsystem.DetectRTOS(elf.GetRelocationRelatedSymbols(Elf32File.RelocationSearchOption.IncludeActualRelocsAndCalls, true, true).ToLookup(s => s.RawName), ((ElfFileBase)elf).LSLExtData.ArmSettings);
                Assert.Equal("Example RTOS", profile.Name);
                // The chosen profile keeps the folder it was loaded from.
                Assert.Equal(profiles, profile.BaseDirectory);
                // The xsi:type in the XML makes the presentation deserialize as the
                // QueuePresentation subclass.
                Assert.IsType<RTOSObjectPresentation.QueuePresentation>(profile.AnalysisFeatures[1].AnalyzedObjects[0].PresentationForms[0]);

                string settingsFile = Path.Combine(_Dir, "Firmware-Debug.vgdbsettings");
                File.WriteAllText(settingsFile, @"<?xml version=""1.0""?>
<ObraVikProjectSettings2 xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <Debug xsi:type=""com.obravik.debug.embedded"">
    <DebugMethodID>com.example.swd</DebugMethodID>
    <DynamicAnalysisSettings>
      <RealTimeWatch><SupportRTOSAnalysis>true</SupportRTOSAnalysis></RealTimeWatch>
      <RTOSFeatures><RTOSFeatureSetting><FeatureID>queues</FeatureID><Enabled>false</Enabled></RTOSFeatureSetting></RTOSFeatures>
    </DynamicAnalysisSettings>
  </Debug>
</ObraVikProjectSettings2>");
                // The serializer from GetSerializers reads the xsi:type on Debug, and the result
                // is cast to embedded debug settings.
                SettingsSerializers.GetSerializers(out XmlSerializer serializer, out _);
                var evaluated = (EmbeddedDebugSubsystemSettings)ObraVikProjectSettings2.Load(serializer, settingsFile).Debug;
                Assert.True(evaluated.DynamicAnalysisSettings.RealTimeWatch.SupportRTOSAnalysis);

                // As the Dynamic Analysis page's controller lists them: saved states by ID, else the profile's defaults.
                var list = new RTOSFeatureList(profile, CollectionHelpers.MakeDictionary(evaluated.DynamicAnalysisSettings.RTOSFeatures, f => new KeyValuePair<string, bool>(f.FeatureID, f.Enabled)));
                Assert.Equal("Example RTOS", list.RTOSName);
                Assert.Equal(new[] { "Thread switches", "Queues", "Mutexes" }, list.Features.Select(f => f.Name));
                // Traced: threads has no saved state and defaults to true, queues is saved as
                // false over its default of true, and mutexes has neither and is false.
                Assert.Equal(new[] { true, false, false }, list.Features.Select(f => f.IsEnabled));
                // With no saved states (null into MakeDictionary), every feature takes the profile
                // default: true, true, false.
                Assert.Equal(new[] { true, true, false }, new RTOSFeatureList(profile, CollectionHelpers.MakeDictionary<RTOSFeatureSetting, string, bool>(null, null)).Features.Select(f => f.IsEnabled));
            }
            finally
            {
                Directory.Delete(profiles, true);
            }
        }

        [Fact]
        public void RealTimeViewsScrollSelectAndZoomTheSharedSpan()
        {
            // Views pass offsets from the visible span's start, in timestamp units.
            var span = new RealTimeSpanController { Span = new RealTimeSpan { Start = 1000, Size = 400 } };
            // Traced: a drag from offset 300 back to 100 selects the range between them, start
            // 1000 + 100 = 1100, size 300 − 100 = 200, even though the drag runs backwards.
            span.HandleMouseDown(300, false);
            span.HandleMouseMove(100, false);
            span.HandleMouseUp(100);
            Assert.Equal(1100UL, span.Selection.Start);
            Assert.Equal(200UL, span.Selection.Size);
            // Moving after the button is released leaves the selection as it was.
            span.HandleMouseMove(50, false);
            Assert.Equal(200UL, span.Selection.Size);

            // With the flag set the drag pans: moving right by 50 moves the span start back from
            // 1000 to 950.
            span.HandleMouseDown(200, true);
            span.HandleMouseMove(250, true);
            span.HandleMouseUp(250);
            Assert.Equal(950UL, span.Span.Start);
            // A drag of 2000 would put the start below zero, so the start stops at 0 instead of
            // wrapping the unsigned value.
            span.HandleMouseDown(0, true);
            span.HandleMouseMove(2000, true);
            Assert.Equal(0UL, span.Span.Start);
            span.HandleMouseUp(2000);

            span.Span = new RealTimeSpan { Start = 1000, Size = 400 };
            // Traced: a wheel delta of 120 halves the size to 200 and keeps the time under the
            // cursor, 1000 + 100 = 1100, in place, so the new start is 1100 − 100 / 2 = 1050.
            span.HandleMouseWheel(120, 100);
            Assert.Equal(1050UL, span.Span.Start);
            Assert.Equal(200UL, span.Span.Size);
            // A delta of −120 zooms back out: the time under offset 50 is 1050 + 50 = 1100, the
            // size doubles to 400, and 1100 − 50 × 2 = 1000 restores the start.
            span.HandleMouseWheel(-120, 50);
            Assert.Equal(1000UL, span.Span.Start);
            Assert.Equal(400UL, span.Span.Size);
        }
    }
}
