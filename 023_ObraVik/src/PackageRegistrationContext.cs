using System;
using System.Diagnostics;
using System.IO;
using Microsoft.VisualStudio.Shell;
using Microsoft.Win32;

/// <summary>
/// Registration context that writes a package's registration attributes under a given root key
/// instead of the system hive. Paths go unescaped and RootFolder is not provided.
/// </summary>
internal class PackageRegistrationContext : RegistrationAttribute.RegistrationContext
{
    private Type _PackageType;
    private TextWriter _Log;
    private RegistryKey _RootKey;
    private string _RuntimePath;

    public PackageRegistrationContext(RegistryKey rootKey, Type packageType, TextWriter log)
    {
        _RootKey = rootKey;
        _PackageType = packageType;
        _Log = log;
    }

    public override string CodeBase
    {
        get { return _PackageType.Assembly.Location; }
    }

    public override string ComponentPath
    {
        get { return Path.GetDirectoryName(_PackageType.Assembly.Location); }
    }

    public override Type ComponentType
    {
        get { return _PackageType; }
    }

    public override RegistrationAttribute.Key CreateKey(string name)
    {
        return new RegistryKeyWrapper(_RootKey.CreateSubKey(name));
    }

    public override string EscapePath(string str)
    {
        return str;
    }

    /// <summary>
    /// Prefers the copy of mscoree.dll that is loaded in the process, falling back to the one in
    /// the system folder. The result is cached after the first call.
    /// </summary>
    public override string InprocServerPath
    {
        get
        {
            if (_RuntimePath != null)
                return _RuntimePath;

            string moduleName = "mscoree.dll";
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "mscoree.dll");
            try
            {
                foreach (ProcessModule module in Process.GetCurrentProcess().Modules)
                {
                    if (string.Compare(module.ModuleName, moduleName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        path = module.FileName;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }

            _RuntimePath = path;
            return path;
        }
    }

    public override TextWriter Log
    {
        get { return _Log; }
    }

    public override RegistrationMethod RegistrationMethod
    {
        get { return RegistrationMethod.Assembly; }
    }

    public override string RootFolder
    {
        get { throw new Exception("RootFolder not implemented!"); }
    }

    public override void RemoveKey(string name)
    {
        _RootKey.DeleteSubKeyTree(name);
    }

    public override void RemoveKeyIfEmpty(string name)
    {
        // Passing false means a missing key is not an error. DeleteSubKey still throws if the key
        // has subkeys.
        _RootKey.DeleteSubKey(name, false);
    }

    /// <summary>
    /// Missing keys or values, and any other failures, are ignored.
    /// </summary>
    public override void RemoveValue(string keyname, string valuename)
    {
        try
        {
            RegistryKey key = _RootKey.OpenSubKey(keyname, true);
            if (key != null)
                key.DeleteValue(valuename);
        }
        catch
        {
        }
    }

    private class RegistryKeyWrapper : RegistrationAttribute.Key
    {
        private RegistryKey _Key;

        public RegistryKeyWrapper(RegistryKey key)
        {
            _Key = key;
        }

        public override void Close()
        {
            _Key.Close();
        }

        public override RegistrationAttribute.Key CreateSubkey(string name)
        {
            return new RegistryKeyWrapper(_Key.CreateSubKey(name));
        }

        public override void SetValue(string valueName, object value)
        {
            // Shorts are widened to int, because RegistryKey.SetValue cannot store a short and
            // would throw.
            if (value is short)
                value = (int)(short)value;
            _Key.SetValue(valueName, value);
        }
    }
}
