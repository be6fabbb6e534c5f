/*
 * Streams an Android device's log into the LogCat window. LogCatReader starts "adb logcat" for one
 * device serial and reads its standard output on a background thread. It parses each line with
 * LogCatEntry.Parse, hands parsed entries to an ILogSink, and reports the end of the stream
 * through SourceEnded. LogCatControl is that sink: it moves each callback onto its UI thread,
 * keeps every received entry in a locked list, and shows those that pass an optional process
 * filter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GalleRio.GUI;

/// <summary>
/// A line of the device log, as "adb logcat -v threadtime" prints it:
/// "MM-DD HH:MM:SS.mmm  PID  TID L Tag: message".
/// </summary>
public class LogCatEntry
{
    public string Time;
    public int ProcessID;
    public int ThreadID;
    /// <summary>V, D, I, W, E, F or A</summary>
    public char Level;
    public string Tag;
    public string Message;

    public static LogCatEntry Parse(string line)
    {
        // Splits into at most six fields and drops empty ones, so runs of spaces count as one
        // separator. The sixth part holds the rest of the line, with the tag and the message.
        string[] parts = line.Split(new[] { ' ' }, 6, StringSplitOptions.RemoveEmptyEntries);
        int pid, tid;
        // Returns null for lines that are not entries: fewer than six fields, a level longer than
        // one character, or a PID or TID that is not a number.
        if (parts.Length < 6 || parts[4].Length != 1 || !int.TryParse(parts[2], out pid) || !int.TryParse(parts[3], out tid))
            return null;
        string rest = parts[5];
        // Tag and message are split at the first ": ". Without one, the whole rest becomes the tag
        // and the message is empty. The tag is trimmed of surrounding spaces.
        int colon = rest.IndexOf(": ", StringComparison.Ordinal);
        return new LogCatEntry
        {
            Time = parts[0] + " " + parts[1],
            ProcessID = pid,
            ThreadID = tid,
            Level = parts[4][0],
            Tag = (colon < 0 ? rest : rest.Substring(0, colon)).Trim(),
            Message = colon < 0 ? "" : rest.Substring(colon + 2),
        };
    }
}

/// <summary>
/// What receives the lines of a LogCatReader (the LogCat window).
/// </summary>
public interface ILogSink
{
    void AttachSource(LogCatReader source);
    void AddEntries(IList<LogCatEntry> entries);
    /// <summary>The reader stopped (the device went away, or adb could not run)</summary>
    void SourceEnded(LogCatReader source, string reason);
}

/// <summary>
/// Reads the log of a device with "adb logcat" on a background thread and hands its lines to a sink.
/// </summary>
public class LogCatReader
{
    /// <summary>
    /// May be null; Attach then reports the end at once and starts no process.
    /// </summary>
    readonly string _AdbPath;
    readonly ManualResetEvent _StopEvent;
    AndroidDevice _Device;
    /// <summary>
    /// Stop sets this to null before killing, so a second Stop finds nothing to kill.
    /// </summary>
    Process _Process;

    /// <summary>stopEvent, when given, stops the reader when it is set</summary>
    public LogCatReader(string adbPath, ManualResetEvent stopEvent)
    {
        _AdbPath = adbPath;
        _StopEvent = stopEvent;
    }

    public void SelectDevice(AndroidDevice device)
    {
        // Only records the device for GetSerial; Attach sets it again.
        _Device = device;
    }

    public string GetSerial()
    {
        return _Device?.Serial;
    }

    public void Attach(ILogSink sink, AndroidDevice device)
    {
        // Any earlier adb process is killed before a new one starts.
        Stop();
        _Device = device;
        // The sink learns its source before any entry or end arrives, and
        // LogCatControl.SourceEnded compares against that source.
        sink.AttachSource(this);
        if (_AdbPath == null)
        {
            sink.SourceEnded(this, "adb was not found: no Android device can be reached");
            return;
        }

        // The threadtime format is the layout LogCatEntry.Parse expects.
        var info = new ProcessStartInfo(_AdbPath, "-s " + device.Serial + " logcat -v threadtime")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };
        var process = _Process = Process.Start(info);
        // Setting the stop event calls Stop once. The wait has no timeout (-1) and is unregistered
        // after that single call.
        if (_StopEvent != null)
            ThreadPool.RegisterWaitForSingleObject(_StopEvent, (s, timedOut) => Stop(), null, -1, true);

        // Captures process and device locally, so a later Attach that replaces _Process and
        // _Device does not change what this thread reads or reports.
        new Thread(() =>
        {
            string line;
            // ReadLine returns null when adb exits or is killed, which ends the loop. Each parsed
            // line goes to the sink as a one-entry batch.
            while ((line = process.StandardOutput.ReadLine()) != null)
            {
                var entry = LogCatEntry.Parse(line);
                if (entry != null)
                    sink.AddEntries(new[] { entry });
            }
            // Waits for the exit so that ExitCode can be read for the message.
            process.WaitForExit();
            sink.SourceEnded(this, string.Format("adb logcat for {0} ended (exit code {1})", device.Serial, process.ExitCode));
        }) { IsBackground = true, Name = "LogCat reader" }.Start();
    }

    public void Stop()
    {
        var process = _Process;
        _Process = null;
        try
        {
            // Kill on a process that has already exited can throw InvalidOperationException, which
            // is ignored.
            if (process != null && !process.HasExited)
                process.Kill();
        }
        catch (InvalidOperationException)
        {
        }
    }
}

/// <summary>
/// The LogCat window: the log of the Android device a session runs on, optionally only the lines of the
/// debugged process.
/// </summary>
public class LogCatControl : IRefreshable, ILogSink
{
    /// <summary>
    /// Holds every received entry, shown or not, so a filter change can rebuild the view. Each
    /// access takes its lock.
    /// </summary>
    readonly List<LogCatEntry> _Entries = new List<LogCatEntry>();
    internal readonly ListView List = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, Name = "List" };
    internal readonly Label Status = new Label { Dock = DockStyle.Top, Name = "Status", Text = "No Android device is attached" };
    LogCatReader _Source;
    /// <summary>
    /// Null shows every process.
    /// </summary>
    int? _ProcessFilter;

    public LogCatControl()
    {
        q(ToolWindowIcon.Logcat);
        Text = "LogCat";
        foreach (var column in new[] { "Time", "PID", "TID", "Level", "Tag", "Message" })
            List.Columns.Add(column, column == "Message" ? 400 : 80);
        var clear = new Button { Text = "Clear", Dock = DockStyle.Right, Name = "Clear" };
        // Empties both the stored entries and the view, so a later filter change does not bring
        // old lines back.
        clear.Click += (s, e) => { lock (_Entries) _Entries.Clear(); List.Items.Clear(); };
        var top = new Panel { Dock = DockStyle.Top, Height = 24 };
        Status.Dock = DockStyle.Fill;
        top.Controls.Add(Status);
        top.Controls.Add(clear);
        Controls.Add(List);
        Controls.Add(top);
    }

    public LogCatReader GetLogSource()
    {
        return _Source;
    }

    /// <summary>Shows only the lines of one process; null shows all</summary>
    public void SetProcessFilter(int? processID)
    {
        _ProcessFilter = processID;
        // Rebuilds the view from all stored entries between BeginUpdate and EndUpdate, so the list
        // repaints once.
        List.BeginUpdate();
        List.Items.Clear();
        lock (_Entries)
            foreach (var entry in _Entries)
                Show(entry);
        List.EndUpdate();
    }

    /// <summary>Opened from the menu without a session: reads the log of the first device adb lists</summary>
    public override void OnShownViaMenuCommand()
    {
        // Does nothing when a source is already attached.
        if (_Source != null)
            return;
        string adb = AndroidToolLocator.FindAdbPath();
        // Only devices whose state is "device" qualify, and the first one is used.
        var device = adb == null ? null : AndroidDevice.ListDevices(adb).FirstOrDefault(d => d.State == "device");
        if (device == null)
        {
            Status.Text = adb == null ? "adb was not found: no Android device can be reached" : "No Android device is connected";
            return;
        }
        // This reader has no stop event, so it is stopped through OnToolWindowClosed or another
        // Attach.
        var reader = new LogCatReader(adb, null);
        reader.SelectDevice(device);
        // Attach calls AttachSource, which sets _Source and the status text.
        reader.Attach(this, device);
    }

    public override void OnToolWindowClosed()
    {
        // After the kill, the reader thread's SourceEnded no longer matches _Source, so the status
        // text is left unchanged.
        _Source?.Stop();
        _Source = null;
    }

    void Show(LogCatEntry entry)
    {
        // Uses a lifted comparison: with a filter of 1234, an entry with PID 1250 is hidden.
        if (_ProcessFilter != null && entry.ProcessID != _ProcessFilter)
            return;
        List.Items.Add(new ListViewItem(new[] { entry.Time, entry.ProcessID.ToString(), entry.ThreadID.ToString(), entry.Level.ToString(), entry.Tag, entry.Message }));
    }

    void OnUIThread(Action action)
    {
        // Reader callbacks are posted to the UI thread once the handle exists. Before that, the
        // action runs on the calling thread.
        if (IsHandleCreated && InvokeRequired)
            BeginInvoke(action);
        else
            action();
    }

    public void AttachSource(LogCatReader source)
    {
        OnUIThread(() =>
        {
            _Source = source;
            Status.Text = "Device: " + source.GetSerial();
        });
    }

    public void AddEntries(IList<LogCatEntry> entries)
    {
        OnUIThread(() =>
        {
            // Entries are stored even when filtered out, so a later SetProcessFilter can show
            // them.
            lock (_Entries)
                _Entries.AddRange(entries);
            foreach (var entry in entries)
                Show(entry);
        });
    }

    public void SourceEnded(LogCatReader source, string reason)
    {
        OnUIThread(() =>
        {
            // Only the current source may set the end status, so a stopped or replaced reader
            // leaves it alone.
            if (_Source == source)
                Status.Text = reason;
        });
    }
}
