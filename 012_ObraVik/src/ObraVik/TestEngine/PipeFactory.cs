using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;

namespace ObraVik.TestEngine
{
    /// <summary>
    /// Opens the pipes test reports travel through: the named pipe a debug session serves to the test
    /// platform adapter (its name is passed in OBRAVIK_TEST_REPORTING_PIPE_ID), and the local pipe a test
    /// program writes its report packets to.
    /// </summary>
    public static class PipeFactory
    {
        const int ConnectTimeout = 10000;

        public static RemotePipe Connect(string pipeID, FileAccess access)
        {
            PipeDirection direction = access == FileAccess.Read ? PipeDirection.In : (access == FileAccess.Write ? PipeDirection.Out : PipeDirection.InOut);
            var stream = new NamedPipeClientStream(".", pipeID, direction);
            stream.Connect(ConnectTimeout);
            return new RemotePipe(stream);
        }

        /// <summary>
        /// Creates a FIFO in the temporary directory that a program opens by its path (as it would open a
        /// named pipe on Windows). The returned reader holds a write end of its own until the program is
        /// done (ReleaseWriter), so the report ends when the program exits whether or not it ever opened
        /// the pipe, even in the middle of a packet.
        /// </summary>
        public static LocalReportPipe CreateLocalReportPipe()
        {
            string path = Path.Combine(Path.GetTempPath(), "ObraVik-TestReport-" + Guid.NewGuid().ToString("N"));
            if (mkfifo(path, 0x180) != 0)
                throw new IOException($"Cannot create {path} (error {Marshal.GetLastWin32Error()})");
            return new LocalReportPipe(path);
        }

        [DllImport("libc", SetLastError = true)]
        static extern int mkfifo(string path, uint mode);
    }

    public class RemotePipe : IDisposable
    {
        readonly NamedPipeClientStream _Stream;

        internal RemotePipe(NamedPipeClientStream stream)
        {
            _Stream = stream;
        }

        public void Write(byte[] data, int length)
        {
            _Stream.Write(data, 0, length);
            _Stream.Flush();
        }

        /// <summary>
        /// Returns 0 once the other side has closed the pipe.
        /// </summary>
        public uint Read(byte[] buffer, int count)
        {
            return (uint)_Stream.Read(buffer, 0, count);
        }

        public void Dispose()
        {
            _Stream.Dispose();
        }
    }

    public unsafe class LocalReportPipe : TestReportingProtocolReader.IBasicStream
    {
        const int O_RDONLY = 0, O_WRONLY = 1, O_NONBLOCK = 0x800, O_CLOEXEC = 0x80000, F_GETFL = 3, F_SETFL = 4, EINTR = 4;

        public readonly string Path;
        int _ReadFD = -1, _WriteFD = -1;

        internal LocalReportPipe(string path)
        {
            Path = path;
            // A non-blocking open of the read end returns at once; the write end then opens without
            // waiting, and reads are made blocking again. Neither is inherited by the program.
            _ReadFD = open(path, O_RDONLY | O_NONBLOCK | O_CLOEXEC);
            if (_ReadFD < 0)
                throw new IOException($"Cannot open {path} (error {Marshal.GetLastWin32Error()})");
            _WriteFD = open(path, O_WRONLY | O_CLOEXEC);
            fcntl(_ReadFD, F_SETFL, fcntl(_ReadFD, F_GETFL, 0) & ~O_NONBLOCK);
        }

        /// <summary>
        /// Closes the pipe's own write end, after writing the given data (if any) through it.
        /// </summary>
        public void ReleaseWriter(byte[] lastData = null)
        {
            int fd = System.Threading.Interlocked.Exchange(ref _WriteFD, -1);
            if (fd < 0)
                return;
            if (lastData != null)
                fixed (byte* p = lastData)
                    write(fd, p, (IntPtr)lastData.Length);
            close(fd);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            if (offset < 0 || count < 0 || offset + count > buffer.Length)
                throw new ArgumentOutOfRangeException(nameof(count));
            for (;;)
            {
                long done;
                fixed (byte* p = buffer)
                    done = (long)read(_ReadFD, p + offset, (IntPtr)count);
                if (done >= 0)
                    return (int)done;
                int error = Marshal.GetLastWin32Error();
                if (error != EINTR)
                    throw new IOException($"Cannot read {Path} (error {error})");
            }
        }

        public void Dispose()
        {
            ReleaseWriter();
            int fd = System.Threading.Interlocked.Exchange(ref _ReadFD, -1);
            if (fd >= 0)
                close(fd);
            try
            {
                File.Delete(Path);
            }
            catch
            {
            }
        }

        [DllImport("libc", SetLastError = true)]
        static extern int open(string path, int flags);

        [DllImport("libc", SetLastError = true)]
        static extern int fcntl(int fd, int cmd, int arg);

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr read(int fd, byte* buffer, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        static extern IntPtr write(int fd, byte* buffer, IntPtr count);

        [DllImport("libc", SetLastError = true)]
        static extern int close(int fd);
    }
}
