/*
 * Keeps one lazily created disposable object, and routes its creation and every use through an
 * ExecutionManager. Creation also records the manager's state. When a call fails and ShouldRetry
 * accepts the error for that state, Run clears the instance and tries once more, which recreates
 * it.
 */
using System;

internal class ManagedInstance<T> where T : class, IDisposable
{
	public readonly ExecutionManager Manager;
	private T _Instance;
	private readonly ExecutionManager.WorkFunc<T> _Factory;
	private object _State;
	private object _Lock = new object();

	public delegate TResult Callback<TResult, TArg>(TArg arg);

	public ManagedInstance(ExecutionManager manager, ExecutionManager.WorkFunc<T> factory, bool createNow = true)
	{
		Manager = manager;
		_Factory = factory;
		if (createNow)
			EnsureCreated();
	}

	private void EnsureCreated()
	{
		lock (_Lock)
		{
			if (_Instance == null)
			{
				_Instance = Manager.Execute(new ExecutionManager.WorkFunc<T>(CreateInstance));
				_State = Manager.GetState();
			}
		}
	}

	public bool IsCreated()
	{
		lock (_Lock)
			return _Instance != null;
	}

	public void Apply(ItemAction<T> action, bool unused = false)
	{
		Run<int>(instance =>
		{
			action(instance);
			return 0;
		}, false);
	}

	/// <summary>
	/// Makes at most two attempts, since only attempt 0 may retry. With onlyIfCreated set and no
	/// instance present, it returns default without creating one.
	/// </summary>
	public TReturn Run<TReturn>(Callback<TReturn, T> callback, bool onlyIfCreated = false)
	{
		for (int attempt = 0; ; attempt++)
		{
			try
			{
				lock (_Lock)
				{
					if (onlyIfCreated && _Instance == null)
						return default(TReturn);
					EnsureCreated();
				}
				return Manager.Execute(() => callback(_Instance));
			}
			catch (Exception ex)
			{
				if (attempt == 0 && Manager.ShouldRetry(ex, _State))
				{
					lock (_Lock)
						_Instance = null;
					continue;
				}
				throw;
			}
		}
	}

	public void Release()
	{
		lock (_Lock)
		{
			if (_Instance != null)
			{
				// Run takes the same lock again, which works because a C# lock can be re-entered
				// by the thread that holds it.
				Run<int>(instance =>
				{
					instance.Dispose();
					return 0;
				}, false);
			}
			_Instance = null;
		}
	}

	public void TryRelease()
	{
		try
		{
			Release();
		}
		catch
		{
		}
	}

	private T CreateInstance()
	{
		T instance;
		// Sets _Instance from inside the factory call as well as through EnsureCreated's
		// assignment.
		_Instance = instance = _Factory();
		return instance;
	}
}
