/*
 * Declares two empty classes that carry only fixed GUID attributes, giving each a stable type
 * identity.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;

namespace ObraVik.VSPackage
{
	[Guid("3C711031-768D-4B2D-A825-D13EC0F551CA")]
	public class ObraVikProjectFactory
	{
	}

	[Guid("026DD2DB-0EA6-4512-A9D9-F3CA6893DE41")]
	public class VisualKernelProjectFactory
	{
	};
}
