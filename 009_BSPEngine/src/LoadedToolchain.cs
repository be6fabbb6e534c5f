namespace BSPEngine
{
    /// <summary>
    /// What kind of projects a toolchain, test framework or package serves. GNUARM names the ARM embedded GCC that
    /// embedded projects use.
    /// </summary>
    public enum ToolchainType { Unknown, Embedded, Linux, Android, Windows, GNUARM = Embedded }

    /// <summary>
    /// A toolchain package as its toolchain.xml describes it: the GNU target, the prefix of its tools, where its
    /// binaries and sysroot are.
    /// </summary>
    public class Toolchain
    {
        public string ToolchainID;
        public string GNUTargetID;
        public string GCCVersion;
        public string GDBVersion;
        /// <summary>
        /// The prefix of the tool names, e.g. "arm-none-eabi-".
        /// </summary>
        public string Prefix;
        public string BinaryDirectory = "bin";
        public string RelativeSysrootPath;
        public ToolchainType Type;
    }

    /// <summary>
    /// A toolchain installed on this machine: its description and the folder it is installed in.
    /// </summary>
    public class LoadedToolchain
    {
        public Toolchain Toolchain;
        public string Directory;
    }
}
