/*
 * Describes a command-line action and the host it runs on. CommandLineAction holds the command,
 * arguments, working directory and environment, and formats a one-line description naming the
 * host. RemoteHostSettings identifies a host by name, transport and user. It supplies display
 * names, validity checks, and equality that ignores the display suffix.
 */
namespace ZalmeZa.Commands
{
	public class CommandLineAction : CustomActionWithSingleHost
	{
		public override string ToString()
		{
			// Only an explicit true adds the suffix; null and false both give none.
			string suffix = BackgroundMode == true ? " [background]" : "";
			if (Command == null)
				return "Undefined command-line command";
			if (RemoteHost == null)
				return string.Format("Run \"{0} {1}\" in directory \"{2}\" on local computer", Command, Arguments, WorkingDirectory) + suffix;
			else return string.Format("Run \"{0} {1}\" in directory \"{2}\" on {3}", Command, Arguments, WorkingDirectory, RemoteHost.ToString()) + suffix;
		}

		/// <summary>
		/// MemberwiseClone is shallow, so the clone shares the RemoteHost and Environment objects
		/// with this one.
		/// </summary>
		public CommandLineAction Clone()
		{
			return (CommandLineAction)this.MemberwiseClone();
		}

		[System.Xml.Serialization.XmlIgnore]
		public string CommandLine
		{
			// A null or empty Arguments still leaves a trailing space after the command.
			get { return Command + " " + Arguments; }
		}

		public override int IconIndex { get { return 1; } }

		public void AppendArguments(string args)
		{
			// Joins with one space, so appending "-v" to "-a" gives "-a -v". A null or empty value
			// is replaced rather than prefixed with a space.
			if (string.IsNullOrEmpty(Arguments))
				Arguments = args;
			else
				Arguments = Arguments + " " + args;
		}

		public CommandLineAction ReplaceRemoteHost(RemoteHostSettings host)
		{
			// Changes this object and returns it for chaining. Calling it on a Clone leaves the
			// original host unchanged.
			RemoteHost = host;
			return this;
		}

		public string Command;
		public string Arguments;
		public string WorkingDirectory;
		public ModifiedEnvirionment Environment;
		public bool? BackgroundMode = null;
	}

	public class RemoteHostSettings
	{
		public string HostName;
		public TransportType Transport;
		public string UserName;
		/// <summary>
		/// Not serialized, and left out of Equals and GetHashCode.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public string UserVisibleSuffix; //Used for differing multiple targets using the same machine in the MRU history

		public override string ToString()
		{
			switch (Transport)
			{
				case TransportType.SSH:
					return string.Format("{0}@{1} (SSH)", UserName, HostName) + UserVisibleSuffix;
				case TransportType.Alias:
					return HostName + " (alias)";
				case TransportType.Vagrant:
					return HostName + " (vagrant)";
				case TransportType.BuiltinShortcut:
					// A shortcut with any other host name breaks out of the switch and gives
					// "(unspecified)", as does any unlisted transport.
					if (HostName == "BuildMachine")
						return "build machine";
					else if (HostName == "DeploymentMachine" || HostName == "DeploymnentMachine")
						return "deployment machine";
					break;
				case TransportType.None:
					return "local machine";
				case TransportType.LinuxSubsystem:
					return "(Windows 10 Linux subsystem)";
				case TransportType.CustomTarget:
					return UserName + " (custom target)";	//UseName contains display name
			}

			return "(unspecified)";
		}

		public static string GetUserFriendlyComputerName(RemoteHostSettings settings)
		{
			if (settings == null || string.IsNullOrEmpty(settings.HostName))
				return "local computer";

			return settings.HostName;
		}

		public override bool Equals(object obj)
		{
			// Compares host name, transport and user name and ignores UserVisibleSuffix, so
			// entries that differ only in suffix are equal.
			if (!(obj is RemoteHostSettings))
				return false;
			RemoteHostSettings rhs = obj as RemoteHostSettings;
			if (HostName != rhs.HostName)
				return false;
			if (Transport != rhs.Transport)
				return false;
			if (UserName != rhs.UserName)
				return false;

			return true;
		}

		public override int GetHashCode()
		{
			// Hashes only HostName, so objects that are equal under Equals get the same hash. A
			// null name hashes like an empty string.
			if (HostName == null)
				return "".GetHashCode();
			else
				return HostName.GetHashCode();
		}

		public RemoteHostSettings Clone()
		{
			return new RemoteHostSettings() { HostName = this.HostName, Transport = this.Transport, UserName = this.UserName, UserVisibleSuffix = this.UserVisibleSuffix };
		}

		public string ShortName
		{
			get
			{
				if (string.IsNullOrEmpty(UserName))
					return HostName;
				else return UserName + "@" + HostName;
			}
		}

		public bool Valid
		{
			get
			{
				// A local setting with transport None is never valid, even when it has a host
				// name.
				return !string.IsNullOrEmpty(HostName) && Transport != TransportType.None;
			}
		}

		public static bool ExtractHostName(RemoteHostSettings settings, out string hostName)
		{
			if (settings == null || string.IsNullOrEmpty(settings.HostName))
			{
				hostName = null;
				return false;
			}

			hostName = settings.HostName;
			return true;
		}

		public string UserFriendlyHostName
		{
			get
			{
				if (Transport == TransportType.LinuxSubsystem)
					return "Linux Subsystem";

				if (Transport == TransportType.BuiltinShortcut)
				{
					if (HostName == "BuildMachine")
						return "build machine";
					else if (HostName == "DeploymentMachine" || HostName == "DeploymnentMachine")
						return "deployment machine";
				}

				if (Transport == TransportType.Vagrant)
					return "Vagrant box";

				return HostName;
			}
		}

		/// <summary>
		/// Builds a new object on each get, so changing one result does not affect others.
		/// </summary>
		public static RemoteHostSettings BuildMachineShortcut { get { return new RemoteHostSettings() { Transport = TransportType.BuiltinShortcut, HostName = "BuildMachine" }; } }

		public static bool IsValid(RemoteHostSettings remoteHostSettings)
		{
			return remoteHostSettings != null && remoteHostSettings.Valid;
		}
	};
}
