/*
 * Drives four WinForms panes (a log viewer, an Android file manager, a profiling reports list and
 * a profiler) through their public members and checks what their lists, trees and status labels
 * show. Each instance of the class owns a fresh temp directory: the constructor creates it, and
 * Dispose restores PATH and deletes it, so the adb script and report files never outlive one test.
 * The Android tests first put a shell script named adb on PATH, so the panes' device, logcat and
 * ls commands get FakeAdb's canned output. ShowIn docks a pane in a shown form and handles pending
 * messages once before the test touches it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using LanlaLix;
using LanlaLix.Logic;
using Xunit;

namespace ObraVik.Tests
{
    // The LogCat, Android file manager, profiler and profiling reports windows, made as their panes make them and
    // run under Xvfb. No Android device is here: the device windows talk to a small adb script that answers as adb does.
    [Collection("WinForms screens")]
    public class SessionWindowsTests : IDisposable
    {
        /// <summary>
        /// The script matches its whole argument string exactly, so a command with added or
        /// reordered arguments falls to the last case, which writes to stderr and exits with 1. The
        /// logcat output has three log lines plus a "beginning of main" marker, and the LogCat test
        /// expects three items, so the marker is not an entry. Both ls outputs include "." entries
        /// that the file manager test expects to be left out.
        /// </summary>
        const string FakeAdb = @"#!/bin/sh
case ""$*"" in
start-server) ;;
devices) printf 'List of devices attached\nemulator-5554\tdevice\n\n' ;;
'-s emulator-5554 logcat -v threadtime')
  printf '01-02 10:00:00.100  1234  1240 I ActivityManager: Start proc 1234:com.example/u0a1\n'
  printf '--------- beginning of main\n'
  printf '01-02 10:00:00.200   999  1000 W Binder  : slow call\n'
  printf '01-02 10:00:00.300  1234  1234 E example : failed: no such file\n' ;;
'-s emulator-5554 shell ls -la /')
  printf 'total 4\ndrwxr-xr-x 20 root root 4096 2024-01-02 10:00 .\ndrwxrwx--x  4 root sdcard_rw 4096 2024-01-02 10:00 sdcard\n-rwxr-x---  1 root root 2048 2024-01-02 10:00 init\n' ;;
'-s emulator-5554 shell ls -la /sdcard/')
  printf 'total 8\ndrwxrwx--x  4 root sdcard_rw 4096 2024-01-02 10:00 .\ndrwxr-xr-x 20 root root 4096 2024-01-02 10:00 ..\ndrwxrwx--x  2 root sdcard_rw 4096 2024-01-02 10:01 Download\n-rw-rw----  1 root sdcard_rw  123 2024-01-02 10:02 notes.txt\nlrwxrwxrwx  1 root root 21 2024-01-02 10:03 link -> /storage/self/primary\n' ;;
*) echo ""adb: unknown command $*"" >&2; exit 1 ;;
esac
";

        /// <summary>
        /// A GUID in the name keeps each instance's directory apart from other runs; it holds the
        /// adb script or the report files.
        /// </summary>
        readonly string _Dir = Path.Combine(Path.GetTempPath(), "ObraVikAndroid-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured before any test changes PATH, so Dispose can put it back and the no-adb test
        /// can build its filtered PATH from it.
        /// </summary>
        readonly string _Path = Environment.GetEnvironmentVariable("PATH");

        public SessionWindowsTests()
        {
            Directory.CreateDirectory(_Dir);
        }

        public void Dispose()
        {
            // PATH is process-wide, and both UseFakeAdb and the no-adb test change it. Without
            // this restore, later tests in the same process would still see the script directory,
            // or would find no adb.
            Environment.SetEnvironmentVariable("PATH", _Path);
            // The recursive delete removes the script and any reports a test wrote.
            Directory.Delete(_Dir, true);
        }

        /// <summary>Puts the adb script first on the PATH, where AndroidToolLocator looks for adb</summary>
        void UseFakeAdb()
        {
            // The name is exactly "adb", with no extension, so a PATH search for adb finds it.
            string adb = Path.Combine(_Dir, "adb");
            File.WriteAllText(adb, FakeAdb);
            // WriteAllText leaves the file non-executable. chmod +x lets it run through its #!
            // line, and WaitForExit makes sure the bit is set before any pane launches it.
            Process.Start("chmod", "+x \"" + adb + "\"").WaitForExit();
            // Prepended, so it wins over any real adb further along PATH.
            Environment.SetEnvironmentVariable("PATH", _Dir + Path.PathSeparator + _Path);
        }

        /// <summary>
        /// Docks the control to fill a new form, shows the form and handles the pending window
        /// messages once before returning. The caller owns and disposes the form.
        /// </summary>
        static Form ShowIn(Control content)
        {
            var form = new Form();
            content.Dock = DockStyle.Fill;
            form.Controls.Add(content);
            form.Show();
            Application.DoEvents();
            return form;
        }

        [Fact]
        public void LogCatReadsTheDeviceLogAndFiltersItByProcess()
        {
            UseFakeAdb();
            using (var logCat = new LogCatControl())
            using (var form = ShowIn(logCat))
            {
                // Starts reading the log the way the menu command does. The test then pumps
                // messages until the status mentions "ended", which follows the script's exit
                // after it prints its lines.
                logCat.OnShownViaMenuCommand();
                FormsTests.PumpUntil(() => logCat.Status.Text.Contains("ended"));
                Assert.Equal("emulator-5554", logCat.GetLogSource().GetSerial());
                // Three items come from four output lines, because the "beginning of main" marker
                // is not listed.
                Assert.Equal(3, logCat.List.Items.Count);
                var first = logCat.List.Items[0];
                // Each threadtime line splits into six subitems: date and time kept together, pid,
                // tid, level, tag and message. The padded tag "Binder  " on the next line is
                // expected back as "Binder".
                Assert.Equal(new[] { "01-02 10:00:00.100", "1234", "1240", "I", "ActivityManager", "Start proc 1234:com.example/u0a1" }, first.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
                Assert.Equal("Binder", logCat.List.Items[1].SubItems[4].Text);

                logCat.SetProcessFilter(1234);
                Assert.Equal(new[] { "I", "E" }, logCat.List.Items.Cast<ListViewItem>().Select(i => i.SubItems[3].Text));
                logCat.SetProcessFilter(null);
                Assert.Equal(3, logCat.List.Items.Count);
                form.Close();
            }
        }

        [Fact]
        public void FileManagerListsTheDeviceDirectories()
        {
            UseFakeAdb();
            using (var files = new AndroidFileManagerControl())
            using (var form = ShowIn(files))
            {
                files.EnsureAdbServerIsRunning();
                Assert.Equal("emulator-5554", files.Devices.Text);
                // Root listing: the "." entry is dropped, leaving sdcard and init in output order.
                Assert.Equal(new[] { "sdcard", "init" }, files.Files.Items.Cast<ListViewItem>().Select(i => i.Text));

                files.PathBox.Text = "/sdcard";
                // Refresh lists the path typed into PathBox again. The script only answers "ls -la
                // /sdcard/", so the pane adds the trailing slash to "/sdcard".
                files.Refresh();
                // "." and ".." are dropped, and the symlink is listed by its name alone, without
                // the "-> target" part.
                Assert.Equal(new[] { "Download", "notes.txt", "link" }, files.Files.Items.Cast<ListViewItem>().Select(i => i.Text));
                // SubItems[1] is the size column, which holds 123 for notes.txt.
                Assert.Equal("123", files.Files.Items[1].SubItems[1].Text);
                // The status counts the three entries shown, not the lines ls printed.
                Assert.Equal("emulator-5554: 3 entries", files.Status.Text);
                form.Close();
            }
        }

        [Fact]
        public void WithoutAdbTheAndroidWindowsSayNoDeviceCanBeReached()
        {
            // The PATH without adb (other tests run programs from it meanwhile).
            Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator.ToString(), _Path.Split(Path.PathSeparator).Where(d => d == "" || !File.Exists(Path.Combine(d, "adb")))));
            // Neither control is put in a form here: the status text and the empty device list
            // come straight from the failed adb lookup.
            using (var logCat = new LogCatControl())
            using (var files = new AndroidFileManagerControl())
            {
                logCat.OnShownViaMenuCommand();
                Assert.Equal("adb was not found: no Android device can be reached", logCat.Status.Text);
                // With adb found, the same call gives a source whose serial is emulator-5554; with
                // no adb it gives null.
                Assert.Null(logCat.GetLogSource());
                files.EnsureAdbServerIsRunning();
                Assert.Equal("adb was not found: no Android device can be reached", files.Status.Text);
                Assert.Empty(files.Devices.Items);
            }
        }

        [Fact]
        public void ProfilingReportsListTheReportsOfTheFolderWithTheirProjects()
        {
            var session = new ProfilerSession();
            // A single sample with a one-frame stack is enough for SaveReport to write a readable
            // report.
            session.AddSample(new[] { new AddressInfo { FunctionName = "main", FunctionAddr = 0x100 } }, CallTreeNodeType.Function, 0);
            string first = Path.Combine(_Dir, "first.sprofreport"), second = Path.Combine(_Dir, "second.sprofreport");
            // "Firmware" is the project name stored in the report and shown in the second column.
            session.SaveReport(first, "Firmware");
            // The list is ordered newest first. Backdating puts first (−1 minute) ahead of broken
            // (−2 minutes), and second, saved later at the current time, goes on top after
            // Refresh.
            File.SetLastWriteTime(first, DateTime.Now.AddMinutes(-1));
            // A file with the report extension but no readable header is still listed, with the
            // read error in its project column.
            File.WriteAllText(Path.Combine(_Dir, "broken.sprofreport"), "not a report");
            File.SetLastWriteTime(Path.Combine(_Dir, "broken.sprofreport"), DateTime.Now.AddMinutes(-2));

            using (var reports = new ProfilingReportsControl())
            using (var form = ShowIn(reports))
            {
                // Loading one report lists every .sprofreport in its folder and selects the loaded
                // one. The .vcxproj path given here does not exist.
                reports.LoadReport(first, Path.Combine(_Dir, "Firmware.vcxproj"));
                Assert.Equal(new[] { "first", "broken" }, reports.Reports.Items.Cast<ListViewItem>().Select(i => i.Text));
                Assert.Equal("Firmware", reports.Reports.Items[0].SubItems[1].Text);
                Assert.Equal("Cannot read profiler report header", reports.Reports.Items[1].SubItems[1].Text);
                Assert.True(reports.Reports.Items[0].Selected);

                session.SaveReport(second, "Bootloader");
                // Refresh rescans the folder and picks up second.
                reports.Refresh();
                Assert.Equal(new[] { "second", "first", "broken" }, reports.Reports.Items.Cast<ListViewItem>().Select(i => i.Text));
                Assert.Equal("Bootloader", reports.Reports.Items[0].SubItems[1].Text);
                form.Close();
            }
        }
    
        [Fact]
        public void ProfilerShowsTheSessionsCallTreesAsCollectedSoFar()
        {
            var session = new ProfilerSession();
            var main = new AddressInfo { FunctionName = "main", FunctionAddr = 0x100, SourceFile = "main.c", LineNumber = 5 };
            var work = new AddressInfo { FunctionName = "work", FunctionAddr = 0x200, SourceFile = "main.c", LineNumber = 20 };
            // Each stack is listed outermost frame first: main → work gives main one total sample
            // and work one own sample. The next sample, main alone, brings main to 2 total, 1 own.
            session.AddSample(new[] { main, work }, CallTreeNodeType.Function, 0);
            session.AddSample(new[] { main }, CallTreeNodeType.Function, 0);

            using (var profiler = new ProfilerControl())
            using (var form = ShowIn(profiler))
            {
                profiler.AttachProfiler(session, "Firmware");
                Assert.Equal("Firmware: 2 samples", profiler.Status.Text);
                var top = profiler.View.FunctionTree.Nodes.Cast<TreeNode>().Single();
                // Percentages are of all samples: main 2/2 = 100.0%, work 1/2 = 50.0%.
                Assert.Equal("main - 2 samples (100.0%), 1 own", top.Text);
                top.Expand();
                Assert.Equal("work - 1 samples (50.0%), 1 own", top.Nodes.Cast<TreeNode>().Single().Text);
                // The line tree groups by source file and line from each frame's AddressInfo, so
                // main.c:5 carries main's counts.
                Assert.Equal("main.c:5 (main) - 2 samples (100.0%), 1 own", profiler.View.LineTree.Nodes[0].Text);

                // A sample of type InterruptHandler starts a separate root tagged "[interrupt]".
                // The total becomes 3, so main shows 2/3 = 66.7% and work 1/3 = 33.3% once Refresh
                // rereads the session.
                session.AddSample(new[] { work }, CallTreeNodeType.InterruptHandler, 0);
                profiler.Refresh();
                Assert.Equal(new[] { "main - 2 samples (66.7%), 1 own", "work [interrupt] - 1 samples (33.3%), 1 own" }, profiler.View.FunctionTree.Nodes.Cast<TreeNode>().Select(n => n.Text));

                // Attaching null clears the trees.
                profiler.AttachProfiler(null, null);
                Assert.Empty(profiler.View.FunctionTree.Nodes);
                form.Close();
            }
        }
    }
}
