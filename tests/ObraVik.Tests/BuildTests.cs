/*
 * Tests the GCC build helper and the build entry point against a real toolchain. Single GCC,
 * linker and make output lines are parsed into typed messages with file, line and column, and
 * make's directory changes qualify relative names. Whole builds of the HelloGCC sample run through
 * xbuild, through a generated remote makefile and through EntryPoint.Main. Each build test works
 * on a fresh temporary copy of the sample and deletes it in a finally block. Every tool started
 * through Run gets OBRAVIK_DIR set to the test output folder and hands back its combined output
 * for assertion messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using ObraVik.MSBuild;
using Xunit;

namespace ObraVik.Tests
{
    public class BuildTests
    {
        /// <summary>
        /// Folder of the assembly holding BuildHelper; the BuildData sample is read from it, and
        /// OBRAVIK_DIR points at it.
        /// </summary>
        static readonly string OutputDir = Path.GetDirectoryName(typeof(BuildHelper).Assembly.Location);
        /// <summary>
        /// The parsing tests only need a helper made from these settings; they never build.
        /// </summary>
        static readonly string SettingsFile = Path.Combine(OutputDir, "BuildData", "HelloGCC", "HelloGCC-Debug.vgdbsettings");

        [Theory]
        [InlineData("main.c:4:12: error: 'x' undeclared (first use in this function)", BuildHelper.BuildMessageType.Error, "main.c", 4, 12)]
        [InlineData("main.c:5:1: warning: control reaches end of non-void function", BuildHelper.BuildMessageType.Warning, "main.c", 5, 1)]
        [InlineData("inc/a.h:3: note: declared here", BuildHelper.BuildMessageType.Note, "inc/a.h", 3, 0)]
        [InlineData("In file included from main.c:2:", BuildHelper.BuildMessageType.Note, "main.c", 2, 0)]
        [InlineData("/usr/bin/ld: main.c:7:(.text+0x9): undefined reference to `foo'", BuildHelper.BuildMessageType.Error, "main.c", 7, 0)]
        [InlineData("b.c:(.text+0x0): multiple definition of `x'", BuildHelper.BuildMessageType.Error, "b.c", 0, 0)]
        [InlineData("collect2: error: ld returned 1 exit status", BuildHelper.BuildMessageType.Error, null, 0, 0)]
        [InlineData("make: *** [Makefile:3: all] Error 1", BuildHelper.BuildMessageType.Error, null, 0, 0)]
        [InlineData("Linking bin/Debug/HelloGCC...", BuildHelper.BuildMessageType.None, null, 0, 0)]
        public void OutputLinesAreParsedIntoMessages(string line, BuildHelper.BuildMessageType type, string file, int lineNumber, int column)
        {
            using (var helper = new BuildHelper(SettingsFile))
            {
                // The line is passed by ref because the helper can rewrite it, as the directory
                // test below shows.
                var msg = helper.TryParseOutputLine(ref line);
                Assert.Equal(type, msg.Type);
                Assert.Equal(file, msg.File);
                Assert.Equal(lineNumber, msg.Line);
                Assert.Equal(column, msg.Column);
            }
        }

        [Fact]
        public void MessagesAfterMakeEntersADirectoryNameFilesInIt()
        {
            using (var helper = new BuildHelper(SettingsFile))
            {
                // After "Entering directory", relative names get that directory prefixed, both in
                // the message and in the rewritten line. FormatUsingVSFormat renders the message
                // as file(line,column): type: text. After "Leaving directory", names stay
                // unqualified.
                string line = "make[1]: Entering directory '/src/lib'";
                Assert.Equal(BuildHelper.BuildMessageType.None, helper.TryParseOutputLine(ref line).Type);
                line = "util.c:3:1: error: expected ';'";
                var msg = helper.TryParseOutputLine(ref line);
                Assert.Equal("/src/lib/util.c", msg.File);
                Assert.StartsWith("/src/lib/util.c:3:1", line);
                Assert.Equal("/src/lib/util.c(3,1): error: expected ';'", msg.FormatUsingVSFormat());

                line = "make[1]: Leaving directory '/src/lib'";
                helper.TryParseOutputLine(ref line);
                line = "util.c:3:1: error: expected ';'";
                Assert.Equal("util.c", helper.TryParseOutputLine(ref line).File);
            }
        }

        /// <summary>
        /// A copy of tests/ObraVik.Tests/BuildData/HelloGCC in a temporary folder, with a toolchain folder whose
        /// gcc.exe and g++.exe are links to the machine's gcc and g++.
        /// </summary>
        internal static string CopyTestProject(out string toolchainDir)
        {
            // A new GUID in the name gives each call its own folder, even if an earlier run left
            // one behind.
            string dir = Path.Combine(Path.GetTempPath(), "ObraVikBuild" + Guid.NewGuid().ToString("N"));
            string source = Path.Combine(OutputDir, "BuildData", "HelloGCC");
            Directory.CreateDirectory(dir);
            // Only the sample's top-level files are copied.
            foreach (var file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            toolchainDir = Path.Combine(dir, "toolchain");
            Directory.CreateDirectory(toolchainDir);
            // Names ending in .exe are linked to /usr/bin/gcc and /usr/bin/g++, so a toolchain
            // folder with those names runs the machine's compilers. A failing ln fails the test
            // through the checked Run overload.
            Run("ln", $"-s /usr/bin/gcc \"{toolchainDir}/gcc.exe\"", dir);
            Run("ln", $"-s /usr/bin/g++ \"{toolchainDir}/g++.exe\"", dir);
            return dir;
        }

        /// <summary>
        /// Both streams are redirected. Standard error is read asynchronously while standard output
        /// is read to its end, so neither pipe can fill up and stall the child. The returned text
        /// is all of stdout followed by all of stderr, not interleaved.
        /// </summary>
        internal static int Run(string command, string arguments, string workingDir, out string output)
        {
            var startInfo = new ProcessStartInfo(command, arguments)
            {
                WorkingDirectory = workingDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // MONO_IOMAP=all makes Mono match paths without regard to case or slash direction.
            startInfo.EnvironmentVariables["OBRAVIK_DIR"] = OutputDir;
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(startInfo))
            {
                var stderr = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + stderr.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Overload for commands that must succeed: a nonzero exit code fails the test and shows
        /// the captured output.
        /// </summary>
        static string Run(string command, string arguments, string workingDir)
        {
            int code = Run(command, arguments, workingDir, out string output);
            Assert.True(code == 0, output);
            return output;
        }

        static int XBuild(string dir, string toolchainDir, out string output, string extraArguments = "")
        {
            // Normal verbosity puts the compiler command lines in the output, which the up-to-date
            // checks search. ToolchainBinDir points the build at the linked compilers.
            return Run("xbuild", $"/nologo /v:n /p:ToolchainBinDir=\"{toolchainDir}\" {extraArguments} HelloGCC.proj", dir, out output);
        }

        [Fact]
        public void XBuildCompilesLinksAndSkipsUpToDateSources()
        {
            string dir = CopyTestProject(out string toolchainDir);
            try
            {
                // OutputMemoryUtilization=true makes the build report FLASH and RAM use, and both
                // numbers must be nonzero.
                Assert.True(XBuild(dir, toolchainDir, out string output, "/p:OutputMemoryUtilization=true") == 0, output);
                Assert.Matches("Memory utilization of HelloGCC: FLASH [1-9][0-9]* bytes, RAM [1-9][0-9]* bytes", output);
                // Each source must leave an object file, a dependency file and a compiler response
                // file.
                foreach (var name in new[] { "main", "greeting" })
                    foreach (var ext in new[] { ".o", ".dep", ".gcc.rsp" })
                        Assert.True(File.Exists(Path.Combine(dir, "obj/Debug", name + ext)), name + ext);
                // main.dep must list greeting.h, which the header step at the end depends on.
                Assert.Contains("greeting.h", File.ReadAllText(Path.Combine(dir, "obj/Debug/main.dep")));
                Assert.Equal("Hello, ObraVik (14)\n", Run(Path.Combine(dir, "bin/Debug/HelloGCC"), "", dir));

                // Sources older than their objects: the second build compiles nothing.
                string[] objects = { Path.Combine(dir, "obj/Debug/main.o"), Path.Combine(dir, "obj/Debug/greeting.o") };
                // Sources are set two hours back and objects one hour back, so every object is
                // newer than its inputs.
                foreach (var file in new[] { "main.c", "greeting.c", "greeting.h" })
                    File.SetLastWriteTime(Path.Combine(dir, file), DateTime.Now.AddHours(-2));
                foreach (var obj in objects)
                    File.SetLastWriteTime(obj, DateTime.Now.AddHours(-1));
                Assert.True(XBuild(dir, toolchainDir, out output) == 0, output);
                // With normal verbosity, the absence of main.c's compile command shows it was
                // skipped. The objects must keep a timestamp older than 30 minutes.
                Assert.DoesNotContain("-c \"main.c\"", output);
                foreach (var obj in objects)
                    Assert.True(File.GetLastWriteTime(obj) < DateTime.Now.AddMinutes(-30), obj);

                // A newer header that both sources include (per their .dep files) rebuilds both.
                File.SetLastWriteTime(Path.Combine(dir, "greeting.h"), DateTime.Now);
                // Only the header is touched; the 30-minute test shows both objects were rebuilt
                // because both .dep files name it.
                Assert.True(XBuild(dir, toolchainDir, out output) == 0, output);
                foreach (var obj in objects)
                    Assert.True(File.GetLastWriteTime(obj) > DateTime.Now.AddMinutes(-30), obj);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void RemoteMakefileModeWritesAMakefileThatMakeBuilds()
        {
            string dir = CopyTestProject(out string toolchainDir);
            try
            {
                // RemoteBuildMode=true makes the build write a makefile under obj/Debug that lists
                // both objects, and then run make -f on it. The resulting program must still print
                // the expected greeting.
                Assert.True(XBuild(dir, toolchainDir, out string output, "/p:RemoteBuildMode=true") == 0, output);
                string makefile = File.ReadAllText(Path.Combine(dir, "obj/Debug/HelloGCC.msbuild-mak"));
                Assert.Contains("CLCOMPILE_TARGETS += obj/Debug/main.o obj/Debug/greeting.o", makefile);
                Assert.Contains("build: $(PREPARE_TARGETS) $(FINAL_TARGETS)", makefile);
                Assert.Contains("make -f", output);
                Assert.Equal("Hello, ObraVik (14)\n", Run(Path.Combine(dir, "bin/Debug/HelloGCC"), "", dir));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ASourceWithAnErrorGivesAnMSBuildErrorWithFileAndLine()
        {
            string dir = CopyTestProject(out string toolchainDir);
            try
            {
                File.WriteAllText(Path.Combine(dir, "greeting.c"), "#include \"greeting.h\"\nint greeting_length(const char *name)\n{\n    return undefined_thing;\n}\n");
                Assert.NotEqual(0, XBuild(dir, toolchainDir, out string output));
                // GCC's file:line:column is reported in MSBuild form, and a failed compile leaves
                // no executable.
                Assert.Contains("greeting.c(4,12): error", output);
                Assert.False(File.Exists(Path.Combine(dir, "bin/Debug/HelloGCC")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void EntryPointBuildsAndCleansAMakeProjectAndReportsAFailedBuild()
        {
            // EntryPoint runs the make command from the settings file, whose program lands in
            // bin/HelloGCC rather than bin/Debug. Both console streams are redirected to capture
            // what it prints.
            string dir = CopyTestProject(out string _);
            var console = Console.Out;
            var error = Console.Error;
            try
            {
                var output = new StringWriter();
                Console.SetOut(output);
                Console.SetError(output);
                string settings = Path.Combine(dir, "HelloGCC-Debug.vgdbsettings");
                // Exit codes expected: 0 for a good Build or Clean, 2 for a failed build, and 1
                // with a usage text for the unknown action "Compile".
                Assert.True(EntryPoint.Main(new[] { "Build", settings }) == 0, output.ToString());
                Assert.Contains("gcc -Wall", output.ToString());
                Assert.Equal("Hello, ObraVik (14)\n", Run(Path.Combine(dir, "bin/HelloGCC"), "", dir));
                Assert.Equal(0, EntryPoint.Main(new[] { "Clean", settings }));
                Assert.False(Directory.Exists(Path.Combine(dir, "bin")));

                File.WriteAllText(Path.Combine(dir, "greeting.c"), "#include \"greeting.h\"\nint greeting_length(const char *name)\n{\n    return undefined_thing;\n}\n");
                Assert.Equal(2, EntryPoint.Main(new[] { "Build", settings }));
                Assert.Contains("greeting.c:4:12: error", output.ToString());
                Assert.Equal(1, EntryPoint.Main(new[] { "Compile", settings }));
                Assert.Contains("Usage:", output.ToString());
            }
            finally
            {
                Console.SetOut(console);
                Console.SetError(error);
                // Resetting the exit code keeps a code left by these runs from becoming the test
                // process's own.
                Environment.ExitCode = 0;
                Directory.Delete(dir, true);
            }
        }
    
        [Fact]
        public void AProjectBuiltOnARemoteHostIsNotBuiltHere()
        {
            string dir = CopyTestProject(out string _);
            try
            {
                string settings = Path.Combine(dir, "HelloGCC-Debug.vgdbsettings");
                // The settings gain a BuildHost reached over SSH and a RemoteHost on the make
                // command. LaunchBuildAction must then throw NotSupportedException naming the
                // build host, before any line reaches the callbacks.
                File.WriteAllText(settings, File.ReadAllText(settings)
                    .Replace("<Project xsi:type=\"com.obravik.project.linux\" />", "<Project xsi:type=\"com.obravik.project.linux\"><BuildHost><HostName>buildbox</HostName><Transport>SSH</Transport></BuildHost></Project>")
                    .Replace("<Command>make</Command>", "<Command>make</Command><RemoteHost><HostName>BuildMachine</HostName><Transport>BuiltinShortcut</Transport></RemoteHost>"));
                var callbacks = new Lines();
                var ex = Assert.Throws<NotSupportedException>(() => BuildHelper.LaunchBuildAction("Build", settings, null, null, null, callbacks, false));
                Assert.Contains("buildbox", ex.Message);
                Assert.Empty(callbacks.Received);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Records each line the build passes back, so the test can check that none arrived.
        /// </summary>
        class Lines : ObraVik.Builder.IBuildCallbacks
        {
            public readonly System.Collections.Generic.List<string> Received = new System.Collections.Generic.List<string>();
            public void LineReceived(string line) { Received.Add(line); }
        }
    }
}
