using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using ObraVik;
using ObraVik.Builder;

/// <summary>
/// Runs the project builds of Visual Studio in its own process (the add-in's "inline project builder" option). A
/// project's build command starts ObraVik.exe (Build, Rebuild, Clean ... with its settings file) as a child process of
/// Visual Studio; the builder names its pipe in the environment that the children inherit, and ObraVik.exe hands its
/// command line over that pipe (ForwardBuild) and prints the lines and the exit code of the build run here.
/// </summary>
public class InlineBuilder : IDisposable
{
    /// <summary>The environment variable that names the pipe of the process's inline builder</summary>
    public const string PipeVariable = "OBRAVIK_INLINE_BUILDER";

    readonly string _PipeName = "ObraVikInlineBuilder-" + Process.GetCurrentProcess().Id;
    volatile bool _Disposed;

    /// <summary>
    /// Starts serving the builds; they run with the package's settings.
    /// </summary>
    public InlineBuilder(ObraVikSettings settings)
    {
        new Thread(Listen) { IsBackground = true, Name = "Inline builder" }.Start();
        Environment.SetEnvironmentVariable(PipeVariable, _PipeName);
    }

    void Listen()
    {
        try
        {
            while (!_Disposed)
            {
                var pipe = new NamedPipeServerStream(_PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                pipe.WaitForConnection();
                if (_Disposed)
                    pipe.Dispose();
                else
                    new Thread(() => Serve(pipe)) { IsBackground = true, Name = "Inline build" }.Start();
            }
        }
        catch (IOException ex)
        {
            Logging.Logger.LogException(ex, "The inline builder stopped");
        }
    }

    /// <summary>
    /// Runs one build: reads its command line, sends every line it prints (1: output, 2: error) and then its exit code
    /// (0).
    /// </summary>
    static void Serve(NamedPipeServerStream pipe)
    {
        using (pipe)
        {
            try
            {
                var reader = new BinaryReader(pipe);
                var writer = new BinaryWriter(pipe);
                var args = new string[reader.ReadInt32()];
                for (int i = 0; i < args.Length; i++)
                    args[i] = reader.ReadString();
                int exitCode = new CommandLineLogic(new PipeHost(writer)).Run(args);
                lock (writer)
                {
                    writer.Write((byte)0);
                    writer.Write(exitCode);
                    writer.Flush();
                }
            }
            catch (IOException ex)
            {
                Logging.Logger.LogException(ex, "The inline build's process went away");
            }
        }
    }

    /// <summary>
    /// The console of the ObraVik.exe that handed the build over.
    /// </summary>
    class PipeHost : ObraVikHost.CommandLineHost
    {
        readonly BinaryWriter _Writer;

        public PipeHost(BinaryWriter writer)
        {
            _Writer = writer;
        }

        void Send(byte kind, string line)
        {
            lock (_Writer)
            {
                _Writer.Write(kind);
                _Writer.Write(line);
                _Writer.Flush();
            }
        }

        public override void WriteLine(string line) => Send(1, line);

        public override void ReportError(string message) => Send(2, message);
    }

    /// <summary>
    /// Stops serving builds: the children started from now on build by themselves.
    /// </summary>
    public void Dispose()
    {
        _Disposed = true;
        Environment.SetEnvironmentVariable(PipeVariable, null);
        try
        {
            using (var wake = new NamedPipeClientStream(".", _PipeName))
                wake.Connect(1000);
        }
        catch (Exception ex) when (ex is TimeoutException || ex is IOException)
        {
        }
    }

    /// <summary>
    /// ObraVik.exe's side: hands the command line (its paths made absolute) to the inline builder that the
    /// environment names and prints what the build prints; its exit code. Null when there is no inline builder to
    /// take it, and the program builds by itself.
    /// </summary>
    public static int? ForwardBuild(string[] args)
    {
        string pipeName = Environment.GetEnvironmentVariable(PipeVariable);
        if (string.IsNullOrEmpty(pipeName) || args.Length < 2)
            return null;
        using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
        {
            try
            {
                pipe.Connect(1000);
            }
            catch (Exception ex) when (ex is TimeoutException || ex is IOException)
            {
                return null;
            }
            var writer = new BinaryWriter(pipe);
            writer.Write(args.Length);
            foreach (var arg in args.Select((a, i) => i == 0 ? a : Path.GetFullPath(a)))
                writer.Write(arg);
            writer.Flush();
            var reader = new BinaryReader(pipe);
            for (; ; )
            {
                byte kind = reader.ReadByte();
                if (kind == 0)
                    return reader.ReadInt32();
                (kind == 1 ? Console.Out : Console.Error).WriteLine(reader.ReadString());
            }
        }
    }
}
