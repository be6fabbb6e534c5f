using System.IO;
using ObraVik.Wizard.Toolchains;
using ObraVikProjectHelpers;
using ZalmeZa.Commands;

namespace ObraVik
{
    /// <summary>
    /// Finds the Cygwin toolchain installed in a folder (bin\gcc.exe, bin\gdb.exe). Cygwin's GDB sees Windows
    /// paths as /cygdrive/c/..., and a program under it is interrupted with Ctrl+Break.
    /// </summary>
    public class CygwinToolchainLocator
    {
        public ToolchainDefinition FindToolchain(string root)
        {
            var toolchain = ToolchainDefinition.FromDirectory(root, "", ".exe", GDBPathStyle.CygwinCygdrive);
            if (toolchain != null)
            {
                toolchain.RequireCtrlBreak = true;
                toolchain.Environment = new ModifiedEnvirionment("PATH", Path.Combine(root, "bin") + ";%PATH%");
            }
            return toolchain;
        }
    }

    /// <summary>
    /// Finds the MinGW toolchain installed in a folder (bin\gcc.exe, bin\gdb.exe, bin\make.exe if there is one).
    /// </summary>
    public class MinGWToolchainLocator
    {
        public ToolchainDefinition FindToolchain(string root)
        {
            var toolchain = ToolchainDefinition.FromDirectory(root, "", ".exe", GDBPathStyle.MinGWUnixSlash);
            if (toolchain != null)
                toolchain.Environment = new ModifiedEnvirionment("PATH", Path.Combine(root, "bin") + ";%PATH%");
            return toolchain;
        }
    }
}
