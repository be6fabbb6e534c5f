/*
 * Options pages bound to the package-wide settings from PackageHost.SettingsManager rather than to
 * the engine. Each page in the namespace uses its PageName as the settings field name, so the
 * titles Android, Embedded and Python also select the fields, and all three set the nested-fields
 * flag.
 */
using System.Runtime.InteropServices;

public abstract class SettingsOptionsPageBase : OptionsDialogPage
{
	protected override GalleRio.Settings.IReflectableSettings SettingsObject
	{
		// Fetched from the settings manager on every access; nothing is cached here.
		get { return PackageHost.SettingsManager.GetSettings(); }
	}
}

namespace ObraVik.VSPackage.OptionsPages
{
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class AndroidOptionsPage: SettingsOptionsPageBase
	{
		public const string CategoryName = "ObraVik";
		public const string PageName = "Android";
		protected override bool ReflectNestedFields { get { return true; } }
		/// <summary>
		/// Type.GetField returns null if a settings field with this title's name does not exist.
		/// </summary>
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(ObraVikSettings).GetField(PageName); } }
	}

	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class EmbeddedOptionsPage: SettingsOptionsPageBase
	{
		public const string CategoryName = "ObraVik";
		public const string PageName = "Embedded";
		protected override bool ReflectNestedFields { get { return true; } }
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(ObraVikSettings).GetField(PageName); } }
	}

	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class PythonOptionsPage: SettingsOptionsPageBase
	{
		public const string CategoryName = "ObraVik";
		public const string PageName = "Python";
		protected override bool ReflectNestedFields { get { return true; } }
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(ObraVikSettings).GetField(PageName); } }
	}
}
