/*
 * Runs a debug session for a host process and collects a text result from a GdbCommandRunner
 * started on a given file. The runner's read callback reads bytes until the first zero byte,
 * decodes them as UTF-8 and then posts a completion step to the engine's synchronization context.
 * Registration of default components is deferred: it finishes only after output has arrived or a
 * read error has been recorded. If neither has happened yet, the session is parked and the posted
 * step completes it. GetResult either rethrows the recorded error or splits the text into a label
 * and trimmed lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObraVik;
class RemoteHostSession : DebugSessionBase
{
    Exception err;
    string name;
    ConnectionSession _status;

    public RemoteHostSession(CustomGdbPort port, System.Diagnostics.Process process, string fileName, ObraVik.GDBDebugEngine debugEngine) : base(port)
    {
        name = "Test host";
        engine = debugEngine;
        ProcessInfo = new EngineCore.LaunchSettings { Name = name, ProcessId = process.Id };
        _status = new ConnectionSession(debugEngine, fileName);
    }

    public EngineResult GetResult()
    {
        // The error is set only by the read-failure path, once a session has been parked.
        if (err != null)
            throw err;
        return _status.BuildResult();
    }

    protected override string DisplayName => name;

    private class ConnectionSession
    {
        public string Label { get; private set; }
        public OutputReader Reader { get; private set; }
        public ConnectionSession(ObraVik.GDBDebugEngine engine, string fileName)
        {
            _engine = engine;
            watch = new GdbCommandRunner(fileName, new GdbCommandRunner.ReadCallback(OnRead)) { DoCRC = false };
        }
        void ReadThread(OutputReader buf)
        {
            try
            {
                var readBytes = new List<byte>();
                byte[] u = new byte[1024];
                // Reads in chunks of up to 1024 bytes and stops when a read returns 0 or a zero
                // byte appears. Everything from the first zero byte onward is dropped, so the
                // chunk "ab\0cd" keeps only "ab".
                for (; ; )
                {
                    uint size = buf.Read(u, u.Length);
                    if (size == 0)
                        break;
                    readBytes.AddRange(u.Take((int)size));
                    int end = readBytes.IndexOf(0);
                    if (end != -1)
                    {
                        readBytes.RemoveRange(end, readBytes.Count - end);
                        break;
                    }
                }
                var result = System.Text.Encoding.UTF8.GetString(readBytes.ToArray(), 0, readBytes.Count);
                Reader = buf;
                lines = result;
            }
            catch (Exception ex)
            {
                // On failure, the error is recorded on the parked session, if one exists, and that
                // session is released on the engine context. Any exception raised there is
                // swallowed.
                _engine.EngineSyncContext.Post((o) => { try { if (holder != null) { holder.err = ex; Release(holder); } } catch { } }, null);
                return;
            }

            _engine.EngineSyncContext.Post(FileWatch_FileChanged, null);
        }

        public void Release(RemoteHostSession session)
        {
            // If there is no output and no error yet, the session is stored. The step posted later
            // from ReadThread calls Release again to finish registration.
            if (lines == null && holder?.err == null)
            {
                holder = session;
                return;
            }
            try
            {
                watch.Dispose();
            }
            catch
            {
            }
            holder = null;
            // Base registration runs only here, after the runner is disposed and the parked
            // session is cleared.
            session.CompleteRegistration();
        }
        public EngineResult BuildResult()
        {
            // Before output arrives, there is no result.
            if (lines == null)
                return null;
            // For "name\n a \nb", the label is "name" and the lines are ["a","b"].
            string[] parts = lines.Split('\n');
            return new EngineResult(Reader, parts[0].Trim(), parts.Skip(1).Select(a => a.Trim()).ToArray());
        }
        private void OnRead(OutputReader reader)
        {
            ReadThread(reader);
        }
        string lines;
        GdbCommandRunner watch;
        ObraVik.GDBDebugEngine _engine;
        RemoteHostSession holder;
        private void FileWatch_FileChanged(object state)
        {
            try
            {
                if (holder != null)
                    Release(holder);
            }
            catch
            {
            }
        }
    }
    public override void RegisterDefaultComponents()
    {
        // Does not register at once: it goes through Release, which may defer CompleteRegistration
        // until output or an error arrives.
        _status.Release(this);
    }
    private void CompleteRegistration()
    {
        base.RegisterDefaultComponents();
    }
}
