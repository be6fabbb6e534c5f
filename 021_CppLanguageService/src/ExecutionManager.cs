/*
 * Runs work either on the calling thread or on one dedicated worker thread, and decides whether a
 * failed call should be retried. WorkerThreadExecutor hands one function at a time to its thread
 * through two semaphores and rethrows failures wrapped in TargetInvocationException.
 * ProcessExecutionManager ties work to an external process. It routes selected threads through its
 * own worker and returns the process id as state. It reports a retry when the process has exited
 * or is a different one.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

internal abstract class ExecutionManager : IDisposable
{
	/// <summary>
	/// ManagedInstance calls this after a failed call, passing the state GetState returned when the
	/// instance was created. Returning true makes it rebuild the instance and try once more.
	/// </summary>
	public abstract bool ShouldRetry(Exception ex, object state);
	public abstract object GetState();
	public abstract T Execute<T>(WorkFunc<T> func);
	public abstract void Dispose();

	public delegate T WorkFunc<T>();

	public class WorkerThreadExecutor : ExecutionManager
	{
		private Thread _Thread;
		private bool _Disposed;
		private WorkFunc<object> _PendingWork;
		private Exception _Exception;
		private object _Lock = new object();
		/// <summary>
		/// WorkReady wakes the worker for one item or for shutdown. WorkDone tells the waiting
		/// caller that the item has finished.
		/// </summary>
		private Semaphore _WorkReady = new Semaphore(0, int.MaxValue);
		private Semaphore _WorkDone = new Semaphore(0, int.MaxValue);

		public WorkerThreadExecutor()
		{
			// Created as a foreground thread, so it keeps the process alive until Dispose lets it
			// leave its loop.
			_Thread = new Thread(ThreadBody);
			_Thread.Start();
		}

		private void ThreadBody()
		{
			while (true)
			{
				_WorkReady.WaitOne();
				try
				{
					if (_Disposed)
						break;
					_Exception = null;
					_PendingWork();
				}
				catch (Exception ex)
				{
					_Exception = ex;
				}
				_WorkDone.Release();
			}
		}

		public override bool ShouldRetry(Exception ex, object state)
		{
			return false;
		}

		public override T Execute<T>(WorkFunc<T> func)
		{
			// A call made from the worker thread itself runs inline, since queuing it would wait
			// on WorkDone forever.
			if (Thread.CurrentThread.ManagedThreadId == _Thread.ManagedThreadId)
				return func();

			// The lock allows only one pending item at a time, so _PendingWork and _Exception are
			// not overwritten during a call.
			lock (_Lock)
			{
				if (_Disposed)
					throw new ObjectDisposedException("WorkerThreadExecutionManager");

				T result = default(T);
				_PendingWork = () =>
				{
					result = func();
					return result;
				};
				_Exception = null;
				_WorkReady.Release();
				_WorkDone.WaitOne();
				// Wrapping keeps the worker's exception as InnerException.
				if (_Exception != null)
					throw new TargetInvocationException(_Exception);
				return result;
			}
		}

		public override void Dispose()
		{
			lock (_Lock)
			{
				_Disposed = true;
				// Wakes the worker so it sees _Disposed and exits the loop; Join then waits for it
				// to finish.
				_WorkReady.Release();
			}
			_Thread.Join();
		}

		public override object GetState()
		{
			return null;
		}
	}

	public class ProcessExecutionManager : ExecutionManager
	{
		private Process _Process;
		private ProcessJob _Job;
		private WorkerThreadExecutor _Executor = new WorkerThreadExecutor();

		public delegate void ProcessExitHandler(Exception ex, bool exited);
		public delegate bool ThreadPredicate(Thread thread);

		public event ProcessExitHandler ProcessExited;
		public event ThreadPredicate ThreadFilterChanged;

		public override bool ShouldRetry(Exception ex, object state)
		{
			Process process = _Process;
			bool exited = process != null && process.HasExited;
			if (!exited)
			{
				// A state that is not the current process id means the instance came from another
				// process, so it is treated as exited too.
				if (!(state is int) || (int)state != process.Id)
					exited = true;
			}
			if (ProcessExited != null)
				ProcessExited(ex, exited);
			return exited;
		}

		public override T Execute<T>(WorkFunc<T> func)
		{
			// Only threads for which the handler returns true run on the worker. With several
			// handlers, the last handler's return value decides.
			if (ThreadFilterChanged != null && ThreadFilterChanged(Thread.CurrentThread))
				return _Executor.Execute(func);
			return func();
		}

		public override void Dispose()
		{
			ProcessJob job = _Job;
			if (job != null)
				job.Dispose();
			if (_Executor != null)
			{
				_Executor.Dispose();
				_Executor = null;
			}
		}

		internal T ConnectToProcess<T>(Process process, string url)
		{
			_Process = process;
			// Swaps in a job for the new process atomically and disposes the previous one.
			// Activator.GetObject then returns a remoting proxy of type T for the url.
			ProcessJob oldJob = Interlocked.Exchange(ref _Job, new ProcessJob(true, new Process[] { process }));
			if (oldJob != null)
				oldJob.Dispose();
			return (T)Activator.GetObject(typeof(T), url);
		}

		public override object GetState()
		{
			Process process = _Process;
			if (process == null)
				return null;
			return process.Id;
		}
	}
}
