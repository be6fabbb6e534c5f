using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ObraVik;

/// <summary>
/// Runs an Android project's app on the device that adb reaches: installs its package (the newest .apk of the
/// project's bin folder), starts its launcher activity or removes it, as its AndroidManifest.xml names them. Also
/// opens a shell on the device, the SDK manager, and the device's log in the LogCat window.
/// </summary>
public class AndroidAppLauncher
{
    const string AndroidNamespace = "http://schemas.android.com/apk/res/android";

    readonly string _AndroidDirectory;
    AndroidDevice _Device;

    /// <summary>
    /// A project of Visual Studio's Android toolchain: its files are in the VS-Android output subdirectory (from
    /// settings, an ObraVikSettings; the package's when null) of the project directory.
    /// </summary>
    public AndroidAppLauncher(object settings, string projectDirectory)
    {
        var global = settings as ObraVikSettings ?? ObraVikGlobals.Instance.Settings;
        _AndroidDirectory = Path.Combine(projectDirectory, global.Android.Integration.VSAndroidDirectoryName ?? "");
    }

    /// <summary>
    /// An ObraVik project: its files are in the project directory. With connectToDevice, the device is chosen now, so
    /// that a missing one fails before anything else is done.
    /// </summary>
    public AndroidAppLauncher(IProjectEnvironment project, bool connectToDevice)
    {
        _AndroidDirectory = project.ExpandVariables("$(ProjectDir)");
        if (connectToDevice)
            _Device = FindDevice(FindAdb());
    }

    string ManifestPath => Path.Combine(_AndroidDirectory, "AndroidManifest.xml");

    public bool AndroidManifestPathKnown()
    {
        return File.Exists(ManifestPath);
    }

    static string FindAdb()
    {
        return AndroidToolLocator.FindAdbPath() ?? throw new Exception("adb was not found: no Android device can be reached");
    }

    static AndroidDevice FindDevice(string adb)
    {
        return AndroidDevice.ListDevices(adb).FirstOrDefault(d => d.State == "device") ?? throw new Exception("No Android device is connected");
    }

    /// <summary>
    /// Runs an adb command on the device; throws with adb's output when it fails or reports a failure.
    /// </summary>
    string RunOnDevice(string arguments)
    {
        string adb = FindAdb();
        _Device = _Device ?? FindDevice(adb);
        string output = _Device.Run(adb, arguments, out int exitCode);
        if (exitCode != 0 || output.Contains("Failure") || output.Contains("Error"))
            throw new Exception(string.Format("adb {0} failed: {1}", arguments, output.Trim()));
        return output;
    }

    /// <summary>
    /// The package name and the launcher activity (MAIN, LAUNCHER) that the manifest declares.
    /// </summary>
    void ReadManifest(out string package, out string activity)
    {
        var manifest = XDocument.Load(ManifestPath).Root;
        package = (string)manifest.Attribute("package");
        XName name = XName.Get("name", AndroidNamespace);
        activity = manifest.Descendants("activity")
            .Where(a => a.Descendants("action").Any(i => (string)i.Attribute(name) == "android.intent.action.MAIN")
                && a.Descendants("category").Any(i => (string)i.Attribute(name) == "android.intent.category.LAUNCHER"))
            .Select(a => (string)a.Attribute(name)).FirstOrDefault();
        if (activity == null)
            throw new Exception(ManifestPath + " declares no launcher activity");
        if (activity.StartsWith("."))
            activity = package + activity;
    }

    /// <summary>
    /// Installs the app's package (replacing an installed one).
    /// </summary>
    public void Deploy(ProjectSettingsFileInfo settingsFile)
    {
        string bin = Path.Combine(_AndroidDirectory, "bin");
        string apk = Directory.Exists(bin) ? new DirectoryInfo(bin).GetFiles("*.apk").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()?.FullName : null;
        if (apk == null)
            throw new Exception("No .apk file was found in " + bin + ". Build the app first.");
        RunOnDevice(string.Format("install -r \"{0}\"", apk));
    }

    public void RemoveApp()
    {
        ReadManifest(out string package, out _);
        RunOnDevice("uninstall " + package);
    }

    /// <summary>
    /// Starts the launcher activity of the installed app.
    /// </summary>
    public void StartApp(ProjectSettingsFileInfo settingsFile)
    {
        ReadManifest(out string package, out string activity);
        RunOnDevice(string.Format("shell am start -n {0}/{1}", package, activity));
    }

    /// <summary>
    /// The device's log in the LogCat window: the window reads the log of the device adb reaches.
    /// </summary>
    public static void BindLogCat(LogCatControl control)
    {
        control.OnShownViaMenuCommand();
    }

    /// <summary>
    /// A shell on the device, in a console of its own.
    /// </summary>
    public static void OpenShell()
    {
        string adb = FindAdb();
        Process.Start(new ProcessStartInfo(adb, "-s " + FindDevice(adb).Serial + " shell") { UseShellExecute = true });
    }

    /// <summary>
    /// The SDK manager of the Android SDK that the settings name ("SDK Manager.exe", or the SDK tools' android
    /// script).
    /// </summary>
    public static void LaunchSdkManager()
    {
        string sdk = ObraVikGlobals.Instance.Settings.Android.Tools.SDKPath ?? "";
        string manager = new[] { "SDK Manager.exe", Path.Combine("tools", "android.bat"), Path.Combine("tools", "android") }.Select(f => Path.Combine(sdk, f)).FirstOrDefault(File.Exists);
        if (manager == null)
            throw new Exception("The Android SDK manager was not found in the Android SDK directory (" + sdk + "). Please set the SDK path in the ObraVik options.");
        Process.Start(new ProcessStartInfo(manager, manager.EndsWith(".exe") ? "" : "sdk") { UseShellExecute = false });
    }
}
