using System;
using System.Threading;
using Microsoft.Win32;
using ObraVik.VSPackage;

/// <summary>
/// Reaches the package's services from code that is not handed the package.
/// </summary>
public static class PackageHost
{
	/// <summary>The package Visual Studio created; it holds the global settings</summary>
	public static ObraVikPackage SettingsManager
	{
		get { return ObraVikPackage.Instance; }
	}

	/// <summary>The package assembly's file (ObraVik.exe); the package's other files sit beside it</summary>
	public static string GetPackagePath()
	{
		return typeof(PackageHost).Assembly.Location;
	}

	/// <summary>
	/// The registry key of the package's values for this Visual Studio instance (CppLanguageServiceSupport,
	/// CppEngineLogDir, EngineInitializationDelay, LastKnownThemedKeywordColor ...), beside its settings key.
	/// </summary>
	public static RegistryKey GetVisualStudioInstanceRegistryKey()
	{
		return Registry.CurrentUser.CreateSubKey("SOFTWARE\\Dravidor\\ObraVik");
	}

	public delegate TResult ResultFunc<TResult>();

	/// <summary>
	/// Runs func on the package's main thread (the caller's thread when no package is loaded, or when it is the
	/// main thread); wait: the caller waits for the result, which is the default value otherwise.
	/// </summary>
	public static TResult InvokeOnMainThread<TResult>(ResultFunc<TResult> func, bool wait)
	{
		SynchronizationContext mainThread = SettingsManager?.GetSynchronizationContext();
		if (mainThread == null || mainThread == SynchronizationContext.Current)
			return func();
		TResult result = default(TResult);
		if (wait)
			mainThread.Send(state => result = func(), null);
		else
			mainThread.Post(state => func(), null);
		return result;
	}

	public static TResult RunOnMainThread<TResult>(Func<TResult> func)
	{
		return InvokeOnMainThread(new ResultFunc<TResult>(func), true);
	}

	public static void RunOnMainThread(ThreadStart action, bool wait)
	{
		InvokeOnMainThread(() => { action(); return 0; }, wait);
	}

	/// <summary>Runs func on a new STA thread (it may show windows) and waits for its result; its exception is rethrown</summary>
	public static TResult RunInStaThread<TResult>(ResultFunc<TResult> func)
	{
		TResult result = default(TResult);
		Exception error = null;
		var thread = new Thread(() =>
		{
			try
			{
				result = func();
			}
			catch (Exception ex)
			{
				error = ex;
			}
		});
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
		thread.Join();
		if (error != null)
			System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
		return result;
	}
}
