using ZalmeZa.Commands;
using System;

namespace ObraVik.Wizard
{
    /// <summary>
    /// Describes a project template in the wizard. The boolean flags state which project kinds it
    /// suits.
    /// </summary>
    public class ProjectTemplate
    {
        /// <summary>Display name for the project template</summary>
        public string Name;

        /// <summary>Description of the template displayed in the main project wizard screen</summary>
        public string Description;

        /// <summary>Full name of the directory where template subdirectory is stored</summary>
        public string DirectoryName;

        /// <summary>Determines if it is suitable for console and GUI application projects</summary>
        public bool App;

        /// <summary>Determines if it is suitable for dynamic library projects</summary>
        public bool DynamicLib;

        /// <summary>Determines if it is suitable for static library projects</summary>
        public bool StaticLib;

        public string MainPythonScript;

        public ExternalBuildSystemType BuildSystem=ExternalBuildSystemType.Make;

        /// <summary>If non-NULL, contains a definitive type of source code (C or C++)</summary>
        public TemplateLanguage Language;

        public string BuildSystemVariant;
        public CommandLineAction AlternateBuildCommand, AlternateBuildCommandRelease;
        public CommandLineAction AlternateCleanCommand, AlternateCleanCommandRelease;

        public string FileTransferMasks;
        public ObraVik.Linux_Packages.TestableLinuxPackage[] RequiredLinuxPackages;

        public BSPEngine.ToolFlags ExtraFlags;

        /// <summary>Name of the main output file (pattern is matched case-insensitive, so "name.exe" or "name.jar" will match ...\bin\Name.jar)</summary>
        public string PrimaryOutputName;

        /// <summary>True if project is a Unit Test project</summary>
        public bool UnitTest;

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Shallow copy: commands, arrays and flags stay shared with the original, so mutating them
        /// affects both.
        /// </summary>
        public ProjectTemplate Clone()
        {
            return (ProjectTemplate)MemberwiseClone();
        }
        
        internal void ReplaceBuildCommand(ref CommandLineAction action, bool isDebug, bool isWindows)
        {
            // Release builds use the Release override when one exists and otherwise fall back to
            // the common command; a null template leaves the action unchanged.
            CommandLineAction template = AlternateBuildCommand;
            if (!isDebug && AlternateBuildCommandRelease != null)
                template = AlternateBuildCommandRelease;
            if (template != null)
                ReplaceCommandLineAction(ref action, template, isWindows);
        }


        internal void ReplaceCleanCommand(ref CommandLineAction action, bool isDebug, bool isWindows)
        {
            CommandLineAction template = AlternateCleanCommand;
            if (!isDebug && AlternateCleanCommandRelease != null)
                template = AlternateCleanCommandRelease;
            if (template != null)
                ReplaceCommandLineAction(ref action, template, isWindows);
        }

        /// <summary>
        /// Only non-null template fields overwrite the action, so a template can override just the
        /// arguments, for example.
        /// </summary>
        private static void ReplaceCommandLineAction(ref CommandLineAction action, CommandLineAction template, bool isWindows)
        {
            if (template.Command != null)
                action.Command = template.Command;
            if (template.Arguments != null)
                action.Arguments = template.Arguments;
            if (template.WorkingDirectory != null)
                action.WorkingDirectory = template.WorkingDirectory;
            if (template.Environment != null)
                action.Environment = template.Environment;

            // On Windows "echo" is a shell builtin, not an executable, so it is run through
            // cmd.exe. For example, echo with "hi" becomes cmd.exe with "/c echo hi".
            if (isWindows && action.Command == "echo")
            {
                //Making sure that the echo command works under win/32 
                action.Arguments = "/c " + action.Command + " " + action.Arguments;
                action.Command = "cmd.exe";
            }
        }
    }
}
