using System;
using System.Diagnostics;

namespace ObraVik
{
    public class DiagnosticsLog
    {
        /// <summary>
        /// Reports an exception that the caller recovers from, with a line saying what failed.
        /// </summary>
        public static void ReportException(Exception ex, string message)
        {
            Trace.TraceError("{0}: {1}", message, ex);
        }
    }
}
