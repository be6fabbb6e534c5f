using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ObraVikVersion;

// General Information about an assembly is controlled through the following
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle("Dravidor ObraVik expression provider interface")]
[assembly: AssemblyDescription("Dravidor ObraVik expression provider interface")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Dravidor OU")]
[assembly: AssemblyProduct("Dravidor ObraVik")]
[assembly: AssemblyCopyright("Copyright © Dravidor OU 2012 - 2015")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

// Setting ComVisible to false makes the types in this assembly not visible
// to COM components.  If you need to access a type in this assembly from
// COM, set the ComVisible attribute to true on that type.
[assembly: ComVisible(false)]

// The following GUID is for the ID of the typelib if this project is exposed to COM
[assembly: Guid("DD9E62A7-A42D-46DC-AE68-337925E1876D")]

// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
//
[assembly: AssemblyVersion(Constants.AssemblyVersion)]
[assembly: AssemblyFileVersion(Constants.FileVersion)]
