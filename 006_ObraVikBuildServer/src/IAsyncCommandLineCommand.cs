/*
 * Runs a disposable command asynchronously, reporting each output line (flagged when from stderr)
 * and the return code through events, accepting input lines, and allowing a blocking wait.
 */
namespace ObraVikBuildServer
{
    public delegate void LineReceived(IAsyncCommandLineCommand sender, string line, bool isSTDERR);
    public delegate void CommandDone(IAsyncCommandLineCommand sender, int returnCode);
    public interface IAsyncCommandLineCommand : System.IDisposable
    {
        event LineReceived LineReceived;
        event CommandDone CommandDone;
        void Execute();
        void SendLine(string line);
        int WaitForCompletion();
    }
}
