using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace MeldeTia
{
	public static class BSPConstants
	{
		/// <summary>
		/// Limits access to a directory holding saved credentials to the current user: inherited
		/// permissions are dropped and only the user gets full control.
		/// </summary>
		public static void TuneDirectorySecurity(string directory)
		{
			DirectorySecurity security = new DirectorySecurity();
			security.SetAccessRuleProtection(true, false);
			security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl,
				InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
			Directory.SetAccessControl(directory, security);
		}
	}
}
