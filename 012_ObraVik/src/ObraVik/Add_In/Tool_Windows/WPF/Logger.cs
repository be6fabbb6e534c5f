using System;

namespace ObraVik.Add_In.Tool_Windows.WPF
{
    /// <summary>
    /// One message for the ObraVik diagnostics window; Exception is null for plain messages.
    /// </summary>
    public class LogEntry
    {
        public string Message;
        public Exception Exception;
    }

    public interface IDiagnosticsToolControl
    {
        void AddLogMessage(LogEntry entry);
    }

    /// <summary>
    /// The diagnostics window registers itself as Instance while logging is enabled in it; messages
    /// logged while no window listens are dropped.
    /// </summary>
    public static class Logger
    {
        public static IDiagnosticsToolControl Instance { get; set; }

        public static void Info(this IDiagnosticsToolControl log, string message)
        {
            log?.AddLogMessage(new LogEntry { Message = message });
        }

        public static void Error(this IDiagnosticsToolControl log, Exception ex, string message)
        {
            log?.AddLogMessage(new LogEntry { Message = message, Exception = ex });
        }
    }
}
