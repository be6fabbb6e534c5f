using System.Threading;
using System.Windows.Forms;
using GalleRio.GUI;
using VisualTTY;

/// <summary>
/// The console windows of a session (the program's output, the gdb server's console, ObraVik's own
/// output): a terminal screen that shows what its console source has written and follows what it
/// writes next. Clear empties it and runs the clear action its owner gave.
/// </summary>
public class ProgramConsoleControl : IRefreshable
{
    internal readonly TerminalControl Terminal = new TerminalControl { Dock = DockStyle.Fill };
    ConsoleSource _Source;
    ThreadStart _ClearHandler;

    public ProgramConsoleControl()
    {
        q(ToolWindowIcon.Console);
        Text = "Program Console";
        var clear = new Button { Text = "Clear", Dock = DockStyle.Top, AutoSize = true };
        clear.Click += (s, e) =>
        {
            Terminal.Clear();
            _ClearHandler?.Invoke();
        };
        Controls.Add(Terminal);
        Controls.Add(clear);
    }

    /// <summary>
    /// Shows a console source: what it wrote so far (after the current contents when keepContents is
    /// set) and then what it writes.
    /// </summary>
    public void Attach(ConsoleSource source, ThreadStart clearHandler, bool keepContents)
    {
        _Source?.RemoveDataHandler(OnData);
        _Source = source;
        _ClearHandler = clearHandler;
        if (!keepContents)
            Terminal.Clear();
        if (source == null)
            return;
        Terminal.AppendText(source.GetText(), System.Drawing.Color.Empty);
        source.AddDataHandler(OnData);
    }

    void OnData(ConsoleSource sender, string text)
    {
        if (sender == _Source)
            Terminal.AppendText(text, System.Drawing.Color.Empty);
    }

    public string GetText()
    {
        return Terminal.GetText();
    }
}
