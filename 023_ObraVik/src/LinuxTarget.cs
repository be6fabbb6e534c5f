using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ObraVikExtensibility;
using VisualTTY;
using ZalmeZa.Commands;

namespace ObraVik
{
    /// <summary>
    /// An SSH connection to a Linux machine (libssh2, through the session f61) and the commands run on it. Connections
    /// are shared: PortSupplierSettings.AcquireConnection hands out the open one for the same user and host, Dispose gives
    /// it back, and SessionCleanup closes those that nobody has used for a while.
    /// </summary>
    public class LinuxTarget : IDisposable
    {
        /// <summary>The purpose that saved SSH passwords are encrypted for</summary>
        public const string PasswordPurpose = "com.dravidor.smartty.passwords";

        static readonly List<LinuxTarget> OpenConnections = new List<LinuxTarget>();
        static readonly object InitLock = new object();
        static bool _LibraryInitialized;

        readonly SSHConnectionSettings _Settings;
        readonly Socket _Socket;
        readonly IntPtr _SessionHandle;
        internal readonly f61 Session;
        int _Users;
        DateTime _IdleSince;

        /// <summary>
        /// Connects to the host of the settings (port 22 unless the host name gives one, as in "host:2222") and logs in
        /// with the saved password or key file. Throws when the host cannot be reached or refuses the login.
        /// </summary>
        LinuxTarget(SSHConnectionSettings settings)
        {
            _Settings = settings;
            string host = SSHConnectionSettings.StripPortNumber(settings.HostName);
            _Socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            try
            {
                _Socket.Connect(host, host.Length < settings.HostName.Length ? int.Parse(settings.HostName.Substring(host.Length + 1)) : 22);
                lock (InitLock)
                {
                    if (!_LibraryInitialized)
                        x11.libssh2_init(0);
                    _LibraryInitialized = true;
                }
                _SessionHandle = x11.libssh2_session_init_ex(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                Check(x11.libssh2_session_handshake(_SessionHandle, _Socket.Handle));
                Authenticate();
            }
            catch (Exception ex)
            {
                Close();
                throw new Exception(string.Format("Cannot connect to {0}: {1}", settings, ex.Message), ex);
            }
            Session = new f61(_SessionHandle);
        }

        void Authenticate()
        {
            byte[] user = Encoding.UTF8.GetBytes(_Settings.UserName ?? "");
            string password = PasswordEncryption.Decrypt(_Settings.EncryptedSavedPassword, PasswordPurpose);
            switch (_Settings.AuthenticationType)
            {
                case AuthType.Password:
                    if (password == null)
                        throw new Exception("no password is saved for this connection");
                    byte[] secret = Encoding.UTF8.GetBytes(password);
                    Check(x11.libssh2_userauth_password_ex(_SessionHandle, user, (uint)user.Length, secret, (uint)secret.Length, IntPtr.Zero));
                    break;
                case AuthType.Keyfile:
                    Check(x11.libssh2_userauth_publickey_fromfile_ex(_SessionHandle, user, (uint)user.Length, null, CString(_Settings.ExplicitKeyFile), password == null ? null : CString(password)));
                    break;
                default:
                    throw new NotSupportedException(_Settings.AuthenticationType + " authentication is not supported");
            }
        }

        internal static byte[] CString(string text)
        {
            return Encoding.UTF8.GetBytes(text + "\0");
        }

        /// <summary>
        /// Throws libssh2's last error when a call failed (returned a negative code).
        /// </summary>
        internal int Check(int result)
        {
            if (result < 0)
            {
                x11.libssh2_session_last_error(_SessionHandle, out IntPtr message, out int length, 0);
                throw new Exception(message == IntPtr.Zero ? "libssh2 error " + result : Marshal.PtrToStringAnsi(message, length));
            }
            return result;
        }

        internal IntPtr SessionHandle => _SessionHandle;

        /// <summary>
        /// The open connection for the settings' user and host, else a new one.
        /// </summary>
        internal static LinuxTarget Acquire(SSHConnectionSettings settings)
        {
            lock (OpenConnections)
            {
                var open = OpenConnections.FirstOrDefault(c => c._Settings.UserName == settings.UserName && SSHConnectionSettings.HostNamesEqual(c._Settings.HostName, settings.HostName));
                if (open != null)
                {
                    open._Users++;
                    return open;
                }
            }
            var target = new LinuxTarget(settings) { _Users = 1 };
            lock (OpenConnections)
                OpenConnections.Add(target);
            return target;
        }

        /// <summary>
        /// Gives the connection back; it stays open for the next user until SessionCleanup closes it.
        /// </summary>
        public void Dispose()
        {
            lock (OpenConnections)
                if (--_Users == 0)
                    _IdleSince = DateTime.Now;
        }

        /// <summary>
        /// Closes the connections that nobody has used for the given time.
        /// </summary>
        internal static void CloseIdleConnections(TimeSpan idleTime)
        {
            List<LinuxTarget> idle;
            lock (OpenConnections)
            {
                idle = OpenConnections.Where(c => c._Users == 0 && DateTime.Now - c._IdleSince >= idleTime).ToList();
                OpenConnections.RemoveAll(idle.Contains);
            }
            foreach (var connection in idle)
                connection.Close();
        }

        void Close()
        {
            if (_SessionHandle != IntPtr.Zero)
            {
                x11.libssh2_session_disconnect_ex(_SessionHandle, 11, CString("Closed by ObraVik"), CString(""));
                x11.libssh2_session_free(_SessionHandle);
            }
            _Socket.Close();
        }

        /// <summary>
        /// The shell command line that runs the command with its arguments in the directory (relative to the home
        /// directory), with the environment's setup files and variables, and under sudo when the flags ask for it.
        /// </summary>
        static string MakeCommandLine(string command, string args, string dir, ModifiedEnvirionment env, CommandFlags flags)
        {
            var line = new StringBuilder();
            if (!string.IsNullOrEmpty(dir))
                line.AppendFormat("cd {0} && ", Quote(dir));
            foreach (var file in env?.EnvironmentSetupFiles ?? new List<string>())
                line.AppendFormat(". {0}; ", Quote(file));
            foreach (var record in env?.Records ?? new List<ModifiedEnvirionment.Record>())
                line.AppendFormat("export {0}={1}; ", record.VariableName, Quote(record.Value));
            if ((flags & CommandFlags.UseSUDO) != 0)
                line.Append("sudo ");
            line.Append(command);
            if (!string.IsNullOrEmpty(args))
                line.Append(' ').Append(args);
            return line.ToString();
        }

        /// <summary>
        /// A double-quoted shell word: variables in it are still expanded.
        /// </summary>
        static string Quote(string text)
        {
            return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("`", "\\`") + "\"";
        }

        /// <summary>
        /// Starts the command and gives it back running.
        /// </summary>
        public RemoteCommand LaunchCommand(string command, string args, string dir, ModifiedEnvirionment env, CommandFlags flags)
        {
            return new RemoteCommand(this, MakeCommandLine(command, args, dir, env, flags), null, null);
        }

        RemoteCommand Run(string commandLine, string input, BasicLineHandler output, int timeout, out int exitCode)
        {
            var command = new RemoteCommand(this, commandLine, input, output);
            if (!command.WaitForExit(timeout))
            {
                command.Dispose();
                throw new TimeoutException(string.Format("'{0}' did not finish within {1} ms on {2}", commandLine, timeout, _Settings));
            }
            exitCode = command.GetExitCode();
            command.Dispose();
            return command;
        }

        /// <summary>
        /// Runs the command and waits for it; true when it exited with code 0.
        /// </summary>
        public bool RunCommand(string command, string args, string dir, ModifiedEnvirionment env, BasicLineHandler output, int timeout, CommandFlags flags)
        {
            Run(MakeCommandLine(command, args, dir, env, flags), null, output, timeout, out int exitCode);
            return exitCode == 0;
        }

        /// <summary>
        /// Runs the command and gives its output lines; with failOnBadExitCode, an exit code other than 0 throws with
        /// the output.
        /// </summary>
        public string[] RunAndGetOutput(out int exitCode, string command, string args, string dir, ModifiedEnvirionment env, int timeout, bool failOnBadExitCode, BasicLineHandler output)
        {
            var finished = Run(MakeCommandLine(command, args, dir, env, CommandFlags.None), null, output, timeout, out exitCode);
            if (failOnBadExitCode && exitCode != 0)
                throw new Exception(string.Format("{0} exited with code {1}: {2}", command, exitCode, finished.Output));
            return finished.Lines;
        }

        /// <summary>
        /// The output lines of a command that must succeed; with nullOnFailure, null instead of an exception when it
        /// fails or does not finish in time.
        /// </summary>
        public List<string> GetCommandOutput(string command, string args, string dir, ModifiedEnvirionment env, int timeout, bool nullOnFailure)
        {
            try
            {
                return RunAndGetOutput(out _, command, args, dir, env, timeout, true, null).ToList();
            }
            catch (Exception) when (nullOnFailure)
            {
                return null;
            }
        }

        /// <summary>
        /// The contents of a file on the machine.
        /// </summary>
        public string ReadFile(string path)
        {
            var finished = Run("cat " + Quote(path), null, null, -1, out int exitCode);
            if (exitCode != 0)
                throw new Exception(string.Format("Cannot read {0} on {1}: {2}", path, _Settings, finished.Output));
            return finished.Output;
        }

        /// <summary>
        /// Writes a file on the machine, creating its directory.
        /// </summary>
        public void WriteFile(string directory, string fileName, string contents)
        {
            var finished = Run(string.Format("mkdir -p {0} && cat > {0}/{1}", Quote(directory), Quote(fileName)), contents, null, -1, out int exitCode);
            if (exitCode != 0)
                throw new Exception(string.Format("Cannot write {0}/{1} on {2}: {3}", directory, fileName, _Settings, finished.Output));
        }
    }

    /// <summary>
    /// A command running on a Linux machine in a channel of its SSH connection: its input, its output (errors merged
    /// in) and its exit code. Disposing it before it exits closes its channel.
    /// </summary>
    public class RemoteCommand : IDisposable
    {
        readonly LinuxTarget _Target;
        readonly AsyncSshChannelStream _Stream;
        readonly IntPtr _Channel;
        readonly BasicLineHandler _LineHandler;
        readonly Decoder _Decoder = Encoding.UTF8.GetDecoder();
        readonly StringBuilder _Output = new StringBuilder();
        readonly ManualResetEvent _Exited = new ManualResetEvent(false);
        int _LineStart;
        int _ExitCode;

        internal RemoteCommand(LinuxTarget target, string commandLine, string input, BasicLineHandler lineHandler)
        {
            _Target = target;
            _LineHandler = lineHandler;
            var session = target.Session;
            IntPtr channel = IntPtr.Zero;
            byte[] type = Encoding.ASCII.GetBytes("session");
            target.Check(session.x(() =>
            {
                channel = x11.libssh2_channel_open_ex(target.SessionHandle, type, (uint)type.Length, 2 * 1024 * 1024, 32768, null, 0);
                return channel != IntPtr.Zero ? 0 : x11.libssh2_session_last_errno(target.SessionHandle);
            }));
            _Channel = channel;
            byte[] exec = Encoding.ASCII.GetBytes("exec"), line = Encoding.UTF8.GetBytes(commandLine);
            target.Check(session.x(() => x11.libssh2_channel_handle_extended_data2(channel, 1)));
            target.Check(session.x(() => x11.libssh2_channel_process_startup(channel, exec, (uint)exec.Length, line, (uint)line.Length)));
            if (input != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(input);
                session.f3(channel, 0, data, 0, data.Length);
            }
            target.Check(session.x(() => x11.libssh2_channel_send_eof(channel)));
            _Stream = new AsyncSshChannelStream(session, channel, true, long.MaxValue);
            _Stream.DataReceived += OnData;
            _Stream.EndOfFile += OnEndOfFile;
            _Stream.PollingEnabled = true;
        }

        void OnData(y9 sender, byte[] data, int offset, int count, int streamId)
        {
            var chars = new char[_Decoder.GetCharCount(data, offset, count)];
            _Decoder.GetChars(data, offset, count, chars, 0);
            lock (_Output)
            {
                _Output.Append(chars);
                ReportLines(false);
            }
        }

        /// <summary>
        /// Reports the complete lines that came since the last report; at the end, the unfinished last line too.
        /// </summary>
        void ReportLines(bool atEnd)
        {
            string text = _Output.ToString();
            int end;
            while ((end = text.IndexOf('\n', _LineStart)) >= 0)
            {
                _LineHandler?.Invoke(text.Substring(_LineStart, end - _LineStart).TrimEnd('\r'));
                _LineStart = end + 1;
            }
            if (atEnd && _LineStart < text.Length)
                _LineHandler?.Invoke(text.Substring(_LineStart).TrimEnd('\r'));
        }

        /// <summary>
        /// The remote end has sent everything: the channel is closed and its exit code read.
        /// </summary>
        void OnEndOfFile(y9 sender)
        {
            lock (_Output)
                ReportLines(true);
            var session = _Target.Session;
            session.x(() => x11.libssh2_channel_close(_Channel));
            session.x(() => x11.libssh2_channel_wait_closed(_Channel));
            session.x(() => { _ExitCode = x11.libssh2_channel_get_exit_status(_Channel); return 0; });
            _Exited.Set();
        }

        /// <summary>
        /// Everything the command has written so far.
        /// </summary>
        internal string Output
        {
            get { lock (_Output) return _Output.ToString(); }
        }

        internal string[] Lines
        {
            get
            {
                var lines = Output.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
                if (lines.Last() == "")
                    lines.RemoveAt(lines.Count - 1);
                return lines.ToArray();
            }
        }

        /// <summary>
        /// True when the command exited within the timeout (ms; -1 waits for it).
        /// </summary>
        public bool WaitForExit(int timeout)
        {
            return _Exited.WaitOne(timeout);
        }

        public int GetExitCode()
        {
            return _ExitCode;
        }

        public void Dispose()
        {
            _Stream.PollingEnabled = false;
            _Stream.Dispose();
        }
    }

    /// <summary>
    /// Closes the background SSH connections (LinuxTarget) that no session or window has used for longer than the
    /// inactivity timeout of the settings; the add-in runs it from a timer.
    /// </summary>
    public class SessionCleanup
    {
        public void CleanupIdleSessions(int timeoutMinutes)
        {
            LinuxTarget.CloseIdleConnections(TimeSpan.FromMinutes(timeoutMinutes));
        }
    }
}
