/*
 * Runs a session broker for a named shared-memory block. It maps a region backed by the paging
 * file, opens a session with a licensing web service, and publishes that service's replies for
 * client processes. The region holds a 512-byte published block, then a 4096-byte area for the
 * first or final server reply, then a table of 16384 process IDs. After the first reply, a loop
 * polls a rekey endpoint and keeps the newest three 128-byte chunks in the published block. It
 * then waits up to ten minutes while any listed client is alive, and ends the session with the
 * service once none remain.
 */
using System;
using System.Linq;
using System.Net;
using System.Diagnostics;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;
using System.Threading;

namespace SessionServer
{
    class Program
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern SafeFileHandle CreateFileMapping(IntPtr hFile, IntPtr lpFileMappingAttributes, uint flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, [MarshalAs(UnmanagedType.LPTStr)] string lpName);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr MapViewOfFile(SafeFileHandle hFileMappingObject, uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, UIntPtr dwNumberOfBytesToMap);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

        /// <summary>
        /// Returns false for PID 0, which is an empty table slot, and for any PID whose lookup
        /// throws, which covers processes that no longer exist.
        /// </summary>
        static bool IsProcessRunning(int pid)
        {
            try
            {
                if (pid == 0)
                    return false;

                var p = Process.GetProcessById(pid);
                if (p == null)
                    return false;

                return !p.HasExited;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Slot 0 is skipped because Main writes the server's own PID there. Each slot is a 4-byte
        /// integer, so slot i sits at byte offset i*4.
        /// </summary>
        static bool IsAnyClientRunning(IntPtr pClientList, int slotCount)
        {
            for (int i = 1; i < slotCount; i++)
                if (IsProcessRunning(Marshal.ReadInt32(pClientList, i * sizeof(int))))
                    return true;

            return false;
        }

        /// <summary>
        /// Also sets the size of the client table: 16384 slots of 4 bytes each, which is 65536
        /// bytes.
        /// </summary>
        const int MAX_CLIENT_COUNT = 16384;

        static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: SessionServer <request> <object name> <product>");
                return;
            }

            Console.WriteLine("Starting server...");

            // 512 + 4096 + 65536 = 70144 bytes, covering the three regions laid out below.
            const uint MAPPING_MEMORY = 512 + 4096 + MAX_CLIENT_COUNT * 4/*sizeof(int)*/;
            // A file handle of -1 backs the mapping with the paging file. 0x04 requests read/write
            // pages, and args[1] names the object so clients can open the same block.
            using (var fileHandle = CreateFileMapping(new IntPtr(-1), IntPtr.Zero, 0x04, 0, MAPPING_MEMORY, args[1]))
            {
                //This is very dirty code - breaks whenever the structure changes
                IntPtr pView = MapViewOfFile(fileHandle, 0x0006, 0, 0, UIntPtr.Zero);
                // The view is mapped read/write over the whole size and split at offsets 0
                // (published chunks), 512 (reply area) and 4608 (client PID table).
                IntPtr pFirstData = pView + 512;
                IntPtr pServerInfo = pView;
                IntPtr pClientList = pView + 512 + 4096;

                const int slotCount = MAX_CLIENT_COUNT;
                
                if (pView == IntPtr.Zero)
                    throw new Exception("Failed to access shared data");

                Console.WriteLine("Contacting server...");
                try
                {
                    WebClient wc = new WebClient();
                    var serverResponse = wc.DownloadData(string.Format("http://licensing.example/splm/sessionkey?Product={0}&rq={1}&timestamp={2}", args[2], args[0], DateTime.Now.ToFileTime()));
                    if (serverResponse == null)
                        throw new Exception("Invalid Initial Reply");
                    
                    // The raw reply is copied into the reply area, truncated to 4096 bytes, before
                    // its header is checked, so clients can also read an error reply.
                    Marshal.Copy(serverResponse, 0, pFirstData, Math.Min(serverResponse.Length, 4096));

                    var prefix = Encoding.UTF8.GetBytes("SPLMHDRv100\0");
                    // A valid reply starts with the 12-byte header, including its zero terminator;
                    // the byte right after it must be 'S' for success.
                    if (!prefix.SequenceEqual(serverResponse.Take(prefix.Length)))
                    {
                        Console.WriteLine("Server reported an error\n");
                        return;
                    }

                    int prefixLen = prefix.Length;
                    if (serverResponse[prefixLen++] != 'S')
                    {
                        Console.WriteLine("Server reported an error\n");
                        return;
                    }
                    // Skips the zero-terminated text after the status byte. The 16 bytes after
                    // that terminator become the session ID as 32 lowercase hex digits.
                    while (prefixLen < serverResponse.Length && serverResponse[prefixLen] != 0)
                        prefixLen++;

                    string sessionID = "";
                    for (int i = 0; i < 16; i++)
                        sessionID += string.Format("{0:x2}", serverResponse[prefixLen + i + 1]);

                    Console.WriteLine("Running session...");

                    Queue<byte[]> codeChunks = new Queue<byte[]>();
                    while (true)
                    {
                        Console.Write(".");

                        byte[] newResponse = null;
                        // Repeats the rekey request until a reply carries the header. A thrown
                        // request counts as a failed attempt, tries are one second apart, and the
                        // method returns after attempts 0 through 10 all fail.
                        for(int attempt = 0;;attempt++)
                        {
                        try
                        {
                            newResponse = wc.DownloadData(string.Format("http://licensing.example/splm/rekey?SessionID={0}", sessionID));
                            if(prefix.SequenceEqual(newResponse.Take(prefix.Length)))
                                break;
                        }
                        catch
                        {
                        }
                        Console.WriteLine("Invalid server reply\n");
                        if(attempt >= 10)
                            return;

                        Thread.Sleep(1000);
                        }

                        prefixLen = prefix.Length;
                        // Any status other than 'S' ends the session. The reply goes to the reply
                        // area with an extra zero byte appended, so its text is terminated for
                        // clients.
                        if (newResponse[prefixLen++] != 'S')
                        {
                            newResponse = newResponse.Concat(new byte[1]).ToArray();
                            Marshal.Copy(newResponse, 0, pFirstData, Math.Min(newResponse.Length, 4096));
                            return;
                        }

                        prefixLen = prefix.Length;

                        // The message runs from just after the status byte up to the next zero.
                        // With the 12-byte header, messageStart is 13, and a zero at index 13
                        // prints nothing.
                        var messageStart = prefixLen + 1;
                        for (; prefixLen < newResponse.Length && newResponse[prefixLen] != 0; prefixLen++);
                        if(prefixLen > messageStart)
                        {
                            string message = Encoding.UTF8.GetString(newResponse, messageStart, prefixLen - messageStart);
                            Console.WriteLine("\n" + message);
                        }
                        prefixLen++;

                        // Bytes after the terminator are cut into whole 128-byte chunks and any
                        // shorter remainder is dropped; for example, 300 bytes give 2 chunks.
                        int chunks = (newResponse.Length - prefixLen) / 128;
                        for (int i = 0; i < chunks; i++)
                        {
                            byte[] chunk = new byte[128];
                            Array.Copy(newResponse, prefixLen + i * 128, chunk, 0, 128);
                            codeChunks.Enqueue(chunk);
                        }

                        // Keeping only the newest three chunks caps the published data at 384
                        // bytes, which fits in the 512-byte block.
                        while (codeChunks.Count > 3)
                            codeChunks.Dequeue();

                        IEnumerable<byte> toPublish = new byte[0];
                        foreach (var c in codeChunks)
                            toPublish = toPublish.Concat(c);
                        var pub = toPublish.ToArray();
                        Marshal.Copy(pub, 0, pServerInfo, Math.Min(pub.Length, 512));
                        // Slot 0 of the client table holds this server's PID, which
                        // IsAnyClientRunning skips.
                        Marshal.WriteInt32(pClientList, Process.GetCurrentProcess().Id);

                        var currentTime = DateTime.Now;
                        var timeLimit = currentTime.AddMinutes(10);
                        // Each round lasts up to ten minutes before the next rekey, checking
                        // clients about once a second.
                        while (DateTime.Now < timeLimit)
                        {
                            // Shutdown needs two empty checks 100 ms apart.
                            if (!IsAnyClientRunning(pClientList, slotCount))
                            {
                                Thread.Sleep(100);
                                if (!IsAnyClientRunning(pClientList, slotCount))
                                {
                                    Console.WriteLine("Last client exited. Shutting down...\n");
                                    wc.DownloadData(string.Format("http://licensing.example/splm/rekey?SessionID={0}&end=1", sessionID));
                                    return;
                                }
                            }

                            Thread.Sleep(1000);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception reaches clients as the header, then E, then the message,
                    // written to the reply area.
                    var bytes = Encoding.UTF8.GetBytes("SPLMHDRv100\0E" + ex.Message);
                    Marshal.Copy(bytes, 0, pFirstData, Math.Min(bytes.Length, 4096));
                    return;
                }
            }
        }
    }
}
