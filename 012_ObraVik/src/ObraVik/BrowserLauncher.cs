using System.Diagnostics;

namespace ObraVik
{
    /// <summary>
    /// Opens a web page in the user's browser.
    /// </summary>
    public static class BrowserLauncher
    {
        /// <summary>
        /// Only http and https links are opened: Process.Start would run any other path it is given.
        /// </summary>
        public static void OpenURL(string url)
        {
            if (url == null || (!url.StartsWith("http://") && !url.StartsWith("https://")))
                return;
            Process.Start(url);
        }
    }
}
