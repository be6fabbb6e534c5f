namespace ObraVikBuildServer
{
    /// <summary>
    /// A callback that will be triggered when the remote side receives text
    /// </summary>
    /// <param name="pipe">Sender</param>
    /// <param name="text">Text received</param>
    public delegate void TextReceived(ITextPipe pipe, string text);

    /// <summary>
    /// A callback that will be fired once the pipe is closed successfuly or aborted
    /// </summary>
    /// <param name="pipe">Sender</param>
    /// <param name="exitCode">Exit code or NULL if the remote process aborted</param>
    public delegate void TextPipeClosed(ITextPipe pipe, int? exitCode);

    /// <summary>
    /// A text-based pipe (that express data as lines)
    /// </summary>
    public interface ITextPipe : System.IDisposable
    {
        /// <summary>
        /// Triggered once the data is received
        /// </summary>
        event TextReceived DataReceived;

        /// <summary>
        /// Triggered when the pipe is closed
        /// </summary>
        event TextPipeClosed PipeClosed;

        /// <summary>
        /// Send a line to the remote side
        /// </summary>
        /// <param name="line">Line to send, including trailing LF or CRLF</param>
        void SendLine(string line);

        /// <summary>
        /// Send a text to the remote side
        /// </summary>
        /// <param name="text">Text to send (No implicit formatting performed by the called method)</param>
        void SendText(string text);

        /// <summary>
        /// Announce that we are ready to receive input - trigger the connection, etc...
        /// </summary>
        void Execute();

        /// <summary>
        /// Sends a "break" signal to the remote side
        /// </summary>
        void SendBreak();
    }
}
