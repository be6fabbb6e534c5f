/*
 * Describes CMake to the editor's language service. It hands out a CMakeParser for parsing and a
 * CMakeClassifier as the scanner, sets up '#' line comments, and builds six color items in the
 * constructor. Most of the other members return fixed answers: no code navigation, no auto braces,
 * not enabled, and null for the parse context, checker and completion source.
 */
using Microsoft.VisualStudio.TextManager.Interop;
using System;

using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell.Interop;

[Guid("1613E9F9-48F1-4235-AC0E-6668E8FAF982")]
public class CMakeLanguage : LanguageBase, IDisposable {
	/// <summary>
	/// Values start at 1 so they can serve as one-based color indices; AddColorItem subtracts one
	/// to find the array slot.
	/// </summary>
	public enum ColorCategory {
		Identifier = 1,
		Keyword,
		CommentStyle,
		String,
		VariableReference,
		VariableInLiteral,
	}

	public const string CMakeName = "CMake";
	public const string FileExtension = ".cmake";
	private readonly IParseService parser;
	private readonly CommentSettings commentSettings;
	private readonly ColorItem[] colorItems;

	public bool SupportsCodeNavigation {
		get {
			return false;
		}
	}

	/// <summary>
	/// Fills the slot for one category. For example, Keyword (2) lands in index 1. The name is
	/// passed as both the item name and the display name, and both custom colors are left empty.
	/// </summary>
	private void AddColorItem(CMakeLanguage.ColorCategory category, string name, ColorKeys foreground, ColorKeys background, ColorFlags flags = ColorFlags.FF_DEFAULT) {
		this.colorItems[(int) category - 1] = new ColorItem(name, name, foreground, background, System.Drawing.Color.Empty, System.Drawing.Color.Empty, flags, (string) null, (string) null);
	}

	public CMakeLanguage(int version) {
		this.parser = new CMakeParser();
		this.commentSettings = new CommentSettings() {
			LineStart = "#",
			UseLineComments = true
		};
		// The array is sized from the enum's value count, six here, so every category has exactly
		// one slot and no slot is left over.
		this.colorItems = new ColorItem[Enum.GetValues(typeof(CMakeLanguage.ColorCategory)).Length];
		this.AddColorItem(CMakeLanguage.ColorCategory.Identifier, "Identifier", ColorKeys.CI_SYSPLAINTEXT_FG, ColorKeys.CI_USERTEXT_BK, ColorFlags.FF_DEFAULT);
		this.AddColorItem(CMakeLanguage.ColorCategory.Keyword, "Keyword", ColorKeys.CI_BLUE, ColorKeys.CI_USERTEXT_BK, ColorFlags.FF_DEFAULT);
		this.AddColorItem(CMakeLanguage.ColorCategory.CommentStyle, "Comment", ColorKeys.CI_DARKGREEN, ColorKeys.CI_USERTEXT_BK, ColorFlags.FF_DEFAULT);
		this.AddColorItem(CMakeLanguage.ColorCategory.String, "String", ColorKeys.CI_MAROON, ColorKeys.CI_USERTEXT_BK, ColorFlags.FF_DEFAULT);
		// Variable references keep the plain-text foreground but get a yellow background, which
		// sets them apart from ordinary identifiers.
		this.AddColorItem(CMakeLanguage.ColorCategory.VariableReference, "CMake Variable Reference", ColorKeys.CI_SYSPLAINTEXT_FG, ColorKeys.CI_YELLOW, ColorFlags.FF_DEFAULT);
		// A reference inside a literal keeps the string foreground, so it still reads as part of
		// the string, and adds bold on the yellow background.
		this.AddColorItem(CMakeLanguage.ColorCategory.VariableInLiteral, "CMake Variable Reference in Literal", ColorKeys.CI_MAROON, ColorKeys.CI_YELLOW, ColorFlags.FF_BOLD);
	}

	public IParseService Parser {
		get {
			return this.parser;
		}
	}

	public CommentSettings CommentSettings {
		get {
			return this.commentSettings;
		}
	}

	public ColorItem[] ColorItems {
		get {
			return this.colorItems;
		}
	}

	public IScanner CreateScanner() {
		return (IScanner) new CMakeClassifier();
	}

	public string LanguageName {
		get {
			return "CMake";
		}
	}

	public string FileFilter {
		get {
			// The description comes first and the pattern second, each followed by a newline
			// character.
			return "CMake files (*.cmake)\n*.cmake\n";
		}
	}

	public ITextViewFilter GetParseContext(string path) {
		return (ITextViewFilter) null;
	}

	public void Dispose() {
	}

	public bool IsEnabled {
		get {
			return false;
		}
	}

	public void LogInfo(string text) {
	}

	public bool IsAvailable {
		get {
			return true;
		}
	}

	public void SetSource(ColorizerSink sink) {
	}

	public void SetImageList(System.Windows.Forms.ImageList images) {
	}

	public bool AutoBracesEnabled {
		get {
			return false;
		}
	}

	public IImageListProvider Checker {
		get {
			return (IImageListProvider) null;
		}
	}

	public CompletionSource ProjectSettingsProvider {
		get {
			return (CompletionSource) null;
		}
	}

	public void ReportError(Exception error) {
	}
}
