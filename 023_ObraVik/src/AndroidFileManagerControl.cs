using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GalleRio.GUI;

/// <summary>
/// The Android file manager window: browses a device's file system through adb ("shell ls -la"), downloads
/// (pull), uploads (push) and deletes files.
/// </summary>
public class AndroidFileManagerControl : IRefreshable
{
    internal readonly ComboBox Devices = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, Name = "Devices" };
    internal readonly TextBox PathBox = new TextBox { Dock = DockStyle.Top, Name = "PathBox", Text = "/" };
    internal readonly ListView Files = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, Name = "Files" };
    internal readonly Label Status = new Label { Dock = DockStyle.Bottom, Name = "Status" };
    string _AdbPath;

    public AndroidFileManagerControl()
    {
        q(ToolWindowIcon.FileManager);
        Text = "Android File Manager";
        foreach (var column in new[] { "Name", "Size", "Modified", "Permissions" })
            Files.Columns.Add(column, column == "Name" ? 200 : 100);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        AddButton(buttons, "Up", () => Navigate(ParentOf(PathBox.Text)));
        AddButton(buttons, "Refresh", Refresh);
        AddButton(buttons, "Download...", Download);
        AddButton(buttons, "Upload...", Upload);
        AddButton(buttons, "Delete", Delete);

        Controls.Add(Files);
        Controls.Add(PathBox);
        Controls.Add(buttons);
        Controls.Add(Devices);
        Controls.Add(Status);

        Devices.SelectedIndexChanged += (s, e) => Navigate(PathBox.Text);
        PathBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) Navigate(PathBox.Text); };
        Files.ItemActivate += (s, e) =>
        {
            var item = Files.SelectedItems.Cast<ListViewItem>().FirstOrDefault();
            if (item != null && item.SubItems[3].Text.StartsWith("d"))
                Navigate(Combine(PathBox.Text, item.Text));
        };
    }

    static void AddButton(Control parent, string text, Action action)
    {
        var button = new Button { Text = text, AutoSize = true, Name = text.TrimEnd('.') };
        button.Click += (s, e) => action();
        parent.Controls.Add(button);
    }

    AndroidDevice Device => Devices.SelectedItem as AndroidDevice;

    static string Combine(string dir, string name) => dir.TrimEnd('/') + "/" + name;

    static string ParentOf(string path)
    {
        int slash = path.TrimEnd('/').LastIndexOf('/');
        return slash <= 0 ? "/" : path.Substring(0, slash);
    }

    /// <summary>Starts the adb server (adb starts it with any command) and lists the devices; reports when there are none</summary>
    public void EnsureAdbServerIsRunning()
    {
        _AdbPath = AndroidToolLocator.FindAdbPath();
        Devices.Items.Clear();
        Files.Items.Clear();
        if (_AdbPath == null)
        {
            Status.Text = "adb was not found: no Android device can be reached";
            return;
        }

        AndroidDevice.RunAdb(_AdbPath, "start-server", out _);
        foreach (var device in AndroidDevice.ListDevices(_AdbPath))
            Devices.Items.Add(device);
        if (Devices.Items.Count == 0)
            Status.Text = "No Android device is connected";
        else
            Devices.SelectedIndex = 0;
    }

    public override void Refresh()
    {
        base.Refresh();
        if (Device != null)
            Navigate(PathBox.Text);
    }

    /// <summary>
    /// Lists a directory. Lines of "ls -la" read "permissions links owner group size date time name"; a link's
    /// name is followed by " -> target".
    /// </summary>
    void Navigate(string path)
    {
        var device = Device;
        if (device == null)
            return;
        string output = device.Run(_AdbPath, "shell ls -la \"" + path.TrimEnd('/') + "/\"", out int exitCode);
        Files.BeginUpdate();
        Files.Items.Clear();
        foreach (var line in output.Split('\n').Select(l => l.TrimEnd('\r')))
        {
            string[] parts = line.Split(new[] { ' ' }, 8, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 8 || parts[0].Length != 10)
                continue;
            string name = parts[7];
            int arrow = name.IndexOf(" -> ", StringComparison.Ordinal);
            if (arrow >= 0)
                name = name.Substring(0, arrow);
            if (name == "." || name == "..")
                continue;
            Files.Items.Add(new ListViewItem(new[] { name, parts[4], parts[5] + " " + parts[6], parts[0] }));
        }
        Files.EndUpdate();
        PathBox.Text = path;
        Status.Text = exitCode == 0 ? string.Format("{0}: {1} entries", device.Serial, Files.Items.Count) : output.Trim();
    }

    string SelectedPath()
    {
        var item = Files.SelectedItems.Cast<ListViewItem>().FirstOrDefault();
        return item == null ? null : Combine(PathBox.Text, item.Text);
    }

    void RunAndRefresh(string arguments)
    {
        string output = Device.Run(_AdbPath, arguments, out int exitCode);
        Navigate(PathBox.Text);
        if (exitCode != 0)
            Status.Text = output.Trim();
    }

    void Download()
    {
        string remote = SelectedPath();
        if (remote == null)
            return;
        using (var dialog = new FolderBrowserDialog { Description = "Download " + remote + " to" })
            if (dialog.ShowDialog() == DialogResult.OK)
                RunAndRefresh(string.Format("pull \"{0}\" \"{1}\"", remote, dialog.SelectedPath));
    }

    void Upload()
    {
        if (Device == null)
            return;
        using (var dialog = new OpenFileDialog())
            if (dialog.ShowDialog() == DialogResult.OK)
                RunAndRefresh(string.Format("push \"{0}\" \"{1}\"", dialog.FileName, Combine(PathBox.Text, Path.GetFileName(dialog.FileName))));
    }

    void Delete()
    {
        string remote = SelectedPath();
        if (remote != null && ErrorReporter.Ask("Delete " + remote + " from the device?"))
            RunAndRefresh("shell rm -r \"" + remote + "\"");
    }
}
