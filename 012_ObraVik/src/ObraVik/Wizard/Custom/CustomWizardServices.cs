using System;
using System.Linq;
using ObraVik.Wizard.Panes;

namespace ObraVik.Wizard.Custom
{
    /// <summary>
    /// Messages of the custom project wizard and the text of its summary page.
    /// </summary>
    static class Trace
    {
        public static void ShowError(string message)
        {
            SupportClass.ShowErrorMessage(new Exception(message));
        }

        public static string DescribeCompletionPage(WizardForm form)
        {
            return "Press Finish to create the project. Its Debug and Release configurations are built with the build command of the first page and debugged with its GDB.";
        }
    }
}

namespace ObraVik.Wizard
{
    /// <summary>
    /// The wizard the user completed last ("c" and the wizard's name), or cancelled ("").
    /// </summary>
    public static class RenewLastCompletedWizard
    {
        public static string LastCompletedWizard { get; private set; } = "";

        public static void Set(string wizard)
        {
            LastCompletedWizard = wizard ?? "";
        }
    }

    /// <summary>
    /// Files that a wizard adds to a project besides the sources it copies (the board files of embedded projects).
    /// </summary>
    public class EmbeddedManifest
    {
        public string[] AdditionalFiles;
    }
}
