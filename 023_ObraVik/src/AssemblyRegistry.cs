using System;
using System.Collections.Generic;
using System.Reflection;

/// <summary>
/// Version tolerance for the package's assemblies: a request for any version of a registered assembly is
/// answered with the one that is loaded (plug-ins and serialized data name the versions they were built with).
/// </summary>
public static class AssemblyRegistry
{
	static readonly Dictionary<string, Assembly> _Assemblies = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

	static AssemblyRegistry()
	{
		AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
		{
			lock (_Assemblies)
				return _Assemblies.TryGetValue(new AssemblyName(args.Name).Name, out Assembly assembly) ? assembly : null;
		};
	}

	public static void SetupAssemblyToleranceRules(Assembly assembly)
	{
		lock (_Assemblies)
			_Assemblies[assembly.GetName().Name] = assembly;
	}
}

/// <summary>
/// What the package does once its start-up is complete: the add-in's fonts-and-colours check and welcome
/// messages, posted to the main thread so that they follow the shell's own start.
/// </summary>
public static class StartupTasks
{
	public static void Run()
	{
		var mainThread = System.Threading.SynchronizationContext.Current;
		if (mainThread != null)
			mainThread.Post(state => ObraVikAddIn.EnsureColorsAndWelcome(0, 0, DateTime.Now, null), null);
		else
			ObraVikAddIn.EnsureColorsAndWelcome(0, 0, DateTime.Now, null);
	}
}
