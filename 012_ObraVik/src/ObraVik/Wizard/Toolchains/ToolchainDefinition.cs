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
    }
}
