using System;
using System.IO;
using BSPEngine;
using ObraVikProjectHelpers;

namespace ObraVik.Wizard.Toolchains
{
    /// <summary>
    /// Turns installed toolchain packages of a kind of project into the toolchain definitions that project settings
    /// store.
    /// </summary>
    public class ToolchainListAdapter
    {
        readonly ToolchainType _Type;

        public ToolchainListAdapter(ToolchainType type)
        {
            _Type = type;
        }

        /// <summary>
        /// The definition of the package's tools (its binary folder, the prefix of its tool names); null for no
        /// package, unless throwIfMissing is set.
        /// </summary>
        public ToolchainDefinition FindToolchain(LoadedToolchain toolchain, bool throwIfMissing)
        {
            if (toolchain?.Toolchain == null)
            {
                if (throwIfMissing)
                    throw new Exception("No toolchain for " + _Type + " projects is installed");
                return null;
            }
            string bin = Path.Combine(toolchain.Directory, toolchain.Toolchain.BinaryDirectory ?? "bin");
            string prefix = toolchain.Toolchain.Prefix ?? "";
            string exe = File.Exists(Path.Combine(bin, prefix + "gcc.exe")) ? ".exe" : "";
            string make = Path.Combine(bin, "make" + exe);
            return new ToolchainDefinition
            {
                Location = toolchain.Directory,
                GCC = Path.Combine(bin, prefix + "gcc" + exe),
                GXX = Path.Combine(bin, prefix + "g++" + exe),
                GDB = Path.Combine(bin, prefix + "gdb" + exe),
                Make = File.Exists(make) ? make : "make",
                SourceDirMapping = GetGDBSourceDirMappings(toolchain),
                BSPToolchainObject = toolchain,
            };
        }

        /// <summary>
        /// How the toolchain's GDB sees source paths: as they are, since it runs on the machine with the sources.
        /// </summary>
        public static SourceDirMapping GetGDBSourceDirMappings(LoadedToolchain toolchain)
        {
            return new SourceDirMapping { PathStyle = GDBPathStyle.AsIs };
        }
    }
}
