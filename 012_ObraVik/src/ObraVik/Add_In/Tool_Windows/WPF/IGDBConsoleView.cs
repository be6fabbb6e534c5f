using System;

namespace ObraVik.Add_In.Tool_Windows.WPF
{
    /// <summary>
    /// The console part of the GDB session window, to which the session's lines go.
    /// </summary>
    public interface IGDBConsoleView
    {
        void AppendLine(LogType type, LogDirection direction, string rawLine, string parsedLine, bool isInternalCommand, DateTime timestamp);
    }
}
