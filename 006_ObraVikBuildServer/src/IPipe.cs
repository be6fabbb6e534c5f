namespace ObraVikBuildServer
{
    /// <summary>
    /// Delegate that will be called once the pipe is closed
    /// </summary>
    /// <param name="pipe">Pipe object</param>
    /// <param name="exitCode">Exit code, or NULL if bash has exited abruptly</param>
    public delegate void PipeClosed(IPipe pipe, int? exitCode);

    /// <summary>
    /// Delegate that will receive pipe data.
    /// </summary>
    /// <param name="pipe">Pipe object</param>
    /// <param name="data">Data received</param>
    public delegate void DataReceived(IPipe pipe, byte[] data);

    /// <summary>
    /// A pipe that can transfert raw data (such as a local UNIX socket or a connection with a command-line running executable)
    /// </summary>
    public interface IPipe : System.IDisposable
    {
        /// <summary>
        /// Triggered once the data is received
        /// </summary>
        event DataReceived DataReceived;

        /// <summary>
        /// Triggered when the pipe is closed
        /// </summary>
        event PipeClosed PipeClosed;

        /// <summary>
        /// Send binary data to the pipe
        /// </summary>
        /// <param name="data">Data to send</param>
        void SendData(byte[] data);

        /// <summary>
        /// Create the pipe (open local UNIX socket or launch remote process over SSH/WinRM/etc).
        /// </summary>
        /// <param name="remotePipeName">Part of the command line that needs to be appended in order to get remote side connected to the pipe</param>
        void Execute(out string remotePipeName);

        /// <summary>
        /// Send a BREAK signal to the remote side. Required to debug some BSPs that want Ctrl+C to be sent instead of SIGINT.
        /// </summary>
        void SendBreak();
    }
}
