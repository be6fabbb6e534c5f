using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.IO;
using ObraVik.MSBuild;

namespace Dravidor.Build.Tasks
{
    public class InitializeBuiltProjectContext : Task
    {
        [Required]
        public string ObraVikSettingsFile { get; set; }
        [Required]
        public string TargetPath { get; set; }

        public InitializeBuiltProjectContext()
        {
            // The resolver hook has to be registered before any ObraVik type is loaded, so it
            // runs in the constructor rather than in Execute.
            ObraVikAssemblyLocator.Initialize();
        }

        public override bool Execute()
        {
            // Both paths are made absolute against the current directory, so later tasks see the
            // same locations wherever they run from.
            BuildHelper.BuildTimeProjectInfo = new BuildHelper.ProjectInfo() { SettingsFilePath = Path.GetFullPath(ObraVikSettingsFile), TargetPath = Path.GetFullPath(TargetPath) };
            return true;
        }
    }
}
