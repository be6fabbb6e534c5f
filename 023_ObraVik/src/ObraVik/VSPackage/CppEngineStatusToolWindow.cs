/*
 * Tool window whose control type CppEngineToolWindow is supplied only as a type argument.
 */
using System.Runtime.InteropServices;

namespace ObraVik.VSPackage
{
	[Guid("D5BCD916-7D2A-46A1-8AB7-D492467DC39C")]
	public class CppEngineStatusToolWindow : AutoCreatedToolWindow<CppEngineToolWindow>
	{
		public CppEngineStatusToolWindow()
		{
		}
	}
}
