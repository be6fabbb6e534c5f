/*
 * Round-trips three kinds of settings through storage and checks that the values set survive and
 * that unset values come back with their defaults: global settings, C/C++ language-service
 * settings and per-configuration project files. The first two live under one fixed key of the
 * current user's registry; the constructor records whether that key already existed, and Dispose
 * acts on that record. The project tests write .vgdbsettings XML in an old or current layout to a
 * per-instance temp directory and load it with the product's XmlSerializer. They then save it and
 * load the saved file, and run one set of assertions over both objects.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using CppLanguageService;
using Microsoft.Win32;
using ObraVik.Backend.Subsystems.Build;
using ObraVik.Backend.Subsystems.Build.Make;
using ObraVik.Backend.Subsystems.Debugging;
using ObraVik.Backend.Subsystems.Project;
using ObraVik.Backend.Subsystems.Settings;
using ObraVikProjectHelpers;
using Xunit;

namespace ObraVik.Tests
{
    /// <summary>
    /// The settings classes name their registry keys themselves, so these tests use the product's
    /// key and delete it afterwards when it did not exist before.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// Under HKEY_CURRENT_USER; the language-service settings use its CppEngine subkey, and the
        /// older Android layout its Android subkey.
        /// </summary>
        const string SettingsKey = @"SOFTWARE\Dravidor\ObraVik\Settings";
        readonly bool _KeyExisted;
        readonly string _Dir = Path.Combine(Path.GetTempPath(), "ObraVikSettingsTests-" + Guid.NewGuid().ToString("N"));

        public SettingsTests()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(SettingsKey))
                _KeyExisted = key != null;
            Directory.CreateDirectory(_Dir);
        }

        public void Dispose()
        {
            // With false as the second argument, DeleteSubKeyTree does not throw when the key is
            // absent, for instance when no test saved anything.
            if (!_KeyExisted)
                Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
            Directory.Delete(_Dir, true);
        }

        [Fact]
        public void GlobalSettingsSaveToAndLoadFromRegistry()
        {
            // The object that is filled and saved is built with false. The one read back, built
            // with true, is the one expected to hold the saved values.
            var settings = new ObraVikSettings(false);
            settings.Common.Files.BackupMakefiles = false;
            settings.Common.Files.MaxMakefileItemsPerLine = 7;
            settings.Common.Debug.DataBreakpointMode = ObraVikSettings.CommonSettings.DataBreakpointMode.ReadOnly;
            settings.Common.Tools.CMakeLocation = "/usr/bin/cmake";
            settings.Android.Tools.NDKPath = "/opt/ndk";
            // One Save writes both the Common groups and the Android tools group.
            settings.Save();

            var loaded = new ObraVikSettings(true);
            Assert.False(loaded.Common.Files.BackupMakefiles);
            Assert.Equal(7, loaded.Common.Files.MaxMakefileItemsPerLine);
            Assert.Equal(ObraVikSettings.CommonSettings.DataBreakpointMode.ReadOnly, loaded.Common.Debug.DataBreakpointMode);
            Assert.Equal("/usr/bin/cmake", loaded.Common.Tools.CMakeLocation);
            Assert.Equal("/opt/ndk", loaded.Android.Tools.NDKPath);
            // The test never set this value, yet it comes back as 2000.
            Assert.Equal(2000, loaded.Common.Debug.CommandFrozenThresholdMsec);
        }

        [Fact]
        public void GlobalSettingsTakeAndroidPathsFromTheOlderLayout()
        {
            // Removing the whole tree first leaves the old-layout Android subkey as the only place
            // the JDK path can come from.
            Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
            using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey + @"\Android"))
                key.SetValue("JDKPath", "/opt/jdk");

            Assert.Equal("/opt/jdk", new ObraVikSettings(true).Android.Tools.JDKPath);
        }

        [Fact]
        public void CppEngineSettingsSaveToAndLoadFromRegistry()
        {
            // The values touch five groups, so a group that Save or Load skipped would show up in
            // one of the assertions below.
            var settings = new CppLanguageServiceSettings();
            settings.Formatting.Indentation.IndentBraces = true;
            settings.CodeCompletion.Preferences.FilterByName = false;
            settings.Indexing.GlobalCache.MaxParseThreads = 3;
            settings.TypingAssist.CommentingStyle = CppLanguageServiceSettings.CommentingStyle.StartOfText;
            settings.ErrorReporting.DefaultCStandard = "c99";
            // Save writes under the Settings key's CppEngine subkey, which the loader below opens.
            settings.Save();

            // Loaded the way the C/C++ language service (CppEngine2) loads it.
            var loaded = new CppLanguageServiceSettings();
            // After Save the key already exists, so CreateSubKey opens it for reading. The
            // assembly given is the one that holds CppEngine's statement formatting settings.
            using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey + @"\CppEngine"))
                RegistrySerializer.LoadFromRegistry(loaded, key, typeof(CppEngine.Statements.StatementFormattingSettings).Assembly);
            Assert.True(loaded.Formatting.Indentation.IndentBraces);
            Assert.False(loaded.CodeCompletion.Preferences.FilterByName);
            Assert.Equal(3, loaded.Indexing.GlobalCache.MaxParseThreads);
            Assert.Equal(CppLanguageServiceSettings.CommentingStyle.StartOfText, loaded.TypingAssist.CommentingStyle);
            Assert.Equal("c99", loaded.ErrorReporting.DefaultCStandard);
            // FieldPrefix was never set: "m_" shows that defaults survive this load path.
            Assert.Equal("m_", loaded.Refactoring.FieldPrefix);
        }

        /// <summary>
        /// Keeps the first serializer from GetSerializers and discards the second.
        /// ObraVikProjectSettings2.Load reads both the old and the current layout with it.
        /// </summary>
        static ObraVikProjectSettings2 Load(string path)
        {
            SettingsSerializers.GetSerializers(out XmlSerializer serializer, out _);
            return ObraVikProjectSettings2.Load(serializer, path);
        }

        /// <summary>
        /// Used in both layouts. The old one carries it twice, under BuildCommand\RemoteHost and
        /// Settings\RemoteHost; the current one carries it under Project\BuildHost.
        /// </summary>
        const string RemoteHostXml = "<HostName>buildhost</HostName><Transport>SSH</Transport><UserName>dev</UserName>";

        [Fact]
        public void OldFormatSettingsFileLoadsSavesAndLoadsAgain()
        {
            string path = Path.Combine(_Dir, "App-Debug.vgdbsettings");
            // Old layout: the root is ObraVikProjectSettings, with BuildType RemoteUnix and a
            // RemoteBuildSettings block. Loading maps it to the Linux project, custom build and
            // remote debug subsystem classes cast below.
            File.WriteAllText(path, @"<?xml version=""1.0""?>
<ObraVikProjectSettings xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
  <BuildType>RemoteUnix</BuildType>
  <Settings xsi:type=""RemoteBuildSettings"">
    <LaunchGDBSettings xsi:type=""GDBLaunchParametersNewInstance""><GDBExe>gdb</GDBExe><DebuggedProgram>$(TargetPath)</DebuggedProgram><ProgramArguments>-v</ProgramArguments></LaunchGDBSettings>
    <AdditionalBuildVariables><BuildVariable><Value>1</Value><Name>LEVEL</Name></BuildVariable></AdditionalBuildVariables>
    <BuildCommand><RemoteHost>" + RemoteHostXml + @"</RemoteHost><Command>make</Command><Arguments>all</Arguments></BuildCommand>
    <RemoteHost>" + RemoteHostXml + @"</RemoteHost>
  </Settings>
  <PathOfMainBinary>$(SourceDir)/app</PathOfMainBinary>
  <ConfigurationName>Debug</ConfigurationName>
  <MainBuildDirectory>$(SourceDir)</MainBuildDirectory>
</ObraVikProjectSettings>");
            // The 3.x per-user file is text: one "NAME := value" per line.
            File.WriteAllText(path + "." + Environment.UserName + ".user", "#per-user values\nLEVEL := 2\n");

            // After SaveAsOrThrow the new file no longer reads as the old format, so saving writes
            // the current layout.
            Assert.True(ObraVikProjectSettings2.IsOldSettingsFormat(path));
            var settings = Load(path);
            string savedPath = Path.Combine(_Dir, "Saved.vgdbsettings");
            settings.SaveAsOrThrow(savedPath);
            Assert.False(ObraVikProjectSettings2.IsOldSettingsFormat(savedPath));

            // The same checks run on the converted in-memory object and on the object read back
            // from the saved file, so a value lost in either the conversion or the write fails.
            foreach (var s in new[] { settings, Load(savedPath) })
            {
                Assert.Equal("Debug", s.ConfigurationName);
                Assert.Equal("buildhost", ((LinuxProjectSubsystemSettings)s.Project).BuildHost.HostName);
                var build = (BasicCustomBuildSubsystemSettings)s.Build;
                Assert.Equal("make", build.BuildCommand.Command);
                // The old PathOfMainBinary ends up as the build's AbsoluteTargetPath, with its
                // $(SourceDir) macro still unexpanded.
                Assert.Equal("$(SourceDir)/app", build.AbsoluteTargetPath);
                var launch = (GDBLaunchParametersNewInstance)((RemoteDebugSubsystemSettings)s.Debug).LaunchGDBSettings;
                Assert.Equal("-v", launch.ProgramArguments);
                var level = s.UserDefinedVariables.Single(v => v.Name == "LEVEL");
                // The shared value 1 comes from AdditionalBuildVariables and the per-user 2 from
                // the .user file's "LEVEL := 2". The reloaded copy still has 2, so saving also
                // writes the per-user value out.
                Assert.Equal("1", level.Value);
                Assert.Equal("2", level.PerUserValue);
            }
        }

        [Fact]
        public void CurrentFormatSettingsFileLoadsSavesAndLoadsAgain()
        {
            string path = Path.Combine(_Dir, "App-Release.vgdbsettings");
            // Current layout: each xsi:type name selects the subsystem class, which the assertions
            // cast to (Linux project, make build, remote debug).
            File.WriteAllText(path, @"<?xml version=""1.0""?>
<ObraVikProjectSettings2 xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
  <Project xsi:type=""com.obravik.project.linux"">
    <BuildHost>" + RemoteHostXml + @"</BuildHost>
    <AllowChangingHostForMainCommands>true</AllowChangingHostForMainCommands>
  </Project>
  <ConfigurationName>Release</ConfigurationName>
  <CustomBuild><PreBuildActions><CustomActionBase xsi:type=""CommandLineAction""><Command>echo</Command></CustomActionBase></PreBuildActions></CustomBuild>
  <Build xsi:type=""com.obravik.build.make"">
    <MakeConfigurationName>Release</MakeConfigurationName>
    <AdditionalMakeArguments>-j4</AdditionalMakeArguments>
    <Toolchain><Location>/usr</Location><GDB>gdb</GDB></Toolchain>
  </Build>
  <Debug xsi:type=""com.obravik.debug.remote"">
    <AdditionalStartupCommands><GDBStartupCommands><string>set pagination off</string></GDBStartupCommands></AdditionalStartupCommands>
    <LaunchGDBSettings xsi:type=""GDBLaunchParametersNewInstance""><DebuggedProgram>$(TargetPath)</DebuggedProgram></LaunchGDBSettings>
    <RunGDBUnderSudo>true</RunGDBUnderSudo>
  </Debug>
</ObraVikProjectSettings2>");

            var settings = Load(path);
            // Custom project settings need a licensed edition, which this installation lacks.
            Assert.Null(settings.CustomBuild.PreBuildActions);
            // SaveOrThrow writes back to the same path, so the second Load in the loop reads what
            // was just saved.
            settings.SaveOrThrow();

            foreach (var s in new[] { settings, Load(path) })
            {
                Assert.Equal("Release", s.ConfigurationName);
                var project = (LinuxProjectSubsystemSettings)s.Project;
                Assert.Equal("buildhost", project.BuildHost.HostName);
                Assert.True(project.AllowChangingHostForMainCommands);
                var build = (MakeBuildSubsystemSettings)s.Build;
                Assert.Equal("-j4", build.AdditionalMakeArguments);
                // Absent from the XML, MakeFilePathRelativeToSourceDir comes back as "Makefile".
                Assert.Equal("Makefile", build.MakeFilePathRelativeToSourceDir);
                Assert.Equal("gdb", build.Toolchain.GDB);
                var debug = (RemoteDebugSubsystemSettings)s.Debug;
                Assert.True(debug.RunGDBUnderSudo);
                Assert.Equal(new[] { "set pagination off" }, debug.AdditionalStartupCommands.GDBStartupCommands);
                Assert.Equal("$(TargetPath)", ((GDBLaunchParametersNewInstance)debug.LaunchGDBSettings).DebuggedProgram);
            }
        }
    }
}
