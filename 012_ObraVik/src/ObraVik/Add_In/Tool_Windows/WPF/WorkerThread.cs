using System;
using System.Collections.Generic;
using System.Threading;

namespace ObraVik.Add_In.Tool_Windows.WPF
{
    /// <summary>
    /// A thread that runs the methods queued to it, one after another, so a window can hand slow work
    /// (commands for gdb) off its UI thread in order. Dispose ends it after the queued methods.
    /// </summary>
    public class WorkerThread : IDisposable
    {
        protected readonly AutoResetEvent _QueueEvent = new AutoResetEvent(false);
        protected readonly object _QueueLock = new object();
        protected readonly Queue<ThreadStart> _Queue = new Queue<ThreadStart>();

        public WorkerThread()
        {
            new Thread(ThreadBody) { IsBackground = true, Name = GetType().Name }.Start();
        }

        public void EnqueueMethod(ThreadStart method)
        {
            lock (_QueueLock)
                _Queue.Enqueue(method);
            _QueueEvent.Set();
        }

        /// <summary>
        /// Runs queued methods until a null one (queued by Dispose) comes; a method that throws does
        /// not end the thread.
        /// </summary>
        protected virtual void ThreadBody()
        {
            for (;;)
            {
                ThreadStart method = null;
                lock (_QueueLock)
                    if (_Queue.Count > 0)
                        method = _Queue.Dequeue();
                    else
                        method = Pending;

                if (method == Pending)
                {
                    _QueueEvent.WaitOne();
                    continue;
                }
                if (method == null)
                    break;
                try
                {
                    method();
                }
                catch
                {
                }
            }
        }

        static readonly ThreadStart Pending = () => { };

        public void Dispose()
        {
            EnqueueMethod(null);
        }
    }
}
