/*
 * Opens a pseudo-terminal master through libc and exposes the slave device name plus raw reads and
 * writes on the master descriptor. The slave becomes openable only after the constructor's grantpt
 * and unlockpt.
 */
using System;
using System.Runtime.InteropServices;

namespace ObraVikBuildServer
{
    class VirtualTerminal
    {
        [DllImport("libc", SetLastError = false)]
        public static extern IntPtr ptsname (int fd);

        [DllImport("libc")]
        public static extern int posix_openpt (int flags);

        [DllImport("libc")]
        public static extern int read(int fd, byte[] data, int size);

        [DllImport("libc")]
        public static extern int write(int fd, byte[] data, int size);

        [DllImport("libc")]
        public static extern int close(int fd);

		[DllImport("libc")]
		public static extern int grantpt(int fd);

		[DllImport("libc")]
		public static extern int unlockpt(int fd);

		int _Handle;

        public VirtualTerminal()
        {
            // The 2 flag requests read-write access to the master.
            _Handle = posix_openpt(2 | 0x20000);
			grantpt(_Handle);
			unlockpt(_Handle);
		}

        public string Name { get {
                IntPtr ptr = ptsname(_Handle);
                // ptsname returns a C string pointer, copied here into a managed string.
                return Marshal.PtrToStringAnsi(ptr);
            } }

        public int Read (byte[] buffer, int length)
        {
            // Passes through libc's count, which may be below length, or -1 on error.
            return read(_Handle, buffer, length);
        }

        public int Write(byte[] buffer, int length)
        {
            return write(_Handle, buffer, length);
        }

        public void Dispose()
        {
            close(_Handle);
        }
    }
}
