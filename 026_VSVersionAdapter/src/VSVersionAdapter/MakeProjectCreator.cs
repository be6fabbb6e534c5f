/*
 * Loads a Visual Studio adapter assembly chosen by a version string and returns an instance of the
 * first type in it that implements IVCProjectFactory. The major number maps to a year, and the
 * year names a DLL in the same folder as the executing assembly. During loading, an
 * AssemblyResolve handler answers requests for VSVersionAdapter with the executing assembly, so
 * the loaded adapter binds to this assembly's interface type. Any failure returns null.
 */
using EnvDTE;
using System;
using System.Reflection;
using System.IO;

namespace VSVersionAdapter
{
    public static class MakeProjectCreator
    {
        static int VersionToYear(string ver)
        {
            // Takes the text before the first dot, so "11.0" gives 11; a string with no dot makes
            // IndexOf return -1 and Substring throw.
            int typeVer = Int32.Parse(ver.Substring(0, ver.IndexOf(".")));
            return VSMajorNumberToYear(typeVer);
        }

        public static int VSMajorNumberToYear(int majorVer)
        {
            switch (majorVer)
            {
                case (8): return 2005;
                case (9): return 2008;
                case (10): return 2010;
                case (11): return 2012;
                case (12): return 2013;
                default: throw new ArgumentException("Unknown VS version number: " + majorVer);
            }
        }

        public static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // The trailing comma makes only the exact name match, not names like
            // VSVersionAdapter2013.
            if (args.Name.StartsWith("VSVersionAdapter,"))
            {
                return Assembly.GetExecutingAssembly();
            }
            return null;
        }

        public static VSVersionAdapter.IVCProjectFactory CreateVCProjectFactory(string ver)
        {
            ResolveEventHandler handler = new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            AppDomain.CurrentDomain.AssemblyResolve += handler;

            IVCProjectFactory projectFactory;
            try
            {
                int vsYear = VersionToYear(ver);
                string thisAssemblyDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // For example, "12.0" maps to 2013 and loads VSVersionAdapter2013.dll.
                string binarySupportAssemPath = Path.Combine(thisAssemblyDir, "VSVersionAdapter" + vsYear.ToString() + ".dll");
                Assembly adapterAssem = System.Reflection.Assembly.LoadFile(binarySupportAssemPath);
                foreach (Type t in adapterAssem.GetTypes())
                {
                    foreach (Type iface in t.GetInterfaces()) if (iface == typeof(IVCProjectFactory))
                    {
                        // The type needs a parameterless constructor; without one, GetConstructor
                        // returns null, Invoke throws, and the catch returns null.
                        projectFactory = (IVCProjectFactory)(t.GetConstructor(new Type[] { }).Invoke(null));
                        return projectFactory;
                    }
                }
                projectFactory = null;
                return projectFactory;
            }
            catch
            {
                projectFactory = null;
                return projectFactory;
            }
            finally
            {
                // Runs on every return path, so the handler stays attached only while the adapter
                // loads.
                AppDomain.CurrentDomain.AssemblyResolve -= handler;
            }
        }

    }
}
