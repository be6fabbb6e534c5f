/*
 * Generates GNU make build files for new projects and reads their flags files back.
 * MakefileGenerator.Create collects the project's C, C++ and assembly sources, writes one Makefile
 * and returns a generator, which is then called per configuration to fill or write that
 * configuration's flags file and return build settings running the Makefile with CONFIG set to the
 * configuration name. Since the Makefile includes $(CONFIG).mak, every built configuration needs
 * its flags file. ProjectFlagsFile takes tools and flags from a toolchain, saves them as "NAME :=
 * value" lines and parses such lines back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BSPEngine;
using ObraVik.Backend.Subsystems;
using ObraVik.Backend.Subsystems.Build;
using ObraVik.Backend.Subsystems.Build.Make;
using ObraVik.Wizard.Toolchains;
using VSVersionAdapter;
using ZalmeZa.Commands;

namespace ObraVik.Wizard
{
    /// <summary>
    /// Hands out the one instance of each of the wizards' services (the generators of build files).
    /// </summary>
    public static class ServiceLocator
    {
        /// <summary>
        /// Shared by all callers; every access goes through the lock below.
        /// </summary>
        static readonly Dictionary<Type, object> _Services = new Dictionary<Type, object>();

        /// <summary>
        /// The instance is created on the first request under the lock, so concurrent first calls
        /// for one type get the same object; T's constructor runs while the lock is held.
        /// </summary>
        public static T Get<T>() where T : class, new()
        {
            lock (_Services)
            {
                if (!_Services.TryGetValue(typeof(T), out object service))
                    _Services[typeof(T)] = service = new T();
                return (T)service;
            }
        }
    }

    /// <summary>
    /// The build files of a new project: written when the project is created, then per configuration, with the
    /// build settings that run them.
    /// </summary>
    public abstract class BuildSystemGenerator
    {
        /// <summary>
        /// The build settings of a configuration. The flags (with the toolchain's tools) go into the
        /// configuration's flags file; a null flagsFile makes the generator write its own.
        /// </summary>
        public abstract BuildSubsystemSettingsBase GenerateBuildSettings(IVCProject project, IMakeConfiguration configuration, bool isDebug, ToolchainDefinition toolchain, ToolFlags flags,
            ToolchainTestResults toolchainTest, bool keepExistingFlags, string makeCommand, ProjectFlagsFile flagsFile, string[] extraSourceFiles, ModifiedEnvirionment extraEnvironment);
    }

    /// <summary>
    /// Writes GNU makefiles: a Makefile with the project's sources and rules, and a flags file per configuration
    /// (Debug.mak, Release.mak) that "make CONFIG=Debug" includes.
    /// </summary>
    public class MakefileGenerator
    {
        /// <summary>
        /// Matching is case-sensitive: ".s" and ".S" are both listed, while ".CPP" or ".C" files
        /// are not picked up.
        /// </summary>
        public static readonly string[] SourceExtensions = { ".c", ".cpp", ".cc", ".cxx", ".s", ".S" };

        /// <summary>
        /// Writes the makefile of the project's source files, building targetFileName (an executable, a static or a
        /// shared library); generateBin and generateIntelHex add the program's raw binary and Intel HEX images,
        /// multiThreaded runs make's jobs in parallel.
        /// </summary>
        public BuildSystemGenerator Create(IVCProject project, string directory, string targetFileName, LoadedBSP.ConfiguredMCU mcu, ProjectTargetType targetType,
            bool generateBin, bool generateIntelHex, bool multiThreaded, string makefileName)
        {
            // A null file list gives a Makefile with no sources; paths are made relative to the
            // project folder and use forward slashes in the makefile.
            var sources = (project.AllFiles ?? new string[0])
                .Where(f => SourceExtensions.Contains(Path.GetExtension(f)))
                .Select(f => FileInfoHelper.CreatePseudoRelativeName(directory, Path.Combine(directory, f), false).Replace('\\', '/'))
                .ToArray();
            // With no MCU or BSP the directory stays null and no BSP_ROOT line is added to the
            // flags files.
            var generated = new GeneratedMakefile(directory, makefileName, targetFileName, targetType, generateBin, generateIntelHex, multiThreaded) { BSPDirectory = mcu?.BSP?.Directory };
            // The Makefile is written once, before any flags file; GenerateBuildSettings then adds
            // one flags file per configuration.
            generated.WriteMakefile(sources);
            return generated;
        }

        /// <summary>
        /// Keeps the Makefile's folder and name so later per-configuration calls write flags files
        /// beside it and point make at it.
        /// </summary>
        class GeneratedMakefile : BuildSystemGenerator
        {
            readonly string _Directory, _MakefileName, _TargetFileName;
            readonly ProjectTargetType _TargetType;
            readonly bool _GenerateBin, _GenerateIntelHex, _MultiThreaded;
            /// <summary>
            /// The folder of the device's BSP, which the flags refer to as $(BSP_ROOT).
            /// </summary>
            public string BSPDirectory;

            public GeneratedMakefile(string directory, string makefileName, string targetFileName, ProjectTargetType targetType, bool generateBin, bool generateIntelHex, bool multiThreaded)
            {
                _Directory = directory;
                _MakefileName = makefileName;
                _TargetFileName = targetFileName;
                _TargetType = targetType;
                _GenerateBin = generateBin;
                _GenerateIntelHex = generateIntelHex;
                _MultiThreaded = multiThreaded;
            }

            public void WriteMakefile(string[] sources)
            {
                // Any target type other than a static or shared library becomes APP, linked by the
                // else branch of the target rule.
                string type = _TargetType == ProjectTargetType.StaticLibrary ? "STATIC" : (_TargetType == ProjectTargetType.SharedLibrary ? "SHARED" : "APP");
                var images = new List<string>();
                // Images come only from executables: TARGETNAME app.elf with both options gives
                // all: $(BINARYDIR)/app.elf $(BINARYDIR)/app.bin $(BINARYDIR)/app.ihex, each made
                // by objcopy from the linked target.
                if (_GenerateBin && _TargetType == ProjectTargetType.Executable)
                    images.Add("$(BINARYDIR)/$(basename $(TARGETNAME)).bin");
                if (_GenerateIntelHex && _TargetType == ProjectTargetType.Executable)
                    images.Add("$(BINARYDIR)/$(basename $(TARGETNAME)).ihex");
                var text = new StringBuilder();
                // CONFIG defaults to Debug, and the included .mak file defines BINARYDIR, the
                // tools and the flags, so a missing flags file stops make. Objects keep the source
                // folders: src/main.cpp becomes $(BINARYDIR)/src/main.o.
                text.Append(
$@"# Makefile of {Path.GetFileNameWithoutExtension(_TargetFileName)}, written by ObraVik. ""make CONFIG=Debug"" or ""make CONFIG=Release""
# builds a configuration with the settings of its flags file (Debug.mak, Release.mak).
CONFIG ?= Debug
include $(CONFIG).mak

TARGETNAME := {_TargetFileName}
TARGETTYPE := {type}
SOURCEFILES += {string.Join(" ", sources)}

OBJECTS := $(addprefix $(BINARYDIR)/,$(addsuffix .o,$(basename $(SOURCEFILES))))
COMMONFLAGS := $(addprefix -I,$(INCLUDE_DIRS)) $(addprefix -D,$(PREPROCESSOR_MACROS))
LIBS := $(addprefix -L,$(LIBRARY_DIRS)) $(addprefix -l,$(LIBRARY_NAMES))
ifeq ($(TARGETTYPE),SHARED)
COMMONFLAGS += -fPIC
LDFLAGS += -shared
endif

all: $(BINARYDIR)/$(TARGETNAME){(images.Count > 0 ? " " + string.Join(" ", images) : "")}

$(BINARYDIR)/$(TARGETNAME): $(OBJECTS)
ifeq ($(TARGETTYPE),STATIC)
	$(AR) rcs $@ $^
else
	$(LD) $(LDFLAGS) -o $@ $^ $(ADDITIONAL_LINKER_INPUTS) $(LIBS)
endif

$(BINARYDIR)/%.bin: $(BINARYDIR)/$(TARGETNAME)
	$(OBJCOPY) -O binary $< $@

$(BINARYDIR)/%.ihex: $(BINARYDIR)/$(TARGETNAME)
	$(OBJCOPY) -O ihex $< $@

");
                // One pattern rule per extension: .c uses $(CC) with CFLAGS, .s and .S use $(CC)
                // with ASFLAGS, the rest $(CXX) with CXXFLAGS; mkdir -p creates the object's
                // subfolder and -MD -MF writes a .dep file beside each object.
                foreach (var ext in new[] { "c", "cpp", "cc", "cxx", "s", "S" })
                {
                    string compiler = ext == "c" ? "$(CC) $(CFLAGS)" : (ext == "s" || ext == "S" ? "$(CC) $(ASFLAGS)" : "$(CXX) $(CXXFLAGS)");
                    text.Append($"$(BINARYDIR)/%.o: %.{ext}\n\t@mkdir -p $(dir $@)\n\t{compiler} $(COMMONFLAGS) -c $< -o $@ -MD -MF $(@:.o=.dep)\n\n");
                }
                // The leading dash lets make go on while .dep files do not yet exist, as on a
                // first build.
                text.Append("-include $(OBJECTS:.o=.dep)\n\nclean:\n\trm -rf $(BINARYDIR)\n\n.PHONY: all clean\n");
                // Inserted at the very start, before the include; with 8 processors this gives
                // "MAKEFLAGS += -j8".
                if (_MultiThreaded)
                    text.Insert(0, "MAKEFLAGS += -j" + Environment.ProcessorCount + "\n");
                // Line endings are normalised to LF, since the verbatim template takes its line
                // breaks from the source file.
                File.WriteAllText(Path.Combine(_Directory, _MakefileName), text.ToString().Replace("\r\n", "\n"));
            }

            public override BuildSubsystemSettingsBase GenerateBuildSettings(IVCProject project, IMakeConfiguration configuration, bool isDebug, ToolchainDefinition toolchain, ToolFlags flags,
                ToolchainTestResults toolchainTest, bool keepExistingFlags, string makeCommand, ProjectFlagsFile flagsFile, string[] extraSourceFiles, ModifiedEnvirionment extraEnvironment)
            {
                // Without a caller's flags file, one named after the configuration (Debug gives
                // Debug.mak) is made and saved below; a caller's file is filled here but saved by
                // the caller.
                var file = flagsFile ?? new ProjectFlagsFile(configuration.Name);
                string flagsPath = Path.Combine(_Directory, file.FileName);
                // Flags are imported unless keepExistingFlags is set and the file is already on
                // disk; importing also marks the file used and takes the tools from the toolchain,
                // moved to the folder the toolchain test reports, if any.
                if (!(keepExistingFlags && File.Exists(flagsPath)))
                    file.ImportFlags(flags, toolchain, toolchainTest?.m_ToolchainDirOverride);
                // The check keeps BSP_ROOT to one line, since a file read back with Import holds
                // it in AdditionalLines; putting it first lets later lines refer to it.
                if (BSPDirectory != null && !file.AdditionalLines.Exists(l => l.StartsWith("BSP_ROOT :=")))
                    file.AdditionalLines.Insert(0, "BSP_ROOT := " + BSPDirectory.Replace('\\', '/'));
                // An empty array still adds a bare "SOURCEFILES +=" line.
                if (extraSourceFiles != null)
                    file.AdditionalLines.Add("SOURCEFILES += " + string.Join(" ", extraSourceFiles));
                if (flagsFile == null)
                    file.Save(_Directory, configuration);

                // Without extra variables the toolchain's environment is used as is; otherwise the
                // two are merged.
                var environment = extraEnvironment == null ? toolchain?.Environment : ModifiedEnvirionment.Merge(toolchain?.Environment, extraEnvironment);
                // make runs in the source folder with CONFIG set to the configuration name, so the
                // Makefile includes this configuration's flags file; the command falls back from
                // makeCommand to the toolchain's make, then to plain "make".
                return new MakeBuildSubsystemSettings
                {
                    MakeConfigurationName = configuration.Name,
                    MakeFilePathRelativeToSourceDir = _MakefileName,
                    AdditionalMakeArguments = "CONFIG=" + configuration.Name,
                    Toolchain = toolchain,
                    MakeCommandTemplate = new CommandLineAction { Command = makeCommand ?? toolchain?.Make ?? "make", WorkingDirectory = "$(SourceDir)", Environment = environment },
                };
            }
        }
    }

    /// <summary>
    /// The flags file of a configuration (Debug.mak): the tools, directories, macros and options that the
    /// makefile builds it with. extraFlags holds them; AdditionalLines are more lines, written before them;
    /// extraProperties are include directories that only IntelliSense uses (not written to the file).
    /// </summary>
    public class ProjectFlagsFile
    {
        /// <summary>
        /// Lists are written space-separated, so an entry containing a space comes back as several
        /// entries on Import.
        /// </summary>
        public class FlagSet
        {
            public List<string> RawIncludeDirs = new List<string>();
            public List<string> PreprocessorMacros = new List<string>();
            public List<string> LibraryDirectories = new List<string>();
            public List<string> LibraryNames = new List<string>();
            public List<string> LinkerInputs = new List<string>();
            public string CFLAGS = "", CXXFLAGS = "", ASFLAGS = "", LDFLAGS = "";
        }

        public readonly string ConfigurationName;
        public string BinaryDirectory, CC = "gcc", CXX = "g++", AR = "ar", OBJCOPY = "objcopy";
        public FlagSet extraFlags = new FlagSet();
        public List<string> extraProperties = new List<string>();
        public List<string> AdditionalLines = new List<string>();
        /// <summary>
        /// Set once flags were imported: the configuration is built by a generated makefile that includes the file.
        /// </summary>
        public bool IsUsed;

        public ProjectFlagsFile(string configurationName)
        {
            ConfigurationName = configurationName;
            // The configuration name also names the output folder: Release objects go under
            // Release/.
            BinaryDirectory = configurationName;
        }

        public string FileName => ConfigurationName + ".mak";

        /// <summary>
        /// Takes the flags, and the tools of the toolchain (binutils named after its compiler, e.g. arm-eabi-ar
        /// beside arm-eabi-gcc, ar.exe beside gcc.exe); toolchainDir, when set, is the folder of the tools instead of the toolchain's.
        /// </summary>
        public void ImportFlags(ToolFlags flags, ToolchainDefinition toolchain, string toolchainDir)
        {
            // Set before anything else, so null toolchain and null flags still mark the file used.
            IsUsed = true;
            if (toolchain != null)
            {
                CC = Relocate(toolchain.GCC, toolchainDir);
                CXX = Relocate(toolchain.GXX, toolchainDir);
                // Binutils follow the compiler's name: "C:/tc/bin/arm-none-eabi-gcc.exe" gives
                // ".exe", stem ".../arm-none-eabi-gcc" and prefix ".../arm-none-eabi-", so AR is
                // ".../arm-none-eabi-ar.exe"; a compiler not ending in gcc, such as "clang", gives
                // a bare "ar".
                string exe = CC.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase) ? CC.Substring(CC.Length - 4) : "";
                string stem = CC.Substring(0, CC.Length - exe.Length);
                string prefix = stem.EndsWith("gcc") ? stem.Substring(0, stem.Length - 3) : "";
                AR = prefix + "ar" + exe;
                OBJCOPY = prefix + "objcopy" + exe;
            }
            // With null flags only the tools change; the flag lists keep what they held.
            if (flags == null)
                return;
            // Lists are appended to, so a second import adds the entries again; null arrays add
            // nothing, while the flag strings are replaced.
            extraFlags.RawIncludeDirs.AddRange(flags.IncludeDirectories ?? new string[0]);
            extraFlags.PreprocessorMacros.AddRange(flags.PreprocessorMacros ?? new string[0]);
            extraFlags.LibraryNames.AddRange(flags.AdditionalLibraries ?? new string[0]);
            extraFlags.LinkerInputs.AddRange(flags.AdditionalLinkerInputs ?? new string[0]);
            extraFlags.CFLAGS = flags.CFLAGS ?? "";
            extraFlags.CXXFLAGS = flags.CXXFLAGS ?? "";
            extraFlags.LDFLAGS = flags.LDFLAGS ?? "";
        }

        /// <summary>
        /// Keeps the tool's file name but moves it into toolchainDir with forward slashes:
        /// "C:\tc\bin\gcc.exe" with "D:\tools" gives "D:/tools/gcc.exe".
        /// </summary>
        static string Relocate(string tool, string toolchainDir)
        {
            if (string.IsNullOrEmpty(toolchainDir) || string.IsNullOrEmpty(tool))
                return tool;
            return Path.Combine(toolchainDir, Path.GetFileName(tool)).Replace('\\', '/');
        }

        /// <summary>
        /// Writes the flags file of the configuration into the project's folder.
        /// </summary>
        public void Save(string projectDirectory, IVCConfiguration configuration)
        {
            // AdditionalLines go right after the header, ahead of the tool and flag variables, so
            // BSP_ROOT is defined before any flag using it.
            var lines = new List<string> { string.Format("# Flags of the {0} configuration, written by ObraVik; the Makefile includes this file with CONFIG={0}.", ConfigurationName) };
            lines.AddRange(AdditionalLines);
            // TrimEnd drops the trailing space of an empty value, writing "CFLAGS :="; Import
            // skips such lines, as they lack " := ", so the field keeps its default.
            void Add(string name, string value) => lines.Add(string.Format("{0} := {1}", name, value).TrimEnd());
            Add("BINARYDIR", BinaryDirectory);
            Add("CC", CC);
            Add("CXX", CXX);
            // Linking always uses the C++ driver; Import ignores this line.
            Add("LD", "$(CXX)");
            Add("AR", AR);
            Add("OBJCOPY", OBJCOPY);
            Add("INCLUDE_DIRS", string.Join(" ", extraFlags.RawIncludeDirs));
            Add("PREPROCESSOR_MACROS", string.Join(" ", extraFlags.PreprocessorMacros));
            Add("LIBRARY_DIRS", string.Join(" ", extraFlags.LibraryDirectories));
            Add("LIBRARY_NAMES", string.Join(" ", extraFlags.LibraryNames));
            Add("ADDITIONAL_LINKER_INPUTS", string.Join(" ", extraFlags.LinkerInputs));
            Add("CFLAGS", extraFlags.CFLAGS);
            Add("CXXFLAGS", extraFlags.CXXFLAGS);
            Add("ASFLAGS", extraFlags.ASFLAGS);
            Add("LDFLAGS", extraFlags.LDFLAGS);
            // Lines are joined with LF and end with one.
            File.WriteAllText(Path.Combine(projectDirectory, FileName), string.Join("\n", lines) + "\n");
        }

        /// <summary>
        /// Reads the flags file of a configuration back (lines other than the file's own variables are kept in
        /// AdditionalLines).
        /// </summary>
        public static ProjectFlagsFile Import(SetupProjectEntry proj, IMakeConfiguration configuration, string projectDirectory)
        {
            // Only the configuration's name is used; proj is not read.
            return Import(configuration.Name, projectDirectory);
        }

        public static ProjectFlagsFile Import(string configurationName, string projectDirectory)
        {
            var file = new ProjectFlagsFile(configurationName) { IsUsed = true };
            // A missing flags file makes File.ReadAllLines throw.
            foreach (var line in File.ReadAllLines(Path.Combine(projectDirectory, file.FileName)))
            {
                // Only the first " := " splits the line, so a value may itself contain ":=".
                int idx = line.IndexOf(" := ");
                // Comments and lines without " := ", such as "SOURCEFILES += a.c", are dropped
                // rather than kept.
                if (line.StartsWith("#") || idx < 0)
                    continue;
                // List variables are split on spaces with empty entries removed; scalar values
                // keep their inner spaces.
                string name = line.Substring(0, idx), value = line.Substring(idx + 4).Trim();
                var list = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                switch (name)
                {
                    case "BINARYDIR": file.BinaryDirectory = value; break;
                    case "CC": file.CC = value; break;
                    case "CXX": file.CXX = value; break;
                    case "AR": file.AR = value; break;
                    case "OBJCOPY": file.OBJCOPY = value; break;
                    case "LD": break;
                    case "INCLUDE_DIRS": file.extraFlags.RawIncludeDirs.AddRange(list); break;
                    case "PREPROCESSOR_MACROS": file.extraFlags.PreprocessorMacros.AddRange(list); break;
                    case "LIBRARY_DIRS": file.extraFlags.LibraryDirectories.AddRange(list); break;
                    case "LIBRARY_NAMES": file.extraFlags.LibraryNames.AddRange(list); break;
                    case "ADDITIONAL_LINKER_INPUTS": file.extraFlags.LinkerInputs.AddRange(list); break;
                    case "CFLAGS": file.extraFlags.CFLAGS = value; break;
                    case "CXXFLAGS": file.extraFlags.CXXFLAGS = value; break;
                    case "ASFLAGS": file.extraFlags.ASFLAGS = value; break;
                    case "LDFLAGS": file.extraFlags.LDFLAGS = value; break;
                    // Unknown variables, such as BSP_ROOT, are kept whole in AdditionalLines,
                    // which Save writes back ahead of the known ones.
                    default: file.AdditionalLines.Add(line); break;
                }
            }
            return file;
        }
    }
}
