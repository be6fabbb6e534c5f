using System;
using System.Windows.Forms;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// The services of the language-service host that a language is handed through
/// LanguageBase.SetSource: the theme, the editor's documents and views, and the per-file view
/// filters the host keeps.
/// </summary>
public interface ColorizerSink
{
	bool IsDebugging { get; }

	object GetService(Type serviceType);

	ThemeColors GetInfo();

	/// <summary>
	/// True when the window belongs to the host's own editor views.
	/// </summary>
	bool IsPreviewWindow(IntPtr window);

	GalleRio.CppEngine.CodeVisualSettings GetCodeVisualSettings();

	GalleRio.CppEngine.MemoryVisualSettings GetMemoryVisualSettings();

	ImageList GetImageList();

	string GetFilePath(IVsTextLines buffer);

	/// <summary>
	/// Opens the file in the editor (or brings its view up) and places the caret at the location
	/// when there is one.
	/// </summary>
	IVsTextView OpenDocumentAt(string fileName, SourceSpan location, bool viaIntelliSense);

	/// <summary>
	/// After a rename, the open document's view filter is made again for the new name; false when
	/// the file is not open.
	/// </summary>
	bool UpdateFileText(string filePath, string newFilePath);

	ITextViewFilter GetCodeMapForFile(string filePath);

	ITextViewFilter GetActiveCodeMap();

	/// <summary>
	/// Runs the action on every open file the language serves whose path the predicate accepts,
	/// and has those files parsed again.
	/// </summary>
	void ApplyToMatchingFiles(FilePredicate predicate, FileAction action);

	/// <summary>
	/// Moves the open documents served by one language service, whose paths the predicate accepts,
	/// to another; the action runs on each before it moves.
	/// </summary>
	void ReassignLanguageService(Guid oldServiceId, Guid newServiceId, FilePredicate predicate, FileAction action);

	/// <summary>
	/// Which kinds of engine diagnostics the error list shows.
	/// </summary>
	void UpdateErrorFilter(ErrorFilterOptions options);

	bool IsCompletionEnabled { get; }

	/// <summary>
	/// The navigation bar of the editor the view is in; null when the editor has no place for one.
	/// </summary>
	GalleRio.GUI.ISmartNavigationBar CreateNavigationBar(IVsTextView view);
}
