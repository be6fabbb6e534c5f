using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using VisualTTY;
using ZalmeZa.Commands;

namespace ObraVik
{
    /// <summary>
    /// What the port supplier's ports share: the saved SSH connections (the hosts the user can reach, each an
    /// SSHConnectionSettings file in the "Connections" folder of the settings directory) and the open connections to
    /// them.
    /// </summary>
    public class PortSupplierSettings
    {
        /// <summary>
        /// The saved SSH connections.
        /// </summary>
        public class HostList
        {
            readonly string _Directory = Path.Combine(GlobalSettings.DataDirectory, "Connections");

            List<SSHConnectionSettings> Load()
            {
                var result = new List<SSHConnectionSettings>();
                if (!Directory.Exists(_Directory))
                    return result;
                var serializer = new XmlSerializer(typeof(SSHConnectionSettings));
                foreach (var file in Directory.GetFiles(_Directory, "*.xml"))
                {
                    try
                    {
                        using (var stream = File.OpenRead(file))
                        {
                            var connection = (SSHConnectionSettings)serializer.Deserialize(stream);
                            connection.FileName = file;
                            result.Add(connection);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.Logger.LogException(ex, "Failed to load " + file);
                    }
                }
                return result;
            }

            /// <summary>Every saved connection</summary>
            public List<SSHConnectionSettings> GetAllHosts() => Load();

            /// <summary>
            /// The saved connections to the host (its port ignored), whatever their user.
            /// </summary>
            public List<SSHConnectionSettings> GetMatchingHosts(string hostName)
            {
                return Load().Where(c => SSHConnectionSettings.HostNamesEqual(c.HostName, hostName)).ToList();
            }

            /// <summary>
            /// The saved connection of the user to the host; null when there is none.
            /// </summary>
            public SSHConnectionSettings FindHost(string hostName, string userName)
            {
                return GetMatchingHosts(hostName).FirstOrDefault(c => c.UserName == userName);
            }

            /// <summary>
            /// Saves a connection ("user@host.xml").
            /// </summary>
            public void AddHost(SSHConnectionSettings connection)
            {
                Directory.CreateDirectory(_Directory);
                connection.FileName = Path.Combine(_Directory, string.Format("{0}@{1}.xml", connection.UserName, connection.HostName.Replace(':', '_')));
                connection.Save();
            }
        }

        public HostList GetHostList()
        {
            return new HostList();
        }

        /// <summary>
        /// A connection to the host over its saved SSH connection (the one of the user, or the only one of the host when
        /// no user is given), to give back with Dispose.
        /// </summary>
        public LinuxTarget AcquireConnection(RemoteHostSettings host)
        {
            if (host.Transport != TransportType.SSH)
                throw new NotSupportedException("Cannot connect to " + host + ": only SSH connections are supported");
            var hosts = GetHostList();
            var connection = host.UserName == null ? hosts.GetMatchingHosts(host.HostName).SingleOrDefault() : hosts.FindHost(host.HostName, host.UserName);
            if (connection == null)
                throw new Exception(string.Format("No SSH connection to {0} is saved. Add it with Manage Hosts.", host.ShortName));
            return LinuxTarget.Acquire(connection);
        }
    }
}
