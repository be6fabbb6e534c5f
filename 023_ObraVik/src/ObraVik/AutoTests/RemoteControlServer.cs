using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;
using System.Threading;
using BSPEngine;
using ZalmeZa.Commands;
using GalleRio;
using GalleRio.IntelliSense;
using ObraVik.Add_In;
using ObraVik.Backend;
using ObraVik.GUI.WPF;
using ObraVik.VSPackage;
using ObraVikExtensibility;
using VisualTTY;

namespace ObraVik.AutoTests
{
    /// <summary>
    /// Remoting server that lets UI tests drive the IDE. Most members marshal onto the UI context
    /// captured by Initialize, so calls arrive from remoting threads but touch controls on the UI
    /// thread.
    /// </summary>
    public class RemoteControlServer : LeasedMarshalByRefObject, IRemoteControlServer
    {
        public const string ChannelName = "VelmeNexTest_RemoteControlPipe";

        private static ObraVikPackageCommon _Package;
        private static SynchronizationContext _Context;

        private delegate _Result NoArgFunction<_Result>();

        /// <summary>
        /// Runs func synchronously on the UI context and returns its result. Send rethrows
        /// exceptions from func to the remoting caller.
        /// </summary>
        private static _Result DoInvoke<_Result>(NoArgFunction<_Result> func)
        {
            _Result result = default(_Result);
            _Context.Send(state => result = func(), null);
            return result;
        }

        public void RequestSignalsDialog()
        {
            // Post does not wait, so the caller returns before the dialog opens. This matters
            // because a modal dialog would otherwise block the test's call.
            _Context.Post(state => _Package.ShowToolWindow<GDBSessionToolWindow>().Control.h.configureSignals_Click(null, null), null);
        }

        public string[] GetGDBSessionLog()
        {
            return DoInvoke<string[]>(() => new List<string>(ComEnumerationHelper.ConvertAll<GDBConsoleTextBox.GDBLine, string>(
                _Package.ShowToolWindow<GDBSessionToolWindow>().Control.h.ExportContents(),
                line => line.RawLine)).ToArray());
        }

        public string GetProgramConsoleContents()
        {
            return DoInvoke<string>(() => _Package.ShowToolWindow<ProgramConsoleToolWindow>().Control.GetText());
        }

        public string[] LookupMemoryExplorerNode(string path)
        {
            return DoInvoke<string[]>(() => _Package.ShowToolWindow<MemoryExplorerToolWindow>().Control.LookupNode(path));
        }

        public string GetMemoryExplorerStatistics(string memName)
        {
            string result = null;
            _Context.Send(state =>
            {
                MemoryExplorerControl control = _Package.ShowToolWindow<MemoryExplorerToolWindow>().Control;
                ((IRefreshable)control).OnShownViaMenuCommand();
                result = control.GetMemoryStatistics(memName);
            }, null);
            return result;
        }

        /// <summary>
        /// Must be called on the UI thread, because the current SynchronizationContext becomes the
        /// one used by every later call. The IPC pipe only accepts the current Windows user.
        /// </summary>
        internal static void Initialize(ObraVikPackageCommon package)
        {
            _Package = package;
            _Context = SynchronizationContext.Current;
            IDictionary channelProperties = new Hashtable();
            channelProperties["portName"] = ChannelName;
            using (WindowsIdentity currentUser = WindowsIdentity.GetCurrent())
                channelProperties["authorizedGroup"] = currentUser.Name;
            ChannelServices.RegisterChannel(new IpcChannel(channelProperties, null, null), false);
            // The server instance is set before the well-known type is registered, so the first
            // client request finds it already in place.
            RemoteControlServerHelper.ActiveServer = new RemoteControlServer();
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemoteControlServerHelper), "RemoteControlServer", WellKnownObjectMode.Singleton);
        }

        public IPeripheralRegisterController GetPeripheralRegisterWindow()
        {
            return DoInvoke<PeripheralRegisterController>(() => new PeripheralRegisterController(_Package.ShowToolWindow<EmbeddedRegistersToolWindow>().Control));
        }

        public void InstallLatestPackageVersions()
        {
            // The int result is a dummy; DoInvoke is used only to run this on the UI thread and
            // wait for it.
            DoInvoke<int>(() =>
            {
                DownloadablePackageCatalog.PackageSummary[] updates = null;
                ProgressDialog.j(() =>
                {
                    PackageListDataObject packageList = new PackageListDataObject(null, default(ToolchainType));
                    packageList.FixedPackageFilter = FixedPackageFilter.Installed;
                    updates = packageList.AvailableUpdates;
                }, "Checking for updates", "ObraVik is checking for package updates...", true, null);
                PackageDownloader.n(updates, PackageHost.SettingsManager.l3().Common.Other.DownloadThreads);
                return 0;
            });
        }

        /// <summary>
        /// Does nothing if a connection for this host and user already exists, so calling it twice
        /// is harmless. Unlike most members here, it runs on the remoting thread.
        /// </summary>
        public void EnsureSSHConnectionExists(string hostName, string userName, string password)
        {
            if (PackageHost.SettingsManager.GetPortSupplierSettings().GetHostList().FindHost(hostName, userName) != null)
                return;

            PackageHost.SettingsManager.GetPortSupplierSettings().GetHostList().AddHost(new SSHConnectionSettings
            {
                UserName = userName,
                HostName = hostName,
                EncryptedSavedPassword = PasswordEncryption.Encrypt(password, "com.dravidor.smartty.passwords"),
                AuthenticationType = AuthType.Password
            });
        }

        public void ReloadBSPList()
        {
            PackageHost.g();
        }

        public void SetXMingLocation(string location)
        {
            DoInvoke<int>(() =>
            {
                PackageHost.SettingsManager.l3().Common.Tools.XMingLocation = location;
                PackageHost.SettingsManager.l3().Save();
                return 0;
            });
        }

        public void SetCMakeLocation(string location)
        {
            DoInvoke<int>(() =>
            {
                PackageHost.SettingsManager.l3().Common.Tools.CMakeLocation = location;
                PackageHost.SettingsManager.l3().Save();
                return 0;
            });
        }

        public ILinuxTargetWrapper ConnectToRemoteMachine(string hostName, string userName)
        {
            return DoInvoke<LinuxTargetWrapper>(() => new LinuxTargetWrapper(PackageHost.SettingsManager.GetPortSupplierSettings().AcquireConnection(new RemoteHostSettings
            {
                Transport = TransportType.SSH,
                HostName = hostName,
                UserName = userName
            })));
        }

        /// <summary>
        /// Stores the port pair in static fields and returns immediately, without marshalling to
        /// the UI thread.
        /// </summary>
        public void EnableGDBServerPortRedirection(int oldPort, int newPort)
        {
            GdbPortRedirection.b = oldPort;
            GdbPortRedirection.e = newPort;
        }

        /// <summary>
        /// More than one session counts as an error, so tests fail loudly instead of picking one.
        /// </summary>
        public bool IsDebugSessionActive()
        {
            int sessionCount = DebugSession.t;
            if (sessionCount == 0)
                return false;
            if (sessionCount == 1)
                return true;
            throw new Exception("Unexpected amount of GDB session wrappers: " + sessionCount);
        }

        /// <summary>
        /// Enumerating the methods of every type forces type loading, so a broken assembly throws
        /// here instead of later in a test.
        /// </summary>
        private static string VerifyAsm(Type typeFromAsm)
        {
            foreach (Type type in typeFromAsm.Assembly.GetTypes())
                type.GetMethods();

            return typeFromAsm.Assembly.Location;
        }

        public string[] VerifyAssemblyIntegrity()
        {
            return new List<string>
            {
                VerifyAsm(typeof(DebugSession)),
                VerifyAsm(typeof(ObraVikPackageCommon)),
                VerifyAsm(typeof(CppEngine2))
            }.ToArray();
        }

        public HeaderDiscoveryState GetHeaderDiscoveryState()
        {
            return CppEngine2.d3.p();
        }

        public void StartHeaderDiscoveryBarTesting()
        {
            CppEngine2.d3.t2();
        }

        public bool AndroidStartupDebuggingEnabled
        {
            set
            {
                DoInvoke<bool>(() => PackageHost.SettingsManager.l3().Android.Debug.DebugAppStartup = value);
            }
        }

        public class PeripheralRegisterController : LeasedMarshalByRefObject, IPeripheralRegisterController
        {
            private EmbeddedRegisterControl _Control;
            private RegisterTable _Table;

            /// <summary>
            /// _Table is captured once. Later calls therefore work on the same table even if the
            /// control rebuilds its state.
            /// </summary>
            public PeripheralRegisterController(EmbeddedRegisterControl embeddedRegisterToolControl)
            {
                _Control = embeddedRegisterToolControl;
                _Table = _Control.Table;
            }

            public long Hwnd
            {
                get
                {
                    return (long)DoInvoke<IntPtr>(() => _Control.Handle);
                }
            }

            public bool IsRowExpanded(int row)
            {
                return DoInvoke<bool>(() => _Control.IsRowExpanded(row));
            }

            public void ScrollRowIntoView(int row)
            {
                DoInvoke<int>(() =>
                {
                    _Table.FirstDisplayedScrollingRowIndex = row;
                    return 0;
                });
            }

            public bool AutoRefreshValues
            {
                set
                {
                    DoInvoke<int>(() =>
                    {
                        _Control.AutoRefreshValues = value;
                        return 0;
                    });
                }
            }

            /// <summary>
            /// The search starts at startingIndex and compares against column 1. It returns null
            /// when nothing matches, and an empty cell there throws.
            /// </summary>
            public IRow FindRowWithText(string path, int startingIndex)
            {
                return DoInvoke<Row>(() =>
                {
                    for (int i = startingIndex; i < _Table.Rows.Count; i++)
                    {
                        if (_Table.Rows[i].Cells[1].Value.ToString() == path)
                            return new Row(_Table, i);
                    }
                    return null;
                });
            }

            /// <summary>
            /// Refers to a row by index only, so the reference points at whatever row occupies that
            /// index when it is used.
            /// </summary>
            public class Row : LeasedMarshalByRefObject, IRow
            {
                private RegisterTable _Control;
                private int _RowIdx;

                public Row(RegisterTable control, int rowIdx)
                {
                    _Control = control;
                    _RowIdx = rowIdx;
                }

                public int Index
                {
                    get { return _RowIdx; }
                }

                public void ScrollIntoView()
                {
                    DoInvoke<int>(() =>
                    {
                        _Control.FirstDisplayedScrollingRowIndex = _RowIdx;
                        return 0;
                    });
                }

                public Rectangle GetCellRectangle(int cellIndex)
                {
                    // The rectangle is converted to screen coordinates so that tests can click it
                    // directly.
                    return DoInvoke<Rectangle>(() => _Control.RectangleToScreen(_Control.GetCellDisplayRectangle(cellIndex, _RowIdx, false)));
                }

                public string GetCellValue(int cellIndex)
                {
                    return DoInvoke<string>(() => _Control.Rows[_RowIdx].Cells[cellIndex].Value.ToString());
                }

                public Color GetCellForeColor(int cellIndex)
                {
                    return DoInvoke<Color>(() => _Control.Rows[_RowIdx].Cells[cellIndex].Style.ForeColor);
                }
            }
        }

        public class LinuxTargetWrapper : LeasedMarshalByRefObject, ILinuxTargetWrapper
        {
            private LinuxTarget _Target;

            public LinuxTargetWrapper(LinuxTarget target)
            {
                _Target = target;
            }

            public bool RunCommand(string cmd, string args, string dir = null, bool sudo = false)
            {
                // A timeout of -1 is passed; sudo maps to the UseSudo flag.
                return _Target.RunCommand(cmd, args, dir, null, null, -1, sudo ? CommandFlags.UseSUDO : CommandFlags.None);
            }

            public string[] RunAndGetOutput(out int exitCode, string cmd, string args, string dir = null, bool failOnBadExitCode = true)
            {
                return _Target.RunAndGetOutput(out exitCode, cmd, args, dir, null, -1, failOnBadExitCode, null);
            }

            public string RetreiveFile(string fileName)
            {
                return _Target.ReadFile(fileName);
            }

            public void UploadFile(string file, string contents)
            {
                _Target.WriteFile(b5.f(file), b5.g(file), contents);
            }

            public IAsyncProcess LaunchProcessAsync(string exe, string dir)
            {
                return new AsyncProcess(_Target.LaunchCommand(exe, "", dir, null, CommandFlags.None));
            }

            public IAsyncProcess LaunchProcessAsyncEx(string exe, string args, string dir, string env)
            {
                return new AsyncProcess(_Target.LaunchCommand(exe, args, dir, ModifiedEnvirionment.FromSingleString(env), CommandFlags.None));
            }

            public class AsyncProcess : LeasedMarshalByRefObject, IAsyncProcess
            {
                private RemoteCommand _Command;

                public AsyncProcess(RemoteCommand cmd)
                {
                    _Command = cmd;
                }

                public void Kill()
                {
                    ((IDisposable)_Command).Dispose();
                }

                public bool WaitForExit(int timeout)
                {
                    return _Command.WaitForExit(timeout);
                }

                public int ExitCode
                {
                    get { return _Command.GetExitCode(); }
                }

                public bool HasExited
                {
                    // Waits with a zero timeout, so it checks the state without blocking.
                    get { return _Command.WaitForExit(0); }
                }
            }
        }
    }
}
