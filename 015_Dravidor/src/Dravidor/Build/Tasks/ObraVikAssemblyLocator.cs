using System;
using System.IO;
using System.Threading;
using System.Reflection;

namespace Dravidor.Build.Tasks
{
    class ObraVikAssemblyLocator
    {
        private static int _Initialized;
        public static void Initialize()
        {
            // The exchange makes sure the handler is attached only once, even when several task
            // instances are constructed on different threads.
            if(Interlocked.Exchange(ref _Initialized, 1)!=0)
                return;
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if(args.Name.StartsWith("ObraVik"))
            {
                // If the variable is unset, the path becomes a relative "\ObraVik.exe". It
                // usually fails the existence check, so resolution falls through to null.
                var vgdb = Environment.GetEnvironmentVariable("OBRAVIK_DIR") + "\\ObraVik.exe";
                if (File.Exists(vgdb))
                    return Assembly.LoadFrom(vgdb);
            }
            return null;
        }
    }
}
