/*
 * Declares the contracts a C++ language engine uses to talk to its host: header discovery modes,
 * colours and a font for code views, and access to include directories and compiler flags.
 * ICppLanguageService supplies flag filters for a cache hint, takes log lines and holds the header
 * discovery switch. IProjectArgumentExtractor builds a CodeSenseProfile from a project object and
 * a configuration name, then can hand out an IProjectSettingsAccessor for that profile. The
 * accessor is IDisposable, so callers should dispose it once they finish editing flags, discovery
 * settings or include directories.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml.Serialization;

namespace GalleRio.CppEngine
{
	[System.Reflection.Obfuscation(Exclude = true)]
	public enum HeaderDiscoveryMode
	{
		Enabled,
		Silent,
		Disabled,
	}

	/// <summary>
	/// Holds one directory in two forms, one for IntelliSense and one for build settings, as
	/// returned by MapDirectoryPath.
	/// </summary>
	public struct AutoDiscoveredDirectory
	{
		public string IntelliSensePath;
		public string BuildPath;
	}

	public struct CodeVisualSettings
	{
		public Color TextEditorBackground;
		public Color NormalText;
		public Color Keyword;
		public Color String;
		public Color Comment;
		public Color SelectionBackground;
		public Color SelectionForeground;
		public Color Link;
		public Color Grid;
		public Color ControlBackground;
		public Color ComboBoxText, ComboBoxBackground, ComboBoxBorder;
		public Color ComboBoxMouseDownBackground, ComboBoxMouseDownBorder;
		public Color ComboBoxMouseOverBackground, ComboBoxMouseOverBorder;
		public Color ComboBoxGlyph, ComboBoxMouseOverGlyph;
		public Color ToolWindowText;
		public Color ToolWindowBackground;
		public Color AdvancedListItemSelectionBackground;
		public Color AdvancedListItemBackground;
		public Color AdvancedListItemForeground;

		public System.Drawing.Font CommandWindowFont;
	}

	public interface ICodeVisualSettingsProvider
	{
		CodeVisualSettings GetCodeVisualSettings();
		MemoryVisualSettings GetMemoryVisualSettings();
	}

	public interface ICppLanguageService : ICodeVisualSettingsProvider
	{
		CFLAGSFilters GetCFLAGSFilters(string cacheHint);
		void ReportLogLine(bool isError, string line);
		bool EnableHeaderDiscovery { get; set; }
	}

	public interface IBuildSettingsAccesor
	{
		/// <summary>
		/// The two flags choose which side gets the entries, IntelliSense settings, build settings
		/// or both; CanEditBuildSettings reports whether the build side can be edited.
		/// </summary>
		void AddIncludeDirectories(IEnumerable<AutoDiscoveredDirectory> directories, bool addToIntelliSense, bool addToBuildSettings);
		bool CanEditBuildSettings { get; }
	}

	public interface IEditableCflags
	{
		string CFLAGS { get; set; }
		string CXXFLAGS { get; set; }
	}

	public interface IProjectSettingsAccessor : IDisposable
	{
		IBuildSettingsAccesor BuildSettingsAccessor { get; }
		/// <summary>
		/// The editor callback receives the flag object to change, so edits happen inside the
		/// accessor rather than on a returned copy.
		/// </summary>
		void EditIntelliSenseCflags(Action<IEditableCflags> editor);
		void EditHeaderDiscoverySettings(Action<HeaderDiscoverySettings> editor);
		AutoDiscoveredDirectory MapDirectoryPath(string dir);
	}

	public interface IProjectArgumentExtractor
	{
		CodeSenseProfile BuildProfileForSupportedCppProject(object dteProject, string configurationIncludingPlatform, ICppLanguageService service);
		bool CanAccessCodeSenseSettings(CodeSenseProfile profile);
		IProjectSettingsAccessor AccessCodeSenseSettings(CodeSenseProfile profile);
		/// <summary>
		/// reloadPending is passed by ref, so the implementation can read and change the caller's
		/// flag before a multi-file search starts.
		/// </summary>
		void OnMultiFileSearchOperationStarting(CodeSenseProfile profile, ref bool reloadPending);
	}
}
