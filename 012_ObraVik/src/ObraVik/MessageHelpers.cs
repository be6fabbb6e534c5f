using System.Diagnostics;
using System.Windows.Forms;

namespace ObraVik
{
    public static class MessageHelpers
    {
        /// <summary>Tells the user something: shown by the shell when the package is loaded, otherwise written to the diagnostics trace</summary>
        public static void ShowMessage(string message)
        {
            if (!VSPackage.ObraVikPackage.IsHosted)
                Trace.TraceInformation(message);
            else
                MessageBox.Show(message, "ObraVik", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
