/*
 * Ways of reaching a target machine, stored in RemoteHostSettings.Transport.
 */
namespace ZalmeZa.Commands
{
	public enum TransportType
	{
		None,
		SSH,
		Alias,
		Vagrant,
		BuiltinShortcut,
		LinuxSubsystem,
		CustomTarget
	}
}
