using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using ObraVik.Builder;
using ObraVik.MSBuild;
using VisualTTY;
using ZalmeZa.Commands;

namespace ObraVik
{
    /// <summary>
    /// A machine that runs a project's commands: this one (LocalHost), or another one reached over SSH (SshHost).
    /// </summary>
    public abstract class ProjectHost
    {
        /// <summary>The settings the host was made from; null for this machine</summary>
        public readonly RemoteHostSettings Settings;

        protected ProjectHost(RemoteHostSettings settings)
        {
            Settings = settings;
        }

        /// <summary>
        /// Runs the command ($(variables) expanded), handing output the command line, then each line it prints;
        /// returns its exit code. Setting cancelEvent stops it (OperationCanceledException).
        /// </summary>
        public abstract int RunCommand(CommandLineAction command, Dictionary<string, string> variables, Dictionary<string, string> environment, IBuildCallbacks output, WaitHandle cancelEvent);

        /// <summary>The host that settings name: another machine for valid remote settings, else this one</summary>
        public static ProjectHost Create(RemoteHostSettings settings)
        {
            if (RemoteHostSettings.IsValid(settings))
                return new SshHost(settings);
            return new LocalHost();
        }
    }

    public class LocalHost : ProjectHost
    {
        public LocalHost()
            : base(null)
        {
        }

        public override int RunCommand(CommandLineAction command, Dictionary<string, string> variables, Dictionary<string, string> environment, IBuildCallbacks output, WaitHandle cancelEvent)
        {
            return BuildHelper.RunCommand(command, variables, environment, output, cancelEvent);
        }
    }

    /// <summary>
    /// A machine reached over SSH. Other machines are not part of this tree: nothing here opens an SSH session to
    /// one, so the host has no open channels and its commands are not run on this machine.
    /// </summary>
    public class SshHost : ProjectHost
    {
        readonly List<object> _Channels = new List<object>();

        public SshHost(RemoteHostSettings settings)
            : base(settings)
        {
        }

        /// <summary>The channels of the host's SSH session that are open</summary>
        public IEnumerable GetChannels()
        {
            return _Channels;
        }

        public SSHConnectionSettings GetConnectionInfo()
        {
            return new SSHConnectionSettings { HostName = Settings.HostName, UserName = Settings.UserName };
        }

        public override int RunCommand(CommandLineAction command, Dictionary<string, string> variables, Dictionary<string, string> environment, IBuildCallbacks output, WaitHandle cancelEvent)
        {
            throw new NotSupportedException(string.Format("{0} runs on the remote host {1}, not on this machine", BuildHelper.ExpandVariables(command.Command, variables), Settings.ShortName));
        }
    }

    /// <summary>
    /// A host as a project's context (ProjectSettingsBuilder.GetBuildHost) or a debug session uses it.
    /// </summary>
    public class HostConnection
    {
        public readonly ProjectHost Host;

        public HostConnection(ProjectHost host)
        {
            Host = host;
        }
    }
}
