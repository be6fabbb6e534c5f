using System;
using System.Runtime.InteropServices;

/// <summary>
/// The functions of libssh2 (Debian's libssh2-1) that the SSH session (f61) and its channel streams call.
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
}
