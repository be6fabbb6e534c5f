using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Media;

namespace ObraVik
{
    /// <summary>
    /// The lines shown by the ObraVik diagnostics window, each with its colour.
    /// </summary>
    public class DiagnosticsLog
    {
        public struct Line
        {
            // Properties, so the window's markup can bind to them.
            public string Text { get; set; }
            public Color Color { get; set; }
        }

        public ObservableCollection<Line> Lines { get; } = new ObservableCollection<Line>();

        public void AddLine(string text)
        {
            AddLine(text, Colors.Black);
        }

        public void AddLine(string text, Color color)
        {
            Lines.Add(new Line { Text = text, Color = color });
        }

        public void ClearContents()
        {
            Lines.Clear();
        }

        /// <summary>
        /// Reports an exception that the caller recovers from, with a line saying what failed.
        /// </summary>
        public static void ReportException(Exception ex, string message)
        {
            Trace.TraceError("{0}: {1}", message, ex);
            try
            {
                Add_In.Tool_Windows.WPF.Logger.Error(Add_In.Tool_Windows.WPF.Logger.Instance, ex, message);
            }
            catch
            {
                // The diagnostics window must not make a report fail.
            }
        }
    }
}
