using System;
using System.Threading.Tasks;

namespace ObraVik
{
    /// <summary>
    /// What ObraVik.exe's code reports to while it runs inside a host that is not Visual Studio
    /// (the test platform adapter installs a ReportingSession).
    /// </summary>
    public interface LoggerBase
    {
        void PostMessage(LogMessage level, string text, bool cr);
    }

    /// <summary>
    /// The logger currently installed; null while no host has installed one.
    /// </summary>
    public static class LoggerRegistry
    {
        public static LoggerBase CurrentLogger { get; set; }
    }

    /// <summary>
    /// Which output a message belongs to: ObraVik's own progress or the output of the program it runs.
    /// </summary>
    public enum LogMessage
    {
        Launcher,
        Program,
    }

    public delegate void MessageHandler<T>(T message);

    public delegate _ResultType Operation<_ResultType>();

    public delegate _ResultType Callable<_ResultType>();

    /// <summary>
    /// How an operation run through a logger is presented.
    /// </summary>
    public class TestOptions
    {
    }

    /// <summary>
    /// Execution options a logger hands to the code it runs.
    /// </summary>
    public class ExecutionOptions : IDisposable
    {
        public readonly bool ReportProgress;
        public readonly bool Silent;

        public ExecutionOptions(bool reportProgress, bool silent)
        {
            ReportProgress = reportProgress;
            Silent = silent;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The session a logger runs in; hosts outside Visual Studio have none.
    /// </summary>
    public class SessionContext
    {
    }

    /// <summary>
    /// The object owning a logger; hosts outside Visual Studio have none.
    /// </summary>
    public class OwnerInfo
    {
    }

    public abstract class HostBase
    {
    }

    public interface IExecutionHost
    {
    }

    public static class Runner
    {
        /// <summary>
        /// Outside Visual Studio there is no progress window to show the operation in: it runs on the
        /// calling thread, or, with a timeout (in milliseconds), on a worker that is given that long.
        /// </summary>
        public static _ResultType TryCallIDE<_ResultType>(Operation<_ResultType> callback, string title, string actionName, TestOptions options, int timeout, params string[] prerequisites)
        {
            if (timeout <= 0)
                return callback();

            var task = Task.Run(() => callback());
            if (!task.Wait(timeout))
                throw new TimeoutException($"{title}: {actionName} did not complete in {timeout} msec");
            return task.Result;
        }
    }
}
