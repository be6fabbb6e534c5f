/*
 * Options pages for the C++ language service settings. The base class resolves the settings object
 * from the running engine, so these pages work only while an engine instance exists. Each page
 * supplies a category, a page title, a nested-fields flag and the field of
 * CppLanguageServiceSettings it edits, found by reflection. Pages with category "Advanced" group
 * together, and those with an empty category stand alone.
 */
using System;
using System.Runtime.InteropServices;

public abstract class CppLanguageServiceOptionsPageBase : OptionsDialogPage
{
	/// <summary>
	/// Read on each access. It throws instead of returning null when no engine instance exists, so
	/// the page fails to bind rather than editing nothing.
	/// </summary>
	protected override GalleRio.Settings.IReflectableSettings SettingsObject
	{
		get
		{
			if (CppEngine2.Instance == null)
				throw new Exception("CppLanguageService not active");
			return CppEngine2.Instance.Settings;
		}
	}
}

namespace ObraVik.VSPackage.OptionsPages.CppLanguageService
{
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class CodeCompletionOptionsPage: CppLanguageServiceOptionsPageBase
	{
		/// <summary>
		/// The field is looked up by literal name. Type.GetField returns null for an unknown name,
		/// so renaming the settings field breaks this page without a compile error.
		/// </summary>
		public const string CategoryName = "Advanced";
		public const string PageName = "Code Completion";
		protected override bool ReflectNestedFields { get { return false; } }
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(global::CppLanguageService.CppLanguageServiceSettings).GetField("CodeCompletion"); } }
	}

	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class TypingAssistOptionsPage: CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "Advanced";
		public const string PageName = "Typing Assist";
		protected override bool ReflectNestedFields { get { return false; } }
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(global::CppLanguageService.CppLanguageServiceSettings).GetField("TypingAssist"); } }
	}

	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class BracketHighlightOptionsPage : CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "Advanced";
		public const string PageName = "Bracket Highlighting";
		protected override bool ReflectNestedFields { get { return false; } }
		/// <summary>
		/// The page title "Bracket Highlighting" differs from the field name "BracketHighlight", so
		/// the name is spelled out.
		/// </summary>
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(global::CppLanguageService.CppLanguageServiceSettings).GetField("BracketHighlight"); } }
	}

	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class ArgumentHintOptionsPage: CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "Advanced";
		public const string PageName = "Argument Hints";
		protected override bool ReflectNestedFields { get { return false; } }
		/// <summary>
		/// The title "Argument Hints" has a space, so the field "ArgumentHints" is named literally.
		/// </summary>
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(global::CppLanguageService.CppLanguageServiceSettings).GetField("ArgumentHints"); } }
	}

	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class ErrorReportingOptionsPage: CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "Advanced";
		public const string PageName = "Error Reporting";
		protected override bool ReflectNestedFields { get { return false; } }
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(global::CppLanguageService.CppLanguageServiceSettings).GetField("ErrorReporting"); } }
	}

	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class FormattingOptionsPage: CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "";
		public const string PageName = "Formatting";
		/// <summary>
		/// Unlike the "Advanced" pages, this page sets the nested-fields flag to true.
		/// </summary>
		protected override bool ReflectNestedFields { get { return true; } }
		/// <summary>
		/// PageName doubles as the field name, so changing the title "Formatting" also changes
		/// which field is edited.
		/// </summary>
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(global::CppLanguageService.CppLanguageServiceSettings).GetField(PageName); } }
	}

	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class IndexingOptionsPage: CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "";
		public const string PageName = "Indexing";
		protected override bool ReflectNestedFields { get { return true; } }
		/// <summary>
		/// This page also uses its title "Indexing" as the field name.
		/// </summary>
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(global::CppLanguageService.CppLanguageServiceSettings).GetField(PageName); } }
	}

	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class CodeMapOptionsPage: CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "";
		public const string PageName = "Code Map";
		protected override bool ReflectNestedFields { get { return true; } }
		/// <summary>
		/// The title "Code Map" contains a space, so the field "CodeMap" is named literally instead
		/// of reusing PageName.
		/// </summary>
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(global::CppLanguageService.CppLanguageServiceSettings).GetField("CodeMap"); } }
	}

	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class OtherOptionsPage: CppLanguageServiceOptionsPageBase
	{
		public const string CategoryName = "";
		public const string PageName = "Other";
		protected override bool ReflectNestedFields { get { return false; } }
		/// <summary>
		/// "Other" is both the title and the field name, with the nested-fields flag false.
		/// </summary>
		protected override System.Reflection.FieldInfo SettingsField { get { return typeof(global::CppLanguageService.CppLanguageServiceSettings).GetField(PageName); } }
	}
}
