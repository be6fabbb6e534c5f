using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Runs queued work items one after another, in the order they were queued, on a background
/// thread of its own (started with the first item). Dispose drops the items not yet started and
/// ends the thread once the running item is done.
/// </summary>
internal class BackgroundWorkQueue : IDisposable
{
	private readonly Queue<Action> _Items = new Queue<Action>();
	private Thread _Worker;
	private bool _Disposed;

	public void Enqueue(Action item)
	{
		lock (_Items)
		{
			if (_Disposed)
				return;
			_Items.Enqueue(item);
			if (_Worker == null)
			{
				_Worker = new Thread(Run);
				_Worker.IsBackground = true;
				_Worker.Name = "Background work queue";
				_Worker.Start();
			}
			Monitor.Pulse(_Items);
		}
	}

	private void Run()
	{
		while (true)
		{
			Action item;
			lock (_Items)
			{
				while (_Items.Count == 0 && !_Disposed)
					Monitor.Wait(_Items);
				if (_Disposed)
					return;
				item = _Items.Dequeue();
			}
			item();
		}
	}

	public void Dispose()
	{
		lock (_Items)
		{
			_Disposed = true;
			_Items.Clear();
			Monitor.PulseAll(_Items);
		}
	}
}
