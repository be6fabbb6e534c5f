using System;
using System.IO;
using System.Reflection;

/// <summary>
/// While an instance exists, assemblies named "ObraVik..." that fail normal binding are loaded
/// from the package's own folder. Dispose removes the handler.
/// </summary>
internal class MessageFilterScope : IDisposable
{
	public MessageFilterScope()
	{
		AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
	}

	Assembly ResolveAssembly(object sender, ResolveEventArgs args)
	{
		if (!args.Name.StartsWith("ObraVik"))
			return null;

		// The short name is everything before the first comma of the full name. A name with no
		// comma is left to other resolvers.
		int index = args.Name.IndexOf(',');
		if (index == -1)
			return null;

		string shortName = args.Name.Substring(0, index);
		string directory = Path.GetDirectoryName(PackageHost.GetPackagePath());
		try
		{
			string candidate = Path.Combine(directory, shortName + ".dll");
			if (File.Exists(candidate))
			{
				Assembly assembly = Assembly.LoadFile(candidate);
				index = assembly.FullName.IndexOf(',');
				// A file whose assembly name does not match the requested short name is rejected,
				// so another resolver can try.
				if (index != -1 && assembly.FullName.Substring(0, index) == shortName)
					return assembly;
			}
		}
		catch
		{
		}
		return null;
	}

	public void Dispose()
	{
		AppDomain.CurrentDomain.AssemblyResolve -= ResolveAssembly;
	}
}
