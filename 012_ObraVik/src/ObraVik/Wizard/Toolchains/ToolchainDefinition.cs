using System.IO;
using System.Xml.Serialization;
using ObraVikProjectHelpers;
using ZalmeZa.Commands;

namespace ObraVik.Wizard.Toolchains
{
    /// <summary>
    /// A toolchain as stored in the project and Quick Debug settings: its directory, its GDB, the
    /// environment its tools need and how GDB sees source paths.
    /// </summary>
    public class ToolchainDefinition
    {
        public string Location;
        public string GDB;
        public ModifiedEnvirionment Environment;
        public SourceDirMapping SourceDirMapping;
        public bool RequireCtrlBreak;
        /// <summary>
        /// The C and C++ compilers and make, as the build runs them (a name found in PATH or a full path).
        /// </summary>
        public string GCC = "gcc";
        public string GXX = "g++";
        public string Make = "make";

        /// <summary>
        /// The toolchain package it was made from, when it comes from one.
        /// </summary>
        [XmlIgnore]
        public BSPEngine.LoadedToolchain BSPToolchainObject;

        /// <summary>
        /// The make command that builds a configuration (Debug or Release) of a generated project in its build
        /// directory; target is the make target, null for the default one.
        /// </summary>
        public CommandLineAction GenerateMakeCommand(string target, bool isDebug)
        {
            var action = new CommandLineAction { Command = Make, Arguments = "CONFIG=" + (isDebug ? "Debug" : "Release"), WorkingDirectory = "$(BuildDir)", Environment = Environment };
            if (!string.IsNullOrEmpty(target))
                action.AppendArguments(target);
            return action;
        }

        /// <summary>
        /// GDB settings that start the built program under this toolchain's GDB.
        /// </summary>
        public GDBLaunchParametersNewInstanceBase BuildGDBLaunchSettings(string program, string arguments, string workingDirectory)
        {
            return new GDBLaunchParametersNewInstance
            {
                GDBExe = GDB,
                GDBEnvironment = Environment,
                DebuggedProgram = program,
                ProgramArguments = arguments,
                WorkingDirectory = workingDirectory ?? "$(BuildDir)",
            };
        }

        /// <summary>
        /// The toolchain of a folder holding bin/gcc and bin/gdb (with the given tool prefix), or null when there is
        /// no such compiler there.
        /// </summary>
        public static ToolchainDefinition FromDirectory(string location, string prefix, string exeSuffix, GDBPathStyle pathStyle)
        {
            string bin = Path.Combine(location, "bin");
            if (!File.Exists(Path.Combine(bin, prefix + "gcc" + exeSuffix)))
                return null;
            return new ToolchainDefinition
            {
                Location = location,
                GCC = Path.Combine(bin, prefix + "gcc" + exeSuffix),
                GXX = Path.Combine(bin, prefix + "g++" + exeSuffix),
                GDB = Path.Combine(bin, prefix + "gdb" + exeSuffix),
                Make = File.Exists(Path.Combine(bin, "make" + exeSuffix)) ? Path.Combine(bin, "make" + exeSuffix) : "make",
                SourceDirMapping = new SourceDirMapping { PathStyle = pathStyle },
            };
        }
    }
}
