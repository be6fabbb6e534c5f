using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Commands;

namespace ObraVikProjectHelpers
{
	/// <summary>
	/// Base class for all Android custom actions. Contains device name 
	/// </summary>
	public abstract class AndroidCustomAction : CustomActionBase
	{
		public string AndroidDeviceName;
	}

	public class AndroidCommandLineAction : AndroidCustomAction //added in ObraVik 5.1
	{
		public string Command;	//Command line command to execute
		/// <summary>
		/// The icon index is fixed at 1 for this action type.
		/// </summary>
		public override int IconIndex { get { return 1; } }
		public string Arguments;
		public string WorkingDirectory;
		public ModifiedEnvirionment Environment;

		public override string ToString()
		{
			if (Command == null)
				return "Undefined command-line command";
			return string.Format("Run \"{0} {1}\" in directory \"{2}\" on {3}", Command, Arguments, WorkingDirectory, AndroidDeviceName);
		}
	}

	/// <summary>
	/// An Android custom action of this class transfers a file between the development host and the Android device.
	/// </summary>
	public class AndroidFileTransferAction : AndroidCustomAction	//added in ObraVik 5.1
	{
		public string AndroidFilePath;
		public bool PushNotPull = true;		//If true, we upload the file to the device. If false, we download the file from the device.
		public string LocalFilePath;

		/// <summary>
		/// Push and pull actions use different icons, 2 and 4.
		/// </summary>
		public override int IconIndex { get { return PushNotPull ? 2 : 4; } }

		public override string ToString()
		{
			// The source and target swap by direction: a push copies from this computer to the
			// device, a pull from the device to this computer.
			return string.Format("Copy file {0} on {1} to {2} on {3}", PushNotPull ? LocalFilePath : AndroidFilePath, PushNotPull ? RemoteHostSettings.GetUserFriendlyComputerName(null) : AndroidDeviceName, PushNotPull ? AndroidFilePath : LocalFilePath, PushNotPull ? AndroidDeviceName : RemoteHostSettings.GetUserFriendlyComputerName(null));
		}
	}

	/// <summary>
	/// An Android custom action of this class transfers multiple files from a local directory to the Android device.
	/// </summary>
	public class AndroidSourceTransferAction : AndroidCustomAction	//added in ObraVik 5.1
	{
		/// <summary>
		/// The default is the project directory macro, left unexpanded here.
		/// </summary>
		public string LocalDirectory = "$(ProjectDir)";
		public string AndroidDirectory;
		public bool TransferNewFilesOnly = true;
		public bool IncludeSubdirectories = true;
		public List<string> FileMasks;
		public List<string> SelectedDirectories;

		public override int IconIndex { get { return 3; } }

		public override string ToString()
		{
			return string.Format("Transfer files from {0} to {1} on {2}", LocalDirectory, AndroidDirectory, AndroidDeviceName);
		}
	}
}
