/*
 * Stores one SSH connection's settings, which Save writes as XML to FileName; FileName,
 * BypassHostKeyCheck and DisplayName are left out of the XML. Host names are compared with any
 * :port suffix removed.
 */
using System;
using System.Xml.Serialization;
using System.IO;

namespace VisualTTY
{
	public enum AuthType { Agent, Password, Keyfile, CredentialsHelper, GssapiWithMic };
	public enum RSAKeyType { Automatic, RSA, Ed25519 };
	public class KnownHostKey
	{
		public string HostName;
		public string KeyType;
		public string KeyBase64;
	}

    public class SSHConnectionSettings
    {
		public string HostName, UserName;
		public AuthType AuthenticationType;
		public string ExplicitKeyFile;
		public string ProxyAuth;
		public string ProxyServer;
		public int ProxyPort;
		public bool EnableCompression;
		public byte[] EncryptedSavedPassword;
		public int IconIndex;
		public string ConnectionAlias;
		public bool SuppressKeyMismatchWarning;
		public RSAKeyType KeyType;
		[XmlIgnore]
		public string FileName;
		public int KeepaliveInterval;
		public bool EnableOnTheFlyTAR = true;
		[XmlIgnore]
		public bool BypassHostKeyCheck;

		public override string ToString() { return UserName + "@" + HostName; }

		/// <summary>
		/// File.Create overwrites any existing file. The folder security adjustment afterwards is
		/// best effort, and its failures are ignored.
		/// </summary>
		public void Save()
		{
			XmlSerializer ser = new XmlSerializer(typeof(SSHConnectionSettings));
			using (FileStream stm = File.Create(FileName))
				ser.Serialize(stm, this);

			try
			{
				MeldeTia.BSPConstants.TuneDirectorySecurity(Path.GetDirectoryName(FileName));
			}
			catch
			{
			}
		}

		/// <summary>
		/// Cuts at the first colon: build:22 gives build, and null stays null.
		/// </summary>
		public static string StripPortNumber(string hostWithPort)
		{
			if (hostWithPort == null)
				return null;

			int pos = hostWithPort.IndexOf(':');
			if (pos == -1)
				return hostWithPort;
			return hostWithPort.Substring(0, pos);
		}

		/// <summary>
		/// Case-insensitive and ignores ports, so Build:22 equals build.
		/// </summary>
		public static bool HostNamesEqual(string hostWithPort1, string hostWithPort2)
		{ return StringComparer.InvariantCultureIgnoreCase.Compare(StripPortNumber(hostWithPort1), StripPortNumber(hostWithPort2)) == 0; }

		/// <summary>
		/// The alias wins when non-empty; otherwise this matches ToString.
		/// </summary>
		[XmlIgnore]
		public string DisplayName { get { if (!string.IsNullOrEmpty(ConnectionAlias)) return ConnectionAlias; return UserName + "@" + HostName; } }
    }  
}
