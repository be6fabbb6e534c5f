using System;
using System.Windows.Forms;

namespace ObraVik
{
    /// <summary>
    /// Messages of the property pages and wizards. They are shown in a message box when the package is loaded
    /// (Visual Studio hosts the screens) and are otherwise written to the diagnostics log.
    /// </summary>
    public static class SupportClass
    {
        static bool IsHosted => ObraVik.VSPackage.ObraVikPackage.IsHosted;

        public static void ShowErrorMessage(Exception ex)
        {
            if (IsHosted)
                MessageBox.Show(ex.Message, "ObraVik", MessageBoxButtons.OK, MessageBoxIcon.Error);
            else
                DiagnosticsLog.ReportException(ex, "ObraVik");
        }

        /// <summary>
        /// A short notice that needs no answer.
        /// </summary>
        public static void ShowBalloonTipInCenterOfScreen(string text)
        {
            if (IsHosted)
                MessageBox.Show(text, "ObraVik", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                System.Diagnostics.Trace.TraceInformation("ObraVik: {0}", text);
        }
    }
}
