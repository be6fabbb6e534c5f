using System;
using System.Runtime.InteropServices;

/// <summary>
/// The functions of libssh2 (Debian's libssh2-1) that the SSH session (f61), its channel streams and the connections to
/// Linux machines (LinuxTarget, RemoteCommand) call.
/// </summary>
public static unsafe class x11
{
	const string Library = "libssh2.so.1";

	/// <summary>LIBSSH2_ERROR_EAGAIN: a non-blocking session would have to wait.</summary>
	public const int WouldBlock = -37;

	[DllImport(Library)]
	public static extern void libssh2_session_set_blocking(IntPtr session, int blocking);

	[DllImport(Library)]
	public static extern IntPtr libssh2_channel_read_ex(IntPtr channel, int streamId, byte* buffer, UIntPtr length);

	[DllImport(Library)]
	public static extern IntPtr libssh2_channel_write_ex(IntPtr channel, int streamId, byte* buffer, UIntPtr length);

	[DllImport(Library)]
	public static extern int libssh2_channel_eof(IntPtr channel);

	[DllImport(Library)]
	public static extern int libssh2_channel_close(IntPtr channel);

	[DllImport(Library)]
	public static extern int libssh2_channel_free(IntPtr channel);

	[DllImport(Library)]
	public static extern int libssh2_init(int flags);

	[DllImport(Library)]
	public static extern IntPtr libssh2_session_init_ex(IntPtr alloc, IntPtr free, IntPtr realloc, IntPtr data);

	[DllImport(Library)]
	public static extern int libssh2_session_handshake(IntPtr session, IntPtr socket);

	[DllImport(Library)]
	public static extern int libssh2_session_last_error(IntPtr session, out IntPtr message, out int length, int wantBuffer);

	[DllImport(Library)]
	public static extern int libssh2_session_last_errno(IntPtr session);

	[DllImport(Library)]
	public static extern int libssh2_session_disconnect_ex(IntPtr session, int reason, byte[] description, byte[] language);

	[DllImport(Library)]
	public static extern int libssh2_session_free(IntPtr session);

	[DllImport(Library)]
	public static extern int libssh2_userauth_password_ex(IntPtr session, byte[] userName, uint userNameLength, byte[] password, uint passwordLength, IntPtr passwordChangeCallback);

	[DllImport(Library)]
	public static extern int libssh2_userauth_publickey_fromfile_ex(IntPtr session, byte[] userName, uint userNameLength, byte[] publicKeyFile, byte[] privateKeyFile, byte[] passphrase);

	[DllImport(Library)]
	public static extern IntPtr libssh2_channel_open_ex(IntPtr session, byte[] channelType, uint channelTypeLength, uint windowSize, uint packetSize, byte[] message, uint messageLength);

	[DllImport(Library)]
	public static extern int libssh2_channel_handle_extended_data2(IntPtr channel, int mode);

	[DllImport(Library)]
	public static extern int libssh2_channel_process_startup(IntPtr channel, byte[] request, uint requestLength, byte[] message, uint messageLength);

	[DllImport(Library)]
	public static extern int libssh2_channel_send_eof(IntPtr channel);

	[DllImport(Library)]
	public static extern int libssh2_channel_wait_closed(IntPtr channel);

	[DllImport(Library)]
	public static extern int libssh2_channel_get_exit_status(IntPtr channel);
}
