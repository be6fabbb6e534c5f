/*
 * Describes the makefile language to the editor host. It hands out one shared MakefileParser, and
 * a new MakefileScanner on each CreateScanner call. It sets "#" line comments and builds five
 * named colour items; most other members return fixed values or do nothing.
 */
using System;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using EnvDTE;

[System.Runtime.InteropServices.Guid("5e209435-70a4-4098-83e8-a69394326d3b")]
public class MakefileLanguage : LanguageBase, IDisposable
{
	private readonly IParseService parser;
	private readonly CommentSettings commentSettings;
	/// <summary>
	/// Static, so all instances share it: each constructor call overwrites it, and
	/// IncludeCompletionSource reads it to decide whether completion text starts with "$".
	/// </summary>
	private static int languageVersion;
    private readonly ColorItem[] colorItems;

    public static int LanguageVersion
    {
        get { return languageVersion; }
    }

    public bool SupportsCodeNavigation
    {
	    get { return false; }
    }

	public MakefileLanguage(int version)
	{
		this.parser = new MakefileParser();
		languageVersion = version;
		this.commentSettings = new CommentSettings
		{
			LineStart = "#",
			UseLineComments = true
		};
		// Sized by the number of values of c; the five entries below are placed by fixed index,
		// and that order is what ties each name to its slot.
		this.colorItems = new ColorItem[Enum.GetValues(typeof(c)).Length];
		this.colorItems[0] = new ColorItem("Identifier", ColorKeys.CI_SYSPLAINTEXT_FG, ColorKeys.CI_SYSPLAINTEXT_BK, null);
		this.colorItems[1] = new ColorItem("Keyword", ColorKeys.CI_BLUE, ColorKeys.CI_USERTEXT_BK, null);
		this.colorItems[2] = new ColorItem("Comment", ColorKeys.CI_DARKGREEN, ColorKeys.CI_SYSPLAINTEXT_BK, null);
		this.colorItems[3] = new ColorItem("String", ColorKeys.CI_MAROON, ColorKeys.CI_USERTEXT_BK, null);
		this.colorItems[4] = new ColorItem("User Types", ColorKeys.CI_AQUAMARINE, ColorKeys.CI_USERTEXT_BK, null);
	}

    public IParseService Parser
    {
	    get { return this.parser; }
    }

    public CommentSettings CommentSettings
    {
	    get { return this.commentSettings; }
    }

    public ColorItem[] ColorItems
    {
	    get { return this.colorItems; }
    }

    public IScanner CreateScanner()
    {
        return new MakefileScanner();
    }

    public string LanguageName { get { return "makefile"; } }
	/// <summary>
	/// Description and pattern entries alternate, separated by "\n": one pair for *.mk and one for
	/// *.mak.
	/// </summary>
	public string FileFilter { get { return "Makefile (*.mk)\n*.mk\nMakefile (*.mak)\n*.mak"; } }
    public const string DefaultName = "makefile";
	public const string MakefileExtension = ".Makefile";
	public const string MkExtension = ".mk";
	public const string MakExtension = ".mak";

	public void SetSource(ColorizerSink sink)
	{
	}

    public ITextViewFilter GetParseContext(string fileName)
    {
        return null;
    }

    public void Dispose()
	{
	}

	public bool IsEnabled
	{
		get { return false; }
    }

	public void LogInfo(string text)
	{
	}

	public bool IsAvailable
	{
		get { return true; }
	}

    public void SetImageList(ImageList imageList)
    {
    }

	public bool AutoBracesEnabled { get { return false; } }
    public IImageListProvider Checker { get { return null; } }
	public CompletionSource ProjectSettingsProvider { get { return null; } }
	public void ReportError(Exception exception)
	{
	}
}
