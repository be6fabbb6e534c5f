using System;

namespace ObraVik
{
    public static class ExceptionForwarding
    {
        /// <summary>
        /// Hands an exception that the caller turns into a failure result on to the diagnostics
        /// log.
        /// </summary>
        public static void ForwardException(Exception ex)
        {
            DiagnosticsLog.ReportException(ex, "ObraVik");
        }
    }
}
