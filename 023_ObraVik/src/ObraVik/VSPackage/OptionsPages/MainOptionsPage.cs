using System.Runtime.InteropServices;

namespace ObraVik.VSPackage.OptionsPages
{
	/// <summary>
	/// Page of the "ObraVik" category that edits the nested Common settings field.
	/// </summary>
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class MainOptionsPage: SettingsOptionsPageBase
	{
		public const string CategoryName = "ObraVik";
		public const string PageName = "General";
		protected override bool ReflectNestedFields { get { return true; } }
		/// <summary>
		/// Fetched by name through reflection, so renaming the field "Common" breaks this page
		/// silently (it yields null).
		/// </summary>
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(ObraVikSettings).GetField("Common"); } }
	}
}
