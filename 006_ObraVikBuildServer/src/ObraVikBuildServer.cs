/*
 * Implements the message protocol a client and a remote build server use to find and control each
 * other, with every message a BinaryFormatter-serialized object. ServerFinder broadcasts a
 * DiscoveryRequest over UDP to port 42612 and turns reply datagrams back into DiscoveryReply
 * objects. The Message hierarchy splits traffic into three branches: operation requests, control
 * packets that feed input to a running command, and command notifications that carry output and
 * completion back. ObjectEndpoint carries these messages over a TCP stream: one loop in Run
 * deserializes and dispatches incoming messages, while SendMessage writes from the caller's thread
 * under a lock. Both the receive loop and reply parsing first register an assembly resolver so
 * serialized type names bind to the types here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.Reflection;

// Common namespace contains the classes necessary to implement the network protocol used by ObraVik to control the remote machines.
namespace ObraVikBuildServer
{
    /// <summary>
    /// Broadcast payload built by SendDiscoveryRequest; GUID is freshly generated on every call and
    /// BackPort is the port passed in by the caller.
    /// </summary>
    [Serializable, Obfuscation(Exclude = true)]
    public class DiscoveryRequest
    {
        public int Version = 1;
        public Guid GUID;
        public int BackPort;
    }

    [Serializable, Obfuscation(Exclude = true)]
    public class DiscoveryReply
    {
        public int Version = 1;
        public string HostName;
        public string OSName;
        public string ClientVersion;
        public Guid SessionGUID;
    }

    public class ServerFinder
    {
        /// <summary>
        /// Serializes the request once and broadcasts it twice per local address: once from
        /// replyListener and once from a temporary client bound to that IPv4 address. With three
        /// addresses, replyListener sends three identical datagrams. An empty array sends nothing.
        /// Errors on the bound client are skipped per address, but a failure in replyListener.Send
        /// reaches the outer catch and ends the loop silently.
        /// </summary>
        static public void SendDiscoveryRequest(UdpClient replyListener, int backPort, IPAddress[] localAddresses)
        {
            try
            {
                MemoryStream stream = new MemoryStream();
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(stream, new DiscoveryRequest() { GUID = Guid.NewGuid(), BackPort = backPort });

                // GetBuffer returns the whole internal buffer, which can be longer than the data,
                // so the sends pass stream.Length as the count.
                byte[] buffer = stream.GetBuffer();

                // On some interfaces on Windows packets are not sent when sending broadcast from a port not bound to the device
                foreach(IPAddress address in localAddresses)
                {
                    replyListener.Send(buffer, (int)stream.Length, new IPEndPoint(IPAddress.Broadcast, 42612));

                    try
                    {
                        if (address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            // Port 0 lets the OS pick a free local port; only IPv4 addresses get
                            // this extra send.
                            UdpClient client = new UdpClient(new IPEndPoint(address, 0));
                            client.Send(buffer, (int)stream.Length, new IPEndPoint(IPAddress.Broadcast, 42612));
                            client.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Registers the assembly resolver before deserializing. Returns null for a null buffer,
        /// for an object that is not a DiscoveryReply, or for any exception during deserialization.
        /// </summary>
        static public DiscoveryReply ParseDiscoveryReply(byte[] buffer)
        {
            ObjectEndpoint.InitializeObjectEndpoint();

            try
            {
                if (buffer == null)
                    return null;

                MemoryStream stream = new MemoryStream(buffer);
                BinaryFormatter formatter = new BinaryFormatter();
                object reply = formatter.Deserialize(stream);

                if (reply is DiscoveryReply)
                    return reply as DiscoveryReply;

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Tags request types with a version number passed to the constructor; the number is only
    /// stored in the private field.
    /// </summary>
    [Serializable, Obfuscation(Exclude = true)]
    class MinimumServerVersionAttribute : Attribute
    {
        private int _Version;

        public MinimumServerVersionAttribute(int ver)
        {
            _Version = ver;
        }
    }

    /// <summary>
    /// Root type of everything sent over an endpoint; Run casts each deserialized object to
    /// Message, so anything else ends the receive loop.
    /// </summary>
    [Serializable, Obfuscation(Exclude = true)]
    public class Message { }

    [Serializable, Obfuscation(Exclude = true)]
    public class OperationRequest : Message { }

    [Serializable, Obfuscation(Exclude = true)]
    public class ControlPacket : Message { }

    [Serializable, Obfuscation(Exclude = true)]
    public class CommandNotification : Message { }

    /// <summary>
    /// Carries whole file contents in memory; each entry pairs a destination path with its bytes.
    /// </summary>
    [Serializable, Obfuscation(Exclude = true)]
    public class SendFilePack : OperationRequest
    {
        [Serializable, Obfuscation(Exclude = true)]
        public class FileEntry
        {
            public string TargetPath;
            public byte[] Data;
        }

        public List<FileEntry> Files = new List<FileEntry>();
    }

    [Serializable, MinimumServerVersion(519), Obfuscation(Exclude = true)]
    public class OperationRequestWithRawInput : OperationRequest { }

    [Serializable, MinimumServerVersion(519), Obfuscation(Exclude = true)]
    public class SendFilePackEx : OperationRequestWithRawInput { }

    [Serializable, MinimumServerVersion(519), Obfuscation(Exclude = true)]
    public class RetrieveFile : OperationRequest
    {
        public string RemoteFilePath;
    }

    [Serializable, Obfuscation(Exclude = true)]
    public class ExecuteAsync : OperationRequest
    {
        public string Command;
        public string Args;
        public string Directory;
        public List<KeyValuePair<string,string>> Environment;
    }

    [Serializable, Obfuscation(Exclude = true)]
    public class CreateTempPipe : OperationRequest
    {
    }

    /// <summary>
    /// Unlike the message types, these two are not marked Serializable, so BinaryFormatter cannot
    /// write instances of them directly.
    /// </summary>
    public class ServerDiskFile
    {
        public string LocalPath;
        public string AbsoluteRemotePath;
    }

    public class ServerMemoryFile
    {
        public byte[] Contents;
        public string AbsoluteRemotePath;
    }

    /// <summary>
    /// Same fields as ExecuteAsync; the distinct type is what lets a receiver tell the two modes
    /// apart.
    /// </summary>
    [Serializable, Obfuscation(Exclude = true)]
    public class ExecuteAsyncInCharmode : OperationRequest
    {
        public string Command;
        public string Args;
        public string Directory;
        public List<KeyValuePair<string, string>> Environment;
    }

    [Serializable, Obfuscation(Exclude = true)]
    public class CreateKernelLogPipe : OperationRequest
    {
        public string KextToUnload;
    }

    [Serializable, Obfuscation(Exclude = true)]
    public class GetServerInfo : OperationRequest
    {
        //This request does not have additional fields
    }

    [Serializable, Obfuscation(Exclude = true)]
    public class SendInputLine : ControlPacket
    {
        public override string ToString()
        {
            return string.Format("Input: {0}", InputLine);
        }

        public string InputLine;
    }

    [Serializable, Obfuscation(Exclude = true)]
    public class SendTextPipeData : ControlPacket
    {
        public override string ToString()
        {
            return string.Format("Text pipe input: {0}", Data);
        }

        public string Data;
    }

    [Serializable, Obfuscation(Exclude = true)]
    public class SendPipeData : ControlPacket
    {
        public override string ToString()
        {
            // Reads Data.Length directly, so Data must be set before this is formatted.
            return string.Format("Pipe input: {0} bytes", Data.Length);
        }

        public byte[] Data;
    }

    [Serializable, Obfuscation(Exclude = true)]
    public class ClosePipe : ControlPacket { }

    [Serializable, Obfuscation(Exclude = true)]
    public class SendBreakToPipe : ControlPacket { }

    [Serializable, Obfuscation(Exclude = true)]
    public class CommandCompleted : CommandNotification
    {
        public override string ToString()
        {
            return string.Format("CommandCompleted: code = {0}", ExitCode);
        }

        public int ExitCode;
        public string AdditionalStatus;
        /// <summary>
        /// Sent as a count only; it does not hold the output itself.
        /// </summary>
        public long AdditionalOutputLength;               
    }

    [Serializable, Obfuscation(Exclude = true)]
    public class OutputLineReceived : CommandNotification
    {
        public override string ToString()
        {
            return string.Format("Line received: {0}", Line);
        }

        public string Line;
        public bool IsSTDERR;
    }

    [Serializable, Obfuscation(Exclude = true)]
    public class OutputTextReceived : CommandNotification
    {
        public override string ToString()
        {
            return string.Format("Text received: {0}", Text);
        }

        public string Text;
        public bool IsSTDERR; 
    }

    [Serializable, Obfuscation(Exclude = true)]
    public class PipeNameAssigned : CommandNotification
    {
        public override string ToString()
        {
            return string.Format("PipeNameAssigned: {0}", PipeName);
        }

        public string PipeName;
    }

    [Serializable, Obfuscation(Exclude = true)]
    public class PipeDataReceived : CommandNotification
    {
        public override string ToString()
        {
            return string.Format("PipeDataReceived: {0} bytes", Data.Length);
        }

        public byte[] Data;
    }

    /// <summary>
    /// Derives from CommandCompleted, so any type check for CommandCompleted also matches it.
    /// </summary>
    [Serializable, Obfuscation(Exclude = true)]
    public class DirPackingCompleted : CommandCompleted { }

    // Both the client and the server uses the object access endpoint to communicate with each other via the ObjectEndpoint class.
    // Each endpoint runs a single worker thread that reads the object packets and redirects them to the OnMessageReceived() method.
    // Sending the data is performed from the calling thread and is synchronized using a lock
    class ObjectEndpoint
    {
        /// <summary>
        /// Receives bytes copied so far and the total expected.
        /// </summary>
        public delegate void ProgressHandler(long done, long total);

        TcpClient _Socket;
        protected Stream _Stream;
        BinaryFormatter _Formatter = new BinaryFormatter();
        /// <summary>
        /// Static and shared by every endpoint and by ParseDiscoveryReply, so the resolver is added
        /// at most once per flag setting.
        /// </summary>
        static bool _Subscribed;

        public ObjectEndpoint(TcpClient socket)
        {
            _Socket = socket;
            // Disables Nagle batching so small messages are sent at once instead of waiting to be
            // coalesced.
            socket.NoDelay = true;
            _Stream = _Socket.GetStream();
        }

        /// <summary>
        /// The lock on the socket keeps two threads from interleaving their serialized bytes, and
        /// it also guards _Formatter, which only this method uses. Flush pushes the message out
        /// before the lock is released.
        /// </summary>
        protected void SendMessage(Message msg)
        {
            lock (_Socket)
            {
                _Formatter.Serialize(_Stream, msg);
                _Stream.Flush();
            }
        }

        /// <summary>
        /// A negative len means copy the whole source, which requires a stream that reports Length.
        /// The method copies in chunks of up to 256 KiB and returns early with the count so far if
        /// the source ends. Progress is reported only once done reaches 262144. For len 100000, one
        /// read finishes and nothing is reported. For len 600000, reports come at 262144, 524288
        /// and 600000.
        /// </summary>
        public static long CopyStream(Stream source, Stream dest, long len, ProgressHandler progressHandler = null)
        {
            if (len < 0)
                len = source.Length;

            long done = 0;
            byte[] buffer = new byte[256 * 1024];

            while (done < len)
            {
                long copy = Math.Min(buffer.LongLength, len - done);
                int numCopied = source.Read(buffer, 0, (int)copy);

                if (numCopied <= 0)
                    return done;

                dest.Write(buffer, 0, numCopied);
                done += numCopied;

                if ((done >= buffer.Length) && (progressHandler != null))
                    progressHandler(done, len);
            }

            return done;
        }

        /// <summary>
        /// Repeats reads until length bytes arrive or the stream ends. A result below length means
        /// the stream ended early.
        /// </summary>
        public static int ReadEntirely(Stream source, byte[] array, int length)
        {
            int done = 0;

            while (done < length)
            {
                int curLength = source.Read(array, done, length - done);
                if (curLength <= 0)
                    break;
                done += curLength;
            }

            return done;
        }

        protected void Close()
        {
            _Socket.Close();
        }

        public static void InitializeObjectEndpoint()
        {
            if (!_Subscribed)
            {
                AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
                _Subscribed = true;
            }
        }

        /// <summary>
        /// Uses its own formatter rather than _Formatter, so reading never contends with the send
        /// lock. Each pass blocks until a whole message is deserialized. An IOException closes the
        /// socket and calls OnEndpointClosed, with any exception from that call swallowed. Any
        /// other exception also closes the socket but returns without calling OnEndpointClosed.
        /// This includes a failed cast or an exception thrown by OnMessageReceived.
        /// </summary>
        protected void Run()
        {
            BinaryFormatter formatter = new BinaryFormatter();

            InitializeObjectEndpoint();

            while (_Socket.Connected)
            {
                try
                {                    
                    Message msg = (Message)formatter.Deserialize(_Stream);
                    OnMessageReceived(msg);
                }
                catch (IOException)
                {
                    TryCloseSocket();

                    try
                    {
                        OnEndpointClosed();
                    }
                    catch (Exception)
                    {
                    }
                    
                    break;
                }
                catch (Exception)
                {
                    TryCloseSocket();
                    break;
                }
            }
        }

        /// <summary>
        /// Closes only if still connected and ignores any error, so it can run during teardown.
        /// </summary>
        void TryCloseSocket()
        {
            try
            {
                if (_Socket != null && _Socket.Connected)
                    _Socket.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Binds any requested assembly whose name contains that text to the executing assembly, so
        /// serialized type names resolve to the types defined here. Other names return null and
        /// fall through to normal resolution failure.
        /// </summary>
        static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (args.Name.Contains("ObraVikBuildServer"))
                return System.Reflection.Assembly.GetExecutingAssembly();

            return null;
        }

        /// <summary>
        /// Called on the Run thread for each message; subclasses override these to handle traffic
        /// and disconnection.
        /// </summary>
        protected virtual void OnMessageReceived(Message msg) { }
        protected virtual void OnEndpointClosed() { }
    }
}
