using System;
using System.Windows.Forms;

/// <summary>
/// One editor language (C/C++, makefile, CMake) as the package hosts it: the host asks it for its
/// scanner, parser, colour items and comment style, and hands it its own services through
/// SetSource. The host finds the language's registration by the GUID of the implementing class.
/// </summary>
public interface LanguageBase : IDisposable
{
	IParseService Parser { get; }

	CommentSettings CommentSettings { get; }

	/// <summary>
	/// Colourable items; a TokenSpan refers to them by TokenType, counting from 1.
	/// </summary>
	ColorItem[] ColorItems { get; }

	IScanner CreateScanner();

	string LanguageName { get; }

	/// <summary>
	/// Pairs of display name and pattern, separated by "\n".
	/// </summary>
	string FileFilter { get; }

	void SetSource(ColorizerSink sink);

	/// <summary>
	/// The per-file view filter, or null when the language keeps no state per file.
	/// </summary>
	ITextViewFilter GetParseContext(string fileName);

	void SetImageList(ImageList imageList);

	IImageListProvider Checker { get; }

	CompletionSource ProjectSettingsProvider { get; }

	void ReportError(Exception exception);

	/// <summary>
	/// The language brings its own completion list (the host creates a ListCompletionSet for it).
	/// </summary>
	bool IsEnabled { get; }

	/// <summary>
	/// The host watches saves in the running document table for this language.
	/// </summary>
	bool IsAvailable { get; }

	/// <summary>
	/// Typing a bracket around a selection wraps the selection in the bracket pair.
	/// </summary>
	bool AutoBracesEnabled { get; }

	/// <summary>
	/// Background checks of the document run on the host's parse thread.
	/// </summary>
	bool SupportsCodeNavigation { get; }

	void LogInfo(string text);
}
