/*
 * Plain public-field data holders for SMB host settings and their shared and mounted folders, in a
 * shape XmlSerializer can write and read.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace ObraVik.Mount_Manager
{
    public class MountedFolder
    {
        public string ShareName;
        public string MountPoint;
    }

    public class SharedFolderBase
    {
        public string FolderPath, ShareName;
    }

    public class SharedWindowsFolder : SharedFolderBase
    {
        public string UserName;
        public byte[] EncryptedSavedPassword;
    }

    public class SharedUnixFolder : SharedFolderBase
    {
        public string LocalNetworkDrive;
    }

    public class SMBSettingsForRemoteHost
    {
        public string HostName, AddressForLocalMachine;
        public string SMBUserName;
        public byte[] EncryptedSavedPassword;

        /// <summary>
        /// Initialized here so that a new object, or one read from XML that lacks these elements,
        /// holds empty lists instead of null.
        /// </summary>
        public List<SharedUnixFolder> SharedFolders = new List<SharedUnixFolder>();
        public List<MountedFolder> MountedFolders = new List<MountedFolder>();

        /// <summary>
        /// Not written to or read from XML, so after deserialization it stays null until the caller
        /// sets it.
        /// </summary>
        [XmlIgnore]
        public string XMLFileName;
    }
}
